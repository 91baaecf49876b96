/*
 * The settings panel, through the plug-in on the stand-in host: the hotkey, a toggle, the hook
 * offset field and the language.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace PitchHUD.Tests;

public class SettingsPanelTests
{
    /// <summary>
    /// The second case relies on an unknown key name falling back to F11, the same key the other
    /// tests press to open the panel.
    /// </summary>
    [Theory]
    [InlineData("F9", KeyCode.F9)]
    [InlineData("NoSuchKey", KeyCode.F11)]
    public void TheHotkeyOpensThePanelAndASecondPressClosesIt(string hotkey, KeyCode key)
    {
        using var game = new Game($"[Interface]\nPanelHotkey = {hotkey}");
        game.Start();
        // Two frames pass first, so the empty draw list shows that the panel starts closed rather
        // than simply not yet drawn.
        Frames.Run(2);
        Assert.Empty(GUILayout.Drawn);
        game.Press(key);
        Assert.Equal("PitchHUD Legacy v1.2.6", GUILayout.Drawn[0].Text);
        game.Press(key);
        Assert.Empty(GUILayout.Drawn);
    }

    [Fact]
    public void TurningAToggleOffChangesTheLabelsAndIsSavedButIsNoOutsideEdit()
    {
        using var game = new Game();
        game.Start();
        game.LoadMatch(Game.Silva);
        // Waiting until element 1001 shows the shirt number "9" ensures the match labels exist
        // before the toggle is expected to hide one.
        game.RunUntil(() => game.Text(1001, "CustomNumber") == "9");
        game.Press(KeyCode.F11);
        // Revision is read before the toggle so that the save can be counted as exactly one step.
        int revision = (int)game.Get("PluginConfig", "Revision")!;

        game.Act("Toggle", "Shirt number");
        Assert.Contains("ShowShirtNumber = false", File.ReadAllText(game.ConfigPath));
        // ReloadIfChanged returns false after the panel's own write, so the saved file is not
        // treated as an outside edit, while Revision still rises by one.
        Assert.False((bool)game.Call("PluginConfig", "ReloadIfChanged")!);
        Assert.Equal(revision + 1, game.Get("PluginConfig", "Revision"));
        game.RunUntil(() => game.Find(1001, "CustomNumber")!.style.display == DisplayStyle.None);
        Assert.Equal("off", GUILayout.Drawn.Single(c => c.Text == "Shirt number").Value);
    }

    [Fact]
    public void TheOffsetFieldRefusesTextThatIsNoWholeNumberAndAppliesANumberAtOnce()
    {
        // The offset of 4096 is set in the config before the match loads and the plug-in starts,
        // and the reader stays unhooked with it, as asserted below.
        using var game = new Game("[MatchStats]\nMatchTickHookOffset = 4096");
        game.LoadMatch(Game.Silva);
        game.Start();
        game.Press(KeyCode.F11);

        // The offset text field has an empty label.
        game.Act("TextField", "", "abc");
        game.Act("Button", "Apply offset");
        // A rejected entry leaves the offset unchanged in memory and on disk, and the reader stays
        // unhooked.
        Assert.Contains(GUILayout.Drawn, c => c.Text == "Not a whole number: abc");
        Assert.Equal(4096, game.Get("PluginConfig", "MatchTickHookOffset"));
        Assert.Contains("MatchTickHookOffset = 4096", File.ReadAllText(game.ConfigPath));
        Assert.False((bool)game.Get("MatchStatsReader", "IsHooked")!);

        // A valid whole number hooks the reader at once, with no restart, and is written to the
        // config.
        game.Act("TextField", "", "65047248");
        game.Act("Button", "Apply offset");
        Assert.True((bool)game.Get("MatchStatsReader", "IsHooked")!);
        Assert.Contains("MatchTickHookOffset = 65047248", File.ReadAllText(game.ConfigPath));
    }

    [Fact]
    public void PortugueseShowsThePanelInPortugueseAndTheSwitchGoesBackToEnglish()
    {
        using var game = new Game("[Interface]\nLanguage = PT");
        game.Start();
        game.Press(KeyCode.F11);
        Assert.Contains(GUILayout.Drawn, c => c.Text == "Numero da camisa");
        // The close button is the last drawn control, so its text shows which language the panel
        // uses.
        Assert.Equal("Fechar", GUILayout.Drawn.Last().Text);

        game.Act("Button", "English");
        // One frame lets the panel redraw in the new language before its last control is checked.
        // The choice is also saved as EN.
        Frames.Run(1);
        Assert.Equal("Close", GUILayout.Drawn.Last().Text);
        Assert.Contains("Language = EN", File.ReadAllText(game.ConfigPath));
    }
}
