/*
 * Stand-in for the game's match scene, built from the host's list of players. Loading it makes
 * the billboard component, one label per player (a root element holding the game's own name
 * label), and the Match, and raises sceneLoaded; leaving destroys them and raises sceneUnloaded.
 * The simulator's side lives in unmanaged memory, as in the game: two copies of the match, the
 * animated one (the list's values, its tick shown on screen) and the simulation, which runs
 * SimulationLead ticks ahead with further-on values. Each frame both copies tick through the tick
 * function at game_plugin.dll's base + TickFunctionOffset, so a detour there sees every tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;
using FM.Match.PlayerBillboard;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace FM.Match;

/// <summary>One player of the host's match file.</summary>
public sealed record MatchPlayer(int Uid, string BillboardName, string ShirtName, int ShirtNumber,
    uint TeamColour, float DistanceMetres, int Passes, int PassesCompleted)
{
    /// <summary>uid;billboard name;shirt name;shirt number;team colour RRGGBB;distance metres;passes;completed passes</summary>
    public static MatchPlayer Parse(string line)
    {
        string[] f = line.Split(';');
        var inv = CultureInfo.InvariantCulture;
        return new MatchPlayer(int.Parse(f[0], inv), f[1], f[2], int.Parse(f[3], inv),
            uint.Parse(f[4], NumberStyles.HexNumber, inv), float.Parse(f[5], inv), int.Parse(f[6], inv), int.Parse(f[7], inv));
    }
}

public static unsafe class MatchScene
{
    /// <summary>Where the game build that the stand-in plays keeps its match tick function.</summary>
    public const int TickFunctionOffset = 65047248;
    private const int SimulationLead = 360;
    private const float SimulationExtraMetres = 600f;
    private const int SimulationExtraPasses = 6;
    private const int SimulationExtraCompleted = 4;

    // Layout of the match object and its player records in that build.
    private const int TickOffset = 0x10;
    private const int PlayerCountOffset = 0x18;
    private const int PlayersOffset = 0x20;
    private const int HeaderSize = 0x28;
    private const int RecordSize = 0x20;
    private const int UidOffset = 0x00;
    private const int DistanceOffset = 0x08;
    private const int PassesOffset = 0x0C;
    private const int CompletedOffset = 0x10;
    private const int TeamColourOffset = 0x14;

    private static IntPtr _tickFunction;
    private static Match? _match;
    private static PlayerBillboardsComponent? _billboards;
    private static IntPtr[] _copies = Array.Empty<IntPtr>();
    /// <summary>The copies of the match left before, freed when the next one is left.</summary>
    private static IntPtr[] _leftCopies = Array.Empty<IntPtr>();

    public static void Load(IReadOnlyList<MatchPlayer> players)
    {
        Leave();
        if (_tickFunction == IntPtr.Zero)
        {
            string dir = Path.GetDirectoryName(typeof(MatchScene).Assembly.Location)!;
            NativeLibrary.Load(Path.Combine(dir, "game_plugin.dll"));
            using var process = Process.GetCurrentProcess();
            IntPtr module = process.Modules.Cast<ProcessModule>().First(m => m.ModuleName == "game_plugin.dll").BaseAddress;
            _tickFunction = module + TickFunctionOffset;
            NativeCode.Define(_tickFunction, (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, void>)&GameTick);
        }
        _copies = new[] { Allocate(players, 1, false), Allocate(players, 1 + SimulationLead, true) };

        _billboards = new PlayerBillboardsComponent { name = "PlayerBillboards" };
        foreach (var player in players)
        {
            var root = new VisualElement { name = "Billboard" };
            root.Add(new Label { name = "PlayerName", text = player.BillboardName });
            _billboards.m_billboardsData.m_billboardsData.Add(new PlayerBillboardsComponent.BillboardData
            {
                MatchCharacter = new MatchCharacter
                {
                    _ID_k__BackingField = player.Uid,
                    BillboardName = player.BillboardName,
                    ShirtName = player.ShirtName,
                    ShirtNumber = player.ShirtNumber,
                },
                BindingRoot = root,
            });
        }
        _match = new Match(_copies) { name = "Match" };
        SceneManager.RaiseLoaded(new Scene());
    }

    public static void Leave()
    {
        if (_match is null)
        {
            return;
        }
        UnityEngine.Object.Destroy(_billboards!);
        UnityEngine.Object.Destroy(_match);
        _match = null;
        foreach (IntPtr copy in _leftCopies)
        {
            Marshal.FreeHGlobal(copy);
        }
        _leftCopies = _copies;
        SceneManager.RaiseUnloaded(new Scene());
    }

    internal static void Tick(IntPtr copy) => ((delegate* unmanaged[Cdecl]<IntPtr, void>)NativeCode.At(_tickFunction))(copy);

    internal static int TickOf(IntPtr copy) => Marshal.ReadInt32(copy, TickOffset);

    /// <summary>The game's own tick function: moves the copy on by one tick.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void GameTick(IntPtr copy) => Marshal.WriteInt32(copy, TickOffset, TickOf(copy) + 1);

    private static IntPtr Allocate(IReadOnlyList<MatchPlayer> players, int tick, bool simulation)
    {
        IntPtr copy = Marshal.AllocHGlobal(HeaderSize + RecordSize * players.Count);
        IntPtr records = copy + HeaderSize;
        Marshal.WriteInt32(copy, TickOffset, tick);
        Marshal.WriteInt32(copy, PlayerCountOffset, players.Count);
        Marshal.WriteIntPtr(copy, PlayersOffset, records);
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            IntPtr record = records + i * RecordSize;
            Marshal.WriteInt32(record, UidOffset, p.Uid);
            float distance = p.DistanceMetres + (simulation ? SimulationExtraMetres : 0f);
            Marshal.WriteInt32(record, DistanceOffset, BitConverter.SingleToInt32Bits(distance));
            Marshal.WriteInt32(record, PassesOffset, p.Passes + (simulation ? SimulationExtraPasses : 0));
            Marshal.WriteInt32(record, CompletedOffset, p.PassesCompleted + (simulation ? SimulationExtraCompleted : 0));
            Marshal.WriteInt32(record, TeamColourOffset, (int)p.TeamColour);
        }
        return copy;
    }
}
