/*
 * Stand-in for Unity's TextCore font assets. There is no text renderer here: an asset is made by
 * family and style only when a matching file (<family>-<style>.ttf or .otf, or <family>.ttf for
 * Regular) is in the user's fonts folder, and by path only when the file exists, so that both of
 * the plug-in's font paths can run.
 */
using System;
using System.IO;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH = 4121,
        SDFAA = 4169,
    }
}

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : Object
    {
        public FaceInfo faceInfo { get; private set; }
        public Il2CppSystem.Collections.Generic.List<FontAsset>? fallbackFontAssetTable { get; set; }

        public static FontAsset? CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            bool found = fonts.Length > 0 && (Exists(fonts, familyName + "-" + styleName)
                || (styleName == "Regular" && Exists(fonts, familyName)));
            return found ? new FontAsset { faceInfo = new FaceInfo { familyName = familyName } } : null;
        }

        public static FontAsset? CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize,
            int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            return File.Exists(fontFilePath)
                ? new FontAsset { faceInfo = new FaceInfo { familyName = Path.GetFileNameWithoutExtension(fontFilePath) } }
                : null;
        }

        /// <summary>Adds the glyphs to the atlas in Unity; with no renderer every character counts as added.</summary>
        public bool TryAddCharacters(string characters, bool includeFontFeatures = false) => true;

        private static bool Exists(string folder, string name) =>
            File.Exists(Path.Combine(folder, name + ".ttf")) || File.Exists(Path.Combine(folder, name + ".otf"));
    }
}
