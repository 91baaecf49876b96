/*
 * Reads the face mappings in a facepack's config.xml files, so that newgens and packs with their
 * own file naming get their faces too. A record <record from="NAME" to="graphics/pictures/person/
 * ID/portrait"/> in <list id="maps"> maps the player ID (maybe written r-ID) to NAME.png beside
 * that config.xml. Load runs on the index thread and swaps the new map in whole, so TryGet on the
 * face workers never sees half a load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace PitchHUD;

public static class FacepackMapping
{
    private static readonly Regex PortraitTarget = new Regex(@"^graphics/pictures/person/(?:r-)?(\d+)/portrait$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static volatile Dictionary<int, string> _faces = new Dictionary<int, string>();
    /// <summary>
    /// The config.xml files that the last Load read, with their write times; null before any Load
    /// and after Clear.
    /// </summary>
    private static Dictionary<string, DateTime> _loadedFiles;

    public static bool TryGet(int id, out string path) => _faces.TryGetValue(id, out path);

    public static void Clear()
    {
        _faces = new Dictionary<int, string>();
        _loadedFiles = null;
    }

    /// <summary>False only when the last Load read these same config.xml files, unchanged since.</summary>
    public static bool NeedsReload(IEnumerable<string> dirs)
    {
        var loaded = _loadedFiles;
        var current = ConfigFiles(dirs);
        return loaded == null || loaded.Count != current.Count
            || current.Any(file => !loaded.TryGetValue(file.Key, out var written) || written != file.Value);
    }

    public static void Load(IEnumerable<string> dirs)
    {
        var files = ConfigFiles(dirs);
        var faces = new Dictionary<int, string>();
        foreach (var file in files.Keys)
        {
            try
            {
                var document = new XmlDocument();
                document.Load(file);
                string folder = Path.GetDirectoryName(file);
                foreach (XmlElement record in document.SelectNodes("//list[@id='maps']/record"))
                {
                    var target = PortraitTarget.Match(record.GetAttribute("to"));
                    string from = record.GetAttribute("from");
                    if (target.Success && from.Length > 0 && int.TryParse(target.Groups[1].Value, out int id))
                    {
                        faces[id] = Path.Combine(folder, from + ".png");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Facepack] nao consegui ler {file}: {ex.Message}");
            }
        }
        _faces = faces;
        _loadedFiles = files;
        Plugin.Log.LogInfo($"[Facepack] {faces.Count} mapeamentos lidos de {files.Count} config.xml.");
    }

    private static Dictionary<string, DateTime> ConfigFiles(IEnumerable<string> dirs)
    {
        var files = new Dictionary<string, DateTime>();
        foreach (var dir in dirs)
        {
            string path = Path.Combine(dir, "config.xml");
            if (File.Exists(path))
            {
                files[path] = File.GetLastWriteTimeUtc(path);
            }
        }
        return files;
    }
}
