/*
 * Newgen faces: config.xml mappings in the facepack, through a label on the stand-in host.
 */
using System.IO;
using UnityEngine.UIElements;
using Xunit;

namespace PitchHUD.Tests;

public class FacepackMappingTests
{
    /// <summary>
    /// Neither uid has a file named after it in the faces folder, so each can get a face only
    /// through a config.xml mapping.
    /// </summary>
    private const string Newgen = "2002;Novo;NOVO;30;112233;5000;10;8";
    private const string Icon = "2003;Icone;ICONE;31;112233;5000;10;8";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConfigXmlMapsAFaceToItsPlayerUnlessNewgenFacesIsOff(bool newgenFaces)
    {
        using var game = new Game($"NewgenFaces = {newgenFaces}\n[Debug]\nDebugLogging = true");
        string pack = Path.Combine(game.Faces, "newgens");
        Directory.CreateDirectory(Path.Combine(pack, "portraits"));
        File.Copy(Game.FacePng, Path.Combine(pack, "portraits", "n-7.png"));
        File.Copy(Game.FacePng, Path.Combine(pack, "icon.png"));
        // The first mapping gives portraits/n-7.png to 2002's portrait; the second targets 2003's
        // iconface, not a portrait, so the log counts one mapping and 2003 stays without a face
        // either way.
        File.WriteAllText(Path.Combine(pack, "config.xml"), "<record><list id=\"maps\">"
            + "<record from=\"portraits/n-7\" to=\"graphics/pictures/person/r-2002/portrait\"/>"
            + "<record from=\"icon\" to=\"graphics/pictures/person/2003/iconface\"/>"
            + "</list></record>");
        // A truncated config.xml in a second pack still counts among the 2 files read, adds no
        // mapping and does not stop the scan.
        Directory.CreateDirectory(Path.Combine(game.Faces, "broken"));
        File.WriteAllText(Path.Combine(game.Faces, "broken", "config.xml"), "<record><list");
        game.Start();
        // With NewgenFaces on, the match loads only after the mappings are read, so the outcome
        // for 2002 does not hinge on timing.
        game.RunUntil(() => File.Exists(game.IndexPath) && (!newgenFaces || game.Log.Contains("mapeamentos lidos")));
        game.LoadMatch(Newgen, Icon);

        game.RunUntil(() => game.Log.Contains("No face file for ID 2003"));
        Assert.Null(game.Find<Image>(2003, "CustomPortrait_2003")!.image);
        if (newgenFaces)
        {
            Assert.Contains("[Facepack] 1 mapeamentos lidos de 2 config.xml", game.Log);
            game.RunUntil(() => game.Find<Image>(2002, "CustomPortrait_2002")!.image != null);
        }
        else
        {
            game.RunUntil(() => game.Log.Contains("No face file for ID 2002"));
            Assert.Null(game.Find<Image>(2002, "CustomPortrait_2002")!.image);
        }
    }
}
