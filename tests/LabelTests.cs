/*
 * The faces index and the labels, through the plug-in on the stand-in host.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using FM.Match;
using Xunit;

namespace PitchHUD.Tests;

public class LabelTests
{
    [Fact]
    public void FacesFolderIsIndexedThenReusedAndRedoneWhenItChanges()
    {
        using var game = new Game();
        Directory.CreateDirectory(Path.Combine(game.Faces, "club"));
        File.Copy(Game.FacePng, Path.Combine(game.Faces, "1001.png"));
        File.Copy(Game.FacePng, Path.Combine(game.Faces, "club", "1002.png"));
        game.Start();
        // The index file appears once the first scan of the faces folder ends.
        game.RunUntil(() => File.Exists(game.IndexPath));
        var index = File.ReadAllLines(game.IndexPath);
        Assert.Equal(game.Faces, index[0]);
        // Line one holds the folder the index was built for; after a second line this test leaves
        // unchecked, the scanned folders follow, here the root and club.
        Assert.Equal(new[] { game.Faces, Path.Combine(game.Faces, "club") }, index.Skip(2));

        game.Stop();
        // A second start on the same folder takes both folders from the index instead of scanning,
        // so the first-scan message for this folder is still logged only once.
        game.Start();
        game.RunUntil(() => game.Log.Contains("2 pastas vindas do cache"));
        Assert.Single(Regex.Matches(game.Log, Regex.Escape(game.Faces) + " pela primeira vez"));

        game.LoadMatch(Game.Silva, Game.Costa);
        // 1002's picture lies in the club subfolder, so its face shows only because subfolders are
        // searched.
        game.RunUntil(() => game.Find<Image>(1001, "CustomPortrait_1001")?.image != null && game.Find<Image>(1002, "CustomPortrait_1002")?.image != null);

        // During the match the folder changes to one with another picture for 1001 and none for 1002.
        string other = Path.Combine(game.Root, "other faces");
        Directory.CreateDirectory(other);
        File.Copy(Path.Combine(Path.GetDirectoryName(Game.FacePng)!, "face-other.png"), Path.Combine(other, "1001.png"));
        // The edit lands 50 ms after the plug-in's own last write, as a user's would, and the
        // index is then rebuilt for the new folder.
        game.EditConfig("FacesDirectory = " + game.Faces, "FacesDirectory = " + other);
        game.RunUntil(() => File.Exists(game.IndexPath) && File.ReadAllLines(game.IndexPath)[0] == other);
        // face-other.png is 6 by 8 pixels and face.png 12 by 10, so a width of 6 shows the new
        // folder's picture has replaced the old one.
        game.RunUntil(() => game.Find<Image>(1001, "CustomPortrait_1001")!.image!.width == 6);
        var face = (Texture2D)game.Find<Image>(1001, "CustomPortrait_1001")!.image!;
        // This uses the implicit bool of UnityEngine.Object, so the texture is live, not
        // destroyed.
        Assert.True(face);
        Assert.Equal((6, 8), (face.width, face.height));
        Assert.Equal(DisplayStyle.Flex, game.Find(1001, "CustomPortrait_1001")!.style.display.value);
        // With no file for 1002 in the new folder, its portrait is hidden instead of keeping the
        // old face.
        Assert.Equal(DisplayStyle.None, game.Find(1002, "CustomPortrait_1002")!.style.display.value);
    }

    /// <summary>
    /// The faces folder's config.xml is a pipe, so the first scan is held while it reads the
    /// mappings, and the folder changes then.
    /// </summary>
    [Fact]
    public void FolderChangedWhileTheFirstScanRunsIsIndexedWhenItEnds()
    {
        using var game = new Game();
        string other = Path.Combine(game.Root, "other faces");
        Directory.CreateDirectory(other);
        File.Copy(Game.FacePng, Path.Combine(other, "1001.png"));
        string held = Path.Combine(game.Faces, "config.xml");
        // Makes config.xml a named pipe; 0x180 is mode 0600, read and write for the owner. It
        // needs a libc with mkfifo, as on Linux or macOS.
        Assert.Equal(0, mkfifo(held, 0x180));
        game.Start();
        // Opening a pipe for writing blocks until a reader opens it, so this task completes only
        // when the plug-in's scan has opened config.xml and waits on it; it runs off the test
        // thread so frames keep going.
        var writer = Task.Run(() => new FileStream(held, FileMode.Open, FileAccess.Write));
        game.RunUntil(() => writer.IsCompleted);

        // The folder changes while that scan is still held on the pipe.
        game.EditConfig("FacesDirectory = " + game.Faces, "FacesDirectory = " + other);
        game.RunUntil(() => game.Log.Contains("Caches cleared"));
        // Writing "<record/>" and closing the pipe gives the reader a whole document and end of
        // file, so the held scan can finish.
        using (var stream = writer.Result)
        {
            stream.Write("<record/>"u8);
        }
        game.LoadMatch(Game.Silva);
        game.RunUntil(() => game.Find<Image>(1001, "CustomPortrait_1001")?.image != null);
        // The index ends up for the new folder, not for the one the held scan began with.
        Assert.Equal(other, File.ReadAllLines(game.IndexPath)[0]);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);

    /// <summary>The folder is set only once the label has its portrait, so the face comes after the index.</summary>
    [Fact]
    public void FaceFoundByFileNamePatternsShowsRoundAtTheConfiguredSize()
    {
        // FileNamePatterns falls under [General] after FacesDirectory; with PortraitSize 40 and
        // LabelScale 1 the portrait is expected at exactly 40.
        using var game = new Game("FileNamePatterns = photo-{id}.png\n[Appearance]\nPortraitSize = 40\nLabelScale = 1");
        Directory.CreateDirectory(Path.Combine(game.Faces, "club"));
        File.Copy(Game.FacePng, Path.Combine(game.Faces, "club", "photo-1001.png"));
        // Points the folder at a path that was never created before start, so no face can be found
        // until it is set back below.
        game.EditConfig("FacesDirectory = " + game.Faces, "FacesDirectory = " + game.Faces + "-later");
        game.Start();
        game.LoadMatch(Game.Silva);
        // Waits for the portrait element itself, which exists before any face is set.
        game.RunUntil(() => game.Find(1001, "CustomPortrait_1001") != null);
        game.EditConfig("FacesDirectory = " + game.Faces + "-later", "FacesDirectory = " + game.Faces);
        game.RunUntil(() => game.Find<Image>(1001, "CustomPortrait_1001")?.image != null);

        var portrait = game.Find<Image>(1001, "CustomPortrait_1001")!;
        // The texture keeps face.png's own 12 by 10 pixels; the 40 comes from the style, not from
        // resizing.
        Assert.Equal((12, 10), (portrait.image!.width, portrait.image.height));
        Assert.Equal(DisplayStyle.Flex, portrait.style.display.value);
        Assert.Equal(40f, portrait.style.width.value.value);
        Assert.Equal(40f, portrait.style.height.value.value);
        // A corner radius of half the 40 pixel side makes the portrait round, and hidden overflow
        // clips the picture to it.
        Assert.Equal(20f, portrait.style.borderTopLeftRadius.value.value);
        Assert.Equal(20f, portrait.style.borderBottomRightRadius.value.value);
        Assert.Equal(Overflow.Hidden, portrait.style.overflow.value);
    }

    [Fact]
    public void LabelGetsNumberNameAccentRotationAndOffsetAndHidesTheGameName()
    {
        using var game = new Game("[Appearance]\nLabelRotation = 7\nOffsetX = -30");
        game.Start();
        game.LoadMatch(Game.Silva);
        // Silva's record ends 23;17, and 17 of 23 is 0.739, shown as 74%; once that text appears
        // the label is fully built.
        game.RunUntil(() => game.Text(1001, "CustomStats") == "74%");

        Assert.Equal("9", game.Text(1001, "CustomNumber"));
        Assert.Equal("Silva", game.Text(1001, "CustomName"));
        // The game's own name element stays in the tree but is hidden.
        Assert.Equal(DisplayStyle.None, game.Find(1001, "PlayerName")!.style.display.value);
        var root = game.Find(1001, "Billboard")!;
        Assert.Equal(7f, root.style.rotate.value.angle.value);
        Assert.Equal(-30f, root.style.marginLeft.value.value);
        // The portrait goes before the game's PlayerName element, and the accent and column after
        // it.
        Assert.Equal(new[] { "CustomPortrait_1001", "PlayerName", "CustomAccent", "CustomColumn" },
            Enumerable.Range(0, root.childCount).Select(i => root.hierarchy.ElementAt(i).name));
        // C8102E is lifted towards white so it reads on the dark pitch.
        var accent = game.Find(1001, "CustomAccent")!.style.backgroundColor.value;
        Assert.Equal((1f, 0.632f, 0.750f), (accent.r, (float)System.Math.Round(accent.g, 3), (float)System.Math.Round(accent.b, 3)));
        // The number is drawn in the same lifted accent colour.
        Assert.Equal(accent, game.Find(1001, "CustomNumber")!.style.color.value);
    }

    [Fact]
    public void EnabledOffShowsTheGameNameAgainAndHidesTheLabelsOwnElements()
    {
        using var game = new Game();
        game.Start();
        game.LoadMatch(Game.Silva);
        game.RunUntil(() => game.Text(1001, "CustomStats") == "74%");
        // PluginConfig is reached by reflection because each start loads the plug-in into its own
        // load context.
        game.Call("PluginConfig", "SetEnabled", false);
        game.RunUntil(() => game.Find(1001, "PlayerName")!.style.display == DisplayStyle.Flex);

        var root = game.Find(1001, "Billboard")!;
        var own = Enumerable.Range(0, root.childCount).Select(i => root.hierarchy.ElementAt(i)).Where(e => e.name.StartsWith("Custom")).ToList();
        Assert.Equal(3, own.Count);
        // Turning the plug-in off hides its three elements, portrait, accent and column, rather
        // than removing them.
        Assert.All(own, e => Assert.Equal(DisplayStyle.None, e.style.display.value));
    }

    [Fact]
    public void LeavingTheMatchClearsTheCachesSoTheNextMatchStartsAfresh()
    {
        using var game = new Game();
        File.Copy(Game.FacePng, Path.Combine(game.Faces, "1001.png"));
        game.Start();
        game.LoadMatch(Game.Silva);
        game.RunUntil(() => game.Find<Image>(1001, "CustomPortrait_1001")?.image != null);
        var first = (Texture2D)game.Find<Image>(1001, "CustomPortrait_1001")!.image!;

        MatchScene.Leave();
        // Leaving the match destroys the loaded texture, so it tests false at once.
        Assert.False(first);
        game.LoadMatch(Game.Silva, Game.Costa);
        game.RunUntil(() => game.Find<Image>(1001, "CustomPortrait_1001")?.image != null && game.Text(1002, "CustomStats") == "90%");
        var second = game.Find<Image>(1001, "CustomPortrait_1001")!.image!;
        // The second match loads the face afresh into a new texture; Costa's 90% is 36 of 40
        // passes.
        Assert.NotSame(first, second);
        Assert.True(second);
    }
}
