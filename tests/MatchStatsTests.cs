/*
 * The stats row and the pass ring, read from the stand-in game's simulator through the plug-in.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace PitchHUD.Tests;

public class MatchStatsTests
{
    /// <summary>The simulation copy runs ahead: 600 m, 6 passes and 4 completed more than the list.</summary>
    [Theory]
    [InlineData(true, "10.5 km", "74%", "(animada)")]
    [InlineData(false, "11.1 km", "72%", "(simulacao)")]
    public void LabelsShowTheCopyThatPreferAnimatedMatchAsksFor(bool animated, string distance, string passes, string copy)
    {
        using var game = new Game($"[MatchStats]\nPreferAnimatedMatch = {animated}");
        game.Start();
        game.LoadMatch(Game.Silva);
        game.RunUntil(() => game.Text(1001, "CustomStats") == passes);
        Assert.Equal(distance, game.Text(1001, "CustomDistance"));
        // LastTrace ends with the copy the reader took its values from.
        Assert.EndsWith(copy, (string)game.Get("MatchStatsReader", "LastTrace")!);
        Assert.Equal(1, game.Get("MatchStatsReader", "TrackedPlayerCount"));
    }

    [Fact]
    public void AHookOffsetThatIsNotTheTickFunctionTracksNobody()
    {
        // 4096 is not the tick function's offset; the label must still build while the stats stay
        // off.
        using var game = new Game("[MatchStats]\nMatchTickHookOffset = 4096");
        game.Start();
        game.LoadMatch(Game.Silva);
        game.RunUntil(() => game.Text(1001, "CustomName") == "Silva" && game.Log.Contains("nao consegui ligar o tick"));
        // Thirty more frames give any late tracking the chance to show before the counts are
        // checked.
        Frames.Run(30);
        Assert.Equal(0, game.Get("MatchStatsReader", "TrackedPlayerCount"));
        Assert.Equal(DisplayStyle.None, game.Find(1001, "CustomStatsRow")!.style.display.value);
    }

    [Fact]
    public void MatchStatsOffKeepsTheStatsRowHidden()
    {
        using var game = new Game("[MatchStats]\nEnabled = false");
        game.Start();
        game.LoadMatch(Game.Silva);
        game.RunUntil(() => game.Text(1001, "CustomName") == "Silva");
        Frames.Run(30);
        // With stats off the reader never hooks the tick, even with a match loaded.
        Assert.False((bool)game.Get("MatchStatsReader", "IsHooked")!);
        Assert.Equal(DisplayStyle.None, game.Find(1001, "CustomStatsRow")!.style.display.value);
    }

    [Fact]
    public void PassRingHasTheBandColourAndFillsTheShareClockwiseThenUnloadDestroysIt()
    {
        using var game = new Game();
        game.Start();
        game.LoadMatch(Game.Costa, Game.Silva, Game.Reis);
        game.RunUntil(() => game.Text(1003, "CustomStats") == "50%" && game.Text(1001, "CustomStats") == "74%");
        // Shares come from each record's last two fields: 36 of 40 is 0.90, 17 of 23 rounds to
        // 0.74, 10 of 20 is 0.50; their bands run green, amber, red.
        var rings = new[] { (1002, 0.90, "green"), (1001, 0.74, "amber"), (1003, 0.50, "red") }.Select(player =>
        {
            var (uid, share, band) = player;
            var ring = game.Find(uid, "CustomRing")!.style.backgroundImage.value.texture!;
            var pixels = ring.GetPixels();
            var full = pixels.Where(p => p.a == 1f).ToList();
            int faint = pixels.Count(p => p.a > 0f && p.a < 1f);
            // Fully opaque pixels are the filled arc and partly transparent ones the rest of the
            // ring, so their ratio matches the share within 0.02.
            Assert.InRange((double)full.Count / (full.Count + faint), share - 0.02, share + 0.02);
            Assert.All(full, p => Assert.Equal(band, Band(p)));
            // Rows run bottom up: 3 o'clock is a quarter of the way round, 9 o'clock three quarters.
            Assert.Equal(1f, pixels[32 * 64 + 60].a);
            // Column 3 lies at 9 o'clock, three quarters of the way round, so only the 0.90 ring
            // fills it.
            Assert.Equal(share > 0.75, pixels[32 * 64 + 3].a == 1f);
            return ring;
        }).ToList();

        game.Stop();
        // Stopping the plug-in destroys all three ring textures.
        Assert.All(rings, ring => Assert.False(ring));
    }

    /// <summary>
    /// Green when green beats red, amber when red leads and green is above half, red otherwise.
    /// </summary>
    private static string Band(Color c) => c.g > c.r ? "green" : c.g > 0.5f ? "amber" : "red";
}
