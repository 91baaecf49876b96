/*
 * Holds all plugin settings as BepInEx config entries, exposed as static read-only properties with
 * setters that clamp. It also keeps a Revision counter that rises whenever a setting changes in
 * memory or the file on disk is reloaded, so a reader can compare revisions to spot changes.
 * Initialize must run before any property is read, because every entry starts out null. Save
 * records the file's write time right after writing, so ReloadIfChanged does not mistake the
 * plugin's own save for an outside edit. The default faces folder is found during the first bind
 * by trying folders under the user's documents.
 */
using System;
using System.IO;
using BepInEx.Configuration;

namespace PitchHUD;

public static class PluginConfig
{
    /// <summary>
    /// Null before Initialize and after Shutdown; Save and ReloadIfChanged do nothing while it is
    /// null.
    /// </summary>
    private static ConfigFile? _file;

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _portraitSize = null!;
    private static ConfigEntry<bool> _circularCrop = null!;
    private static ConfigEntry<bool> _debugLogging = null!;
    private static ConfigEntry<string> _facesDirectory = null!;
    private static ConfigEntry<string> _fileNamePatterns = null!;
    private static ConfigEntry<bool> _newgenFaces = null!;
    private static ConfigEntry<string> _panelHotkey = null!;
    private static ConfigEntry<bool> _showPortrait = null!;
    private static ConfigEntry<bool> _labelBackground = null!;
    private static ConfigEntry<float> _lineGap = null!;
    private static ConfigEntry<float> _offsetX = null!;
    private static ConfigEntry<float> _labelRotation = null!;
    private static ConfigEntry<bool> _accentBar = null!;
    private static ConfigEntry<bool> _passRing = null!;
    private static ConfigEntry<float> _passRingThickness = null!;
    private static ConfigEntry<bool> _showShirtNumber = null!;
    private static ConfigEntry<bool> _matchStatsEnabled = null!;
    private static ConfigEntry<int> _matchTickHookOffset = null!;
    private static ConfigEntry<bool> _preferAnimatedMatch = null!;
    private static ConfigEntry<int> _animatedTickLag = null!;
    private static ConfigEntry<bool> _showDistance = null!;
    private static ConfigEntry<bool> _showPassAccuracy = null!;
    private static ConfigEntry<bool> _teamColouredNumber = null!;
    private static ConfigEntry<string> _fontName = null!;
    private static ConfigEntry<string> _language = null!;
    private static ConfigEntry<float> _labelScale = null!;
    private static ConfigEntry<float> _nameFontSize = null!;
    private static ConfigEntry<float> _statsFontSize = null!;

    /// <summary>
    /// The last write time seen on disk, or MinValue when the file did not exist.
    /// </summary>
    private static DateTime _lastWriteUtc = DateTime.MinValue;
    /// <summary>
    /// Raised by OnSettingChanged and by ReloadIfChanged, and never reset, so only its changes
    /// carry meaning, not its value.
    /// </summary>
    public static int Revision { get; private set; }

