/*
 * Stand-in for the game's match types that the plug-in reads: the match behaviour with its screen
 * tick, the match characters, and the billboard component that holds one label per player. The
 * Match ticks its native copies once a frame (see MatchScene).
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FM.Match
{
    public class Match : MonoBehaviour
    {
        private readonly IntPtr[] _copies;

        internal Match(IntPtr[] copies)
            : base(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer())
        {
            _copies = copies;
        }

        /// <summary>The tick shown on screen: the animated copy's.</summary>
        public int CurrentTimeSlice { get; private set; }

        private void Update()
        {
            foreach (IntPtr copy in _copies)
            {
                MatchScene.Tick(copy);
            }
            CurrentTimeSlice = MatchScene.TickOf(_copies[0]);
        }
    }

    public class MatchCharacter : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public string BillboardName { get; set; } = string.Empty;
        public string ShirtName { get; set; } = string.Empty;
        public int ShirtNumber { get; set; }
    }
}

namespace FM.Match.PlayerBillboard
{
    public class PlayerBillboardsComponent : MonoBehaviour
    {
        internal PlayerBillboardsComponent()
            : base(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer())
        {
        }

        public BillboardsData m_billboardsData { get; } = new();

        public class BillboardsData : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            public Il2CppSystem.Collections.Generic.List<BillboardData> m_billboardsData { get; } = new();
        }

        public class BillboardData : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            public MatchCharacter? MatchCharacter { get; set; }
            public VisualElement? BindingRoot { get; set; }
        }
    }
}
