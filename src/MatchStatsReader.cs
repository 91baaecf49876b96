/*
 * Reads distance, passes and team colour of the players on the pitch straight from the match
 * simulator in game_plugin.dll. A native detour on the match tick function notes each copy of the
 * match that ticks, with its tick. The game keeps two live copies: the simulation runs ahead and
 * the animated one matches the screen. Refresh, on the main thread, looks only at the copies that
 * ticked since the previous Refresh (one that stopped may be freed memory), takes the one that
 * PreferAnimatedMatch asks for, and copies the stats of the known players out of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;

namespace PitchHUD;

public struct PlayerMatchStats
{
    public float DistanceMetres;
    public int Passes;
    public int PassesCompleted;
    /// <summary>0xRRGGBB; 0 when the team has no colour.</summary>
    public uint TeamColour;
}

public static class MatchStatsReader
{
    private const string ModuleName = "game_plugin.dll";

    // Layout of the match object and its player records in the current game build. Like
    // MatchTickHookOffset, these are the values to check after a game update.
    private const int MatchTickOffset = 0x10;
    private const int MatchPlayerCountOffset = 0x18;
    private const int MatchPlayersOffset = 0x20;
    private const int PlayerRecordSize = 0x20;
    private const int PlayerUidOffset = 0x00;
    private const int PlayerDistanceOffset = 0x08;
    private const int PlayerPassesOffset = 0x0C;
    private const int PlayerPassesCompletedOffset = 0x10;
    private const int PlayerTeamColourOffset = 0x14;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void MatchTick(IntPtr match);

    private static readonly object _tickLock = new object();
    /// <summary>
    /// Copies that ticked since the last Refresh, with the tick each showed. Written by the hook on
    /// the game's simulation thread, so only under _tickLock.
    /// </summary>
    private static Dictionary<IntPtr, int> _ticked = new Dictionary<IntPtr, int>();
    private static INativeDetour _detour;
    /// <summary>Kept in fields so the delegates live as long as native code may call them.</summary>
    private static MatchTick _hook;
    private static MatchTick _original;
    private static HashSet<int> _knownUids = new HashSet<int>();
    private static Dictionary<int, PlayerMatchStats> _stats = new Dictionary<int, PlayerMatchStats>();
    private static int _screenTick;

    public static bool IsHooked { get; private set; }
    public static int TrackedPlayerCount => _stats.Count;
    /// <summary>The copies seen by the last Refresh, the screen tick and the copy read.</summary>
    public static string LastTrace { get; private set; } = string.Empty;

    public static void Start()
    {
        if (!PluginConfig.MatchStatsEnabled || IsHooked)
        {
            return;
        }
        ProcessModule module;
        using (var process = Process.GetCurrentProcess())
        {
            module = process.Modules.Cast<ProcessModule>()
                .FirstOrDefault(m => string.Equals(m.ModuleName, ModuleName, StringComparison.OrdinalIgnoreCase));
        }
        if (module == null)
        {
            LastTrace = ModuleName + " ainda nao carregado";
            return;
        }
        try
        {
            _hook = OnMatchTick;
            _detour = INativeDetour.CreateAndApply(module.BaseAddress + PluginConfig.MatchTickHookOffset, _hook, out _original);
            IsHooked = true;
            Plugin.Log.LogInfo($"[Estatisticas] tick da partida ligado em {ModuleName}+0x{PluginConfig.MatchTickHookOffset:X}.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Estatisticas] nao consegui ligar o tick da partida em {ModuleName}+0x{PluginConfig.MatchTickHookOffset:X}: {ex.Message}");
        }
    }

    public static void Stop()
    {
        _detour?.Dispose();
        _detour = null;
        IsHooked = false;
        lock (_tickLock)
        {
            _ticked = new Dictionary<IntPtr, int>();
        }
        _stats = new Dictionary<int, PlayerMatchStats>();
    }

    public static void SetKnownUids(IEnumerable<int> uids) => _knownUids = new HashSet<int>(uids);

    public static void SetScreenTick(int tick) => _screenTick = tick;

    public static bool TryGet(int uid, out PlayerMatchStats stats) => _stats.TryGetValue(uid, out stats);

    /// <summary>
    /// The simulation is the copy with the highest tick; the animated one is the copy nearest the
    /// screen tick, or, with no screen tick, nearest the highest tick less AnimatedTickLag. With a
    /// single copy both are that copy.
    /// </summary>
    public static void Refresh()
    {
        Dictionary<IntPtr, int> ticked;
        lock (_tickLock)
        {
            ticked = _ticked;
            _ticked = new Dictionary<IntPtr, int>();
        }
        if (ticked.Count == 0)
        {
            return;
        }
        var simulation = ticked.OrderByDescending(copy => copy.Value).First();
        long target = _screenTick != 0 ? _screenTick : simulation.Value - PluginConfig.AnimatedTickLag;
        var animated = ticked.OrderBy(copy => Math.Abs(copy.Value - target)).First();
        var read = PluginConfig.PreferAnimatedMatch ? animated : simulation;
        _stats = ReadPlayers(read.Key);
        LastTrace = $"copias {string.Join(", ", ticked.Select(Describe))} | tela {_screenTick} | lida {Describe(read)}"
            + (read.Key == animated.Key ? " (animada)" : " (simulacao)");
    }

    public static string SampleLine(IEnumerable<int> uids) =>
        string.Join("; ", uids.Take(3).Select(uid => TryGet(uid, out var s)
            ? $"{uid}: {s.DistanceMetres:0} m, {s.PassesCompleted}/{s.Passes} passes, cor {s.TeamColour:X6}"
            : $"{uid}: sem dados"));

    /// <summary>
    /// Runs on the game's simulation thread inside each tick: notes the copy and its tick, then
    /// lets the game tick it.
    /// </summary>
    private static void OnMatchTick(IntPtr match)
    {
        int tick = Marshal.ReadInt32(match, MatchTickOffset);
        lock (_tickLock)
        {
            _ticked[match] = tick;
        }
        _original(match);
    }

    private static Dictionary<int, PlayerMatchStats> ReadPlayers(IntPtr match)
    {
        var stats = new Dictionary<int, PlayerMatchStats>();
        int count = Marshal.ReadInt32(match, MatchPlayerCountOffset);
        IntPtr players = Marshal.ReadIntPtr(match, MatchPlayersOffset);
        for (int i = 0; i < count; i++)
        {
            IntPtr record = players + i * PlayerRecordSize;
            int uid = Marshal.ReadInt32(record, PlayerUidOffset);
            if (!_knownUids.Contains(uid))
            {
                continue;
            }
            stats[uid] = new PlayerMatchStats
            {
                DistanceMetres = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(record, PlayerDistanceOffset)),
                Passes = Marshal.ReadInt32(record, PlayerPassesOffset),
                PassesCompleted = Marshal.ReadInt32(record, PlayerPassesCompletedOffset),
                TeamColour = (uint)Marshal.ReadInt32(record, PlayerTeamColourOffset),
            };
        }
        return stats;
    }

    private static string Describe(KeyValuePair<IntPtr, int> copy) => $"0x{copy.Key.ToInt64():X}@{copy.Value}";
}