    public static bool Enabled => _enabled.Value;
    public static float PortraitSize => _portraitSize.Value;
    public static bool CircularCrop => _circularCrop.Value;
    public static bool DebugLogging => _debugLogging.Value;
    public static string FacesDirectory => _facesDirectory.Value;
    public static string FileNamePatterns => _fileNamePatterns.Value;
    public static bool NewgenFaces => _newgenFaces.Value;
    public static string PanelHotkey => _panelHotkey.Value;
    public static bool ShowPortrait => _showPortrait.Value;
    public static bool LabelBackground => _labelBackground.Value;
    public static float LineGap => _lineGap.Value;
    public static float OffsetX => _offsetX.Value;
    public static float LabelRotation => _labelRotation.Value;
    public static bool AccentBar => _accentBar.Value;
    public static bool PassRing => _passRing.Value;
    public static float PassRingThickness => _passRingThickness.Value;
    public static bool ShowShirtNumber => _showShirtNumber.Value;
    public static bool MatchStatsEnabled => _matchStatsEnabled.Value;
    /// <summary>Offset of the match tick function inside game_plugin.dll. Changes on updates.</summary>
    public static int MatchTickHookOffset => _matchTickHookOffset.Value;
    public static bool PreferAnimatedMatch => _preferAnimatedMatch.Value;
    public static int AnimatedTickLag => _animatedTickLag.Value;
    public static bool ShowDistance => _showDistance.Value;
    public static bool ShowPassAccuracy => _showPassAccuracy.Value;
    public static bool TeamColouredNumber => _teamColouredNumber.Value;
    public static string FontName => _fontName.Value;
    public static string Language => _language.Value;
    public static string ConfigFilePath => _file?.ConfigFilePath ?? string.Empty;
    /// <summary>Global size of the whole label; scales icon, name and stats together.</summary>
    public static float LabelScale => _labelScale.Value;
    /// <summary>Player name font size before LabelScale.</summary>
    public static float NameFontSize => _nameFontSize.Value;
    /// <summary>
    /// Each effective size is the base value times LabelScale. With the defaults: portrait 32 × 0.9
    /// = 28.8 px, name font 18 × 0.9 = 16.2, stats font 15 × 0.9 = 13.5, and gap 28.8 × 0.07 ≈
    /// 2.02.
    /// </summary>
    public static float EffectivePortraitSize => PortraitSize * LabelScale;
    public static float EffectiveNameFontSize => NameFontSize * LabelScale;
    public static float EffectiveStatsFontSize => StatsFontSize * LabelScale;
    /// <summary>Gap between the photo and the text, shared by both so they stay together.</summary>
    public static float EffectiveGap => EffectivePortraitSize * 0.07f;
    /// <summary>
    /// Declared after the line above uses it; the order of static property declarations has no
    /// effect.
    /// </summary>
    public static float StatsFontSize => _statsFontSize.Value;

