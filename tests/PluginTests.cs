/*
 * Start, unload and settings: the plug-in as the chainloader loads it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PitchHUD.Tests;

public class PluginTests
{
    [Fact]
    public void LoadStartsThePluginAndUnloadUndoesIt()
    {
        using var game = new Game();
        game.Start();
        // The first start writes each setting with its default into the .cfg, PortraitSize 32
        // among them.
        Assert.Contains("PortraitSize = 32", File.ReadAllText(game.ConfigPath));
        Assert.NotNull(game.Component("PortraitLabelController"));
        Assert.NotNull(game.Component("SettingsPanel"));
        game.LoadMatch(Game.Silva);
        // IsHooked turns true only once a match is loaded.
        game.RunUntil(() => (bool)game.Get("MatchStatsReader", "IsHooked")!);

        game.Stop();
        Assert.Null(game.Component("PortraitLabelController"));
        Assert.Null(game.Component("SettingsPanel"));
        // Stop removes both components and unhooks the tick reader.
        Assert.False((bool)game.Get("MatchStatsReader", "IsHooked")!);
        int cleared = Regex.Matches(game.Log, "Caches cleared").Count;
        game.LoadMatch(Game.Silva);
        // After Stop, loading a match logs no further Caches cleared, so nothing of the unloaded
        // plug-in responds to the new match.
        Assert.Equal(cleared, Regex.Matches(game.Log, "Caches cleared").Count);
    }

    [Fact]
    public void NothingStartsWhileProIsInstalled()
    {
        using var game = new Game();
        string pro = Path.Combine(game.Root, "plugins", "PitchHUDPro", "PitchHUDPro.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(pro)!);
        File.WriteAllText(pro, "Pro");
        // The .cfg is removed first, so its absence afterwards shows the plug-in wrote nothing
        // while Pro is installed.
        File.Delete(game.ConfigPath);
        game.Start();
        Assert.Contains("PitchHUD Pro instalado", game.Log);
        Assert.False(File.Exists(game.ConfigPath));
        Assert.Null(game.Component("PortraitLabelController"));
        Assert.Null(game.Component("SettingsPanel"));
        Assert.False((bool)game.Get("MatchStatsReader", "IsHooked")!);
    }

    [Fact]
    public void SettingsAreBoundWithTheirRangesAndTheSettersClamp()
    {
        using var game = new Game("[Appearance]\nPortraitSize = 500\nLabelScale = oops");
        game.Start();
        string cfg = File.ReadAllText(game.ConfigPath);
        // PortraitSize 500 lies outside its 16 to 96 range and is written back as 96; LabelScale
        // oops cannot be parsed and falls back to its 0.9 default.
        Assert.Contains("# Default value: 32\n# Acceptable value range: From 16 to 96\nPortraitSize = 96\n", cfg);
        Assert.Contains("# Default value: 0.9\n# Acceptable value range: From 0.5 to 2\nLabelScale = 0.9\n", cfg);
        // MatchTickHookOffset gets its default written too.
        Assert.Contains("MatchTickHookOffset = 65047248\n", cfg);

        game.Call("PluginConfig", "SetPortraitSize", 8f);
        game.Call("PluginConfig", "SetLabelRotation", -20f);
        game.Call("PluginConfig", "SetOffsetX", 151f);
        Assert.Equal(16f, game.Get("PluginConfig", "PortraitSize"));
        Assert.Equal(-15f, game.Get("PluginConfig", "LabelRotation"));
        // Each setter clamps to its range: 8 becomes 16, -20 becomes -15, 151 becomes 150.
        Assert.Equal(150f, game.Get("PluginConfig", "OffsetX"));
    }

    [Fact]
    public void OwnSaveIsNoOutsideEditButAnOutsideEditIsReloadedOnce()
    {
        using var game = new Game();
        game.Start();
        int revision = (int)game.Get("PluginConfig", "Revision")!;
        game.Call("PluginConfig", "SetShowDistance", false);
        game.Call("PluginConfig", "Save");
        Assert.False((bool)game.Call("PluginConfig", "ReloadIfChanged")!);
        // The plug-in's own Save raises Revision by one but does not count as an outside edit for
        // ReloadIfChanged.
        Assert.Equal(revision + 1, game.Get("PluginConfig", "Revision"));

        game.EditConfig("ShowDistance = false", "ShowDistance = true");
        Assert.True((bool)game.Call("PluginConfig", "ReloadIfChanged")!);
        // An outside edit is reloaded once; the second check finds nothing new.
        Assert.False((bool)game.Call("PluginConfig", "ReloadIfChanged")!);
        Assert.True((bool)game.Get("PluginConfig", "ShowDistance")!);
        // The reload raises Revision again.
        Assert.True((int)game.Get("PluginConfig", "Revision")! > revision + 1);
    }
}