    /// <summary>
    /// Bind returns the value stored in the file when the key exists, and otherwise the default
    /// given here. The section and key pairs must stay unchanged, or saved user values are lost.
    /// </summary>
    public static void Initialize(ConfigFile file)
    {
        _file = file;

        _enabled = file.Bind("General", "Enabled", true,
            "Show portraits next to player names during the match.");
        // DefaultFacesDirectory() runs as an argument on every Initialize, even when the file
        // already has a value, so its probing and log lines happen at each start. _file is already
        // set, so its warning can name the real config path.
        _facesDirectory = file.Bind("General", "FacesDirectory", DefaultFacesDirectory(),
            "Facepack folder.");
        _fileNamePatterns = file.Bind("General", "FileNamePatterns", "{id}.png, face_{id}.png, iconface_{id}.png",
            "File name patterns tried for each player, comma separated. {id} is replaced by the player ID. " +
            "Sortitoutsi facepacks use face_{id}.png.");
        _newgenFaces = file.Bind("General", "NewgenFaces", true,
            "Read the config.xml face mappings in the facepack, so newgens and packs that use their own " +
            "file naming get their faces too.");
        // These ranges match the bounds in the Set methods below; change the two together or the
        // panel and the file will clamp differently.
        _portraitSize = file.Bind("Appearance", "PortraitSize", 32f,
            new ConfigDescription("Portrait diameter in pixels.", new AcceptableValueRange<float>(16f, 96f)));
        _circularCrop = file.Bind("Appearance", "CircularCrop", true,
            "Crop portraits into a circle.");
        // Any string is stored; nothing here limits it to the two codes named in the description.
        _language = file.Bind("Interface", "Language", "EN",
            "Panel language: EN or PT.");
        _fontName = file.Bind("Appearance", "FontName", "Dubai Medium",
            "Label font, by its Windows name. Leave empty to use the game font.");
        _labelScale = file.Bind("Appearance", "LabelScale", 0.9f,
            new ConfigDescription("Overall label size; scales photo, name and stats together.",
                new AcceptableValueRange<float>(0.5f, 2f)));
        _nameFontSize = file.Bind("Appearance", "NameFontSize", 18f,
            new ConfigDescription("Player name font size.", new AcceptableValueRange<float>(10f, 40f)));
        _statsFontSize = file.Bind("Appearance", "StatsFontSize", 15f,
            new ConfigDescription("Stats line font size.", new AcceptableValueRange<float>(8f, 28f)));
        _labelRotation = file.Bind("Appearance", "LabelRotation", -5f,
            new ConfigDescription("Rotate the whole block, in degrees.", new AcceptableValueRange<float>(-15f, 15f)));
        _passRing = file.Bind("Labels", "PassRing", true,
            "Replace the dot between distance and pass % with a ring: the colour shows the band and " +
            "the filled arc shows the value.");
        _passRingThickness = file.Bind("Labels", "PassRingThickness", 0.30f,
            new ConfigDescription("Ring thickness as a fraction of its radius.",
                new AcceptableValueRange<float>(0.15f, 0.5f)));
        _accentBar = file.Bind("Labels", "AccentBar", true,
            "Vertical bar in the team colour, next to the text.");
        _offsetX = file.Bind("Appearance", "OffsetX", 80f,
            new ConfigDescription("Shift the block horizontally; positive moves it to the right of the player head.",
                new AcceptableValueRange<float>(-150f, 150f)));
        _lineGap = file.Bind("Appearance", "LineGap", -14f,
            new ConfigDescription("Distance between the name line and the stats line.",
                new AcceptableValueRange<float>(-24f, 8f)));
        _labelBackground = file.Bind("Labels", "LabelBackground", false,
            "Keep the dark panel behind the label. Off, the text sits directly on the pitch.");
        _showPortrait = file.Bind("Labels", "ShowPortrait", true,
            "Show the player photo on the label.");
        _showShirtNumber = file.Bind("Labels", "ShowShirtNumber", true,
            "Show the shirt number before the name.");
        _teamColouredNumber = file.Bind("Labels", "TeamColouredNumber", true,
            "Paint the shirt number with the team colour.");
        _showDistance = file.Bind("Labels", "ShowDistance", true,
            "Show distance covered in km.");
        _showPassAccuracy = file.Bind("Labels", "ShowPassAccuracy", true,
            "Show pass completion percentage.");
        _panelHotkey = file.Bind("Interface", "PanelHotkey", "F11",
            "Key that opens and closes the settings panel.");
        // The int entries in this section have no range, so any integer the file holds is
        // accepted.
        _matchStatsEnabled = file.Bind("MatchStats", "Enabled", true,
            "Read distance and passes straight from the simulator memory. Turn off if the game crashes after an update.");
        _preferAnimatedMatch = file.Bind("MatchStats", "PreferAnimatedMatch", true,
            "The game keeps two live copies of the match: the simulation runs ahead, the animated one matches what is " +
            "on screen. True follows the animated copy, so the label agrees with the in-game stats panel. Set to false " +
            "to read the simulation instead.");
        _animatedTickLag = file.Bind("MatchStats", "AnimatedTickLag", 360,
            "How many ticks the animated copy runs behind the simulation. Used to tell them apart; if stats stop " +
            "matching the in-game panel after an update, this is the value to check.");
        _matchTickHookOffset = file.Bind("MatchStats", "MatchTickHookOffset", 65047248,
            "Offset of the match tick function inside game_plugin.dll. Changes on every FM update; if stats disappear, this is the value to redo.");
        _debugLogging = file.Bind("Debug", "DebugLogging", false,
            "Log lookup and reconciliation details.");

        // Taken after all binds so that a file write during binding is not read as an outside edit
        // by the first ReloadIfChanged.
        _lastWriteUtc = ReadWriteTime(file.ConfigFilePath);
        // Shutdown removes this handler; every change to any entry raises Revision.
        file.SettingChanged += OnSettingChanged;
    }

    public static void SetEnabled(bool value) => _enabled.Value = value;
    /// <summary>
    /// Clamped with the same bounds as the entry ranges: SetPortraitSize(120) stores 96, and
    /// SetLabelRotation(-20) stores -15.
    /// </summary>
    public static void SetPortraitSize(float value) => _portraitSize.Value = Clamp(value, 16f, 96f);
    public static void SetCircularCrop(bool value) => _circularCrop.Value = value;
    /// <summary>
    /// Not clamped; any integer is stored as given.
    /// </summary>
    public static void SetMatchTickHookOffset(int value) => _matchTickHookOffset.Value = value;
    public static void SetLabelRotation(float value) => _labelRotation.Value = Clamp(value, -15f, 15f);
    public static void SetAccentBar(bool value) => _accentBar.Value = value;
    public static void SetOffsetX(float value) => _offsetX.Value = Clamp(value, -150f, 150f);
    public static void SetLabelBackground(bool value) => _labelBackground.Value = value;
    public static void SetShowPortrait(bool value) => _showPortrait.Value = value;
    public static void SetShowShirtNumber(bool value) => _showShirtNumber.Value = value;
    public static void SetShowDistance(bool value) => _showDistance.Value = value;
    public static void SetShowPassAccuracy(bool value) => _showPassAccuracy.Value = value;
    public static void SetTeamColouredNumber(bool value) => _teamColouredNumber.Value = value;
    /// <summary>
    /// Not checked; any string is stored as given.
    /// </summary>
    public static void SetLanguage(string value) => _language.Value = value;
    public static void SetLabelScale(float value) => _labelScale.Value = Clamp(value, 0.5f, 2f);
    public static void SetNameFontSize(float value) => _nameFontSize.Value = Clamp(value, 10f, 40f);
    public static void SetStatsFontSize(float value) => _statsFontSize.Value = Clamp(value, 8f, 28f);

    /// <summary>
    /// Refreshing the stored write time after writing stops the next ReloadIfChanged from reloading
    /// this same save and raising Revision a second time.
    /// </summary>
    public static void Save()
    {
        if (_file != null)
        {
            _file.Save();
            _lastWriteUtc = ReadWriteTime(_file.ConfigFilePath);
        }
    }

    /// <summary>
    /// Meant for polling: the on-disk write time is compared for equality only, so any difference,
    /// earlier or later, causes one Reload and one Revision increment. When nothing differs it
    /// returns false and leaves the entries untouched.
    /// </summary>
    public static bool ReloadIfChanged()
    {
        if (_file == null) return false;
        DateTime current = ReadWriteTime(_file.ConfigFilePath);
        if (current == _lastWriteUtc) return false;
        _file.Reload();
        _lastWriteUtc = current;
        Revision++;
        return true;
    }

    /// <summary>
    /// The entry fields are not cleared, so the properties keep returning their last values after
    /// shutdown; only saving and reloading stop.
    /// </summary>
    public static void Shutdown()
    {
        if (_file != null)
        {
            _file.SettingChanged -= OnSettingChanged;
        }
        _file = null;
    }

    /// <summary>
    /// Ignores which setting changed; one change gives one increment.
    /// </summary>
    private static void OnSettingChanged(object? sender, SettingChangedEventArgs args)
    {
        Revision++;
    }

    private static float Clamp(float value, float min, float max) =>
        value < min ? min : (value > max ? max : value);

    /// <summary>
    /// Returns the first candidate that exists. When none exists, it logs every path it tried and
    /// returns candidates[0], the faces subfolder under the running game's name, so the setting
    /// still gets a usable default.
    /// </summary>
    private static string DefaultFacesDirectory()
    {
        string[] candidates = BuildCandidates();
        foreach (string candidate in candidates)
        {
            if (Directory.Exists(candidate))
            {
                Plugin.Log.LogInfo($"Pasta do facepack encontrada: {candidate}");
                return candidate;
            }
        }
        Plugin.Log.LogWarning("Nenhuma pasta de facepack encontrada. Procurei em:");
        foreach (string candidate in candidates)
        {
            Plugin.Log.LogWarning($"  {candidate}");
        }
        Plugin.Log.LogWarning($"Ajuste FacesDirectory no arquivo {_file?.ConfigFilePath ?? "de configuracao"}.");
        return candidates[0];
    }

    /// <summary>
    /// Builds paths of the form documents/…/&lt;game name&gt;/graphics[/faces]. Every faces
    /// subfolder comes first, across all names, and then the graphics folders themselves, so a
    /// faces folder always wins. When productName matches one of the fixed names, duplicates are
    /// dropped and 4 paths remain instead of 6. The Contains check uses case-sensitive comparison,
    /// so a name that differs only in case is kept.
    /// </summary>
    private static string[] BuildCandidates()
    {
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string[] names = { RunningGameName(), "Football Manager 26", "Football Manager 2026" };
        string[] sub = { "faces", null! };
        var list = new System.Collections.Generic.List<string>(6);
        foreach (string s in sub)
        {
            foreach (string g in names)
            {
                string baseDir = Path.Combine(documents, "Sports Interactive", g, "graphics");
                string candidate = s == null ? baseDir : Path.Combine(baseDir, s);
                if (!list.Contains(candidate))
                {
                    list.Add(candidate);
                }
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Falls back to the fixed name when productName is blank or cannot be read.
    /// </summary>
    private static string RunningGameName()
    {
        try
        {
            string name = UnityEngine.Application.productName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }
        catch
        {
            // No Unity application object yet; fall through to the default.
        }
        return "Football Manager 26";
    }

    /// <summary>
    /// MinValue for a missing file matches the starting value of _lastWriteUtc, so a file that has
    /// never existed reads as unchanged.
    /// </summary>
    private static DateTime ReadWriteTime(string path)
    {
        return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
    }
}
