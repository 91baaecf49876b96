/*
 * Stand-in for BepInEx.Configuration: an INI-style settings file ([Section], "## description",
 * "Key = Value", invariant culture). Bind reads the stored value or takes the default and writes
 * the file; keys the file holds but nobody bound are kept and written back. Setting a Value raises
 * SettingChanged; a range clamps values both when set and when read from the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();
    /// <summary>Every value the file held at the last read, bound or not.</summary>
    private readonly Dictionary<(string Section, string Key), string> _fileValues = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath))
        {
            Read();
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    public event EventHandler<SettingChangedEventArgs>? SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        // Binding a section and key that is already bound adds a second entry in this stub,
        // whereas BepInEx returns the existing entry when the type matches and throws when it does
        // not.
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
        if (_fileValues.TryGetValue((section, key), out string? stored))
        {
            entry.SetSerializedValue(stored);
        }
        _entries.Add(entry);
        Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        var sections = _entries.Select(e => e.Section).Concat(_fileValues.Keys.Select(k => k.Section))
            .Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.Append('[').Append(section).AppendLine("]");
            foreach (var entry in _entries.Where(e => e.Section == section))
            {
                text.AppendLine().Append("## ").AppendLine(entry.Description.Description);
                text.Append("# Default value: ").AppendLine(ToText(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null)
                {
                    text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                }
                text.Append(entry.Key).Append(" = ").AppendLine(ToText(entry.BoxedValue));
            }
            foreach (var orphan in _fileValues.Where(v => v.Key.Section == section
                && !_entries.Any(e => e.Section == section && e.Key == v.Key.Key)))
            {
                text.AppendLine().Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value);
            }
            text.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    /// <summary>Reads the file again and gives every bound entry the value it now holds.</summary>
    public void Reload()
    {
        // No ConfigReloaded event is raised after a reload here, unlike BepInEx.
        Read();
        foreach (var entry in _entries)
        {
            if (_fileValues.TryGetValue((entry.Section, entry.Key), out string? stored))
            {
                entry.SetSerializedValue(stored);
            }
        }
    }

    internal void OnSettingChanged(ConfigEntryBase entry) =>
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

    internal static string ToText(object? value) => value switch
    {
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? string.Empty,
    };

    private void Read()
    {
        _fileValues.Clear();
        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
            }
            else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
            {
                int equals = line.IndexOf('=');
                _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public ConfigDescription Description { get; }
    public abstract object? BoxedValue { get; }
    public abstract object? DefaultValue { get; }

    /// <summary>Takes a value as the file writes it; text that does not parse keeps the current value.</summary>
    public abstract void SetSerializedValue(string value);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly T _defaultValue;
    private T _value;

    internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        : base(configFile, section, key, description)
    {
        _defaultValue = defaultValue;
        _value = Clamp(defaultValue);
    }

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }
            _value = value;
            // Setting a value here only raises SettingChanged and never writes the file, whereas
            // BepInEx also saves it when SaveOnConfigSet is on, as it is by default.
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object? BoxedValue => _value;
    public override object? DefaultValue => _defaultValue;

    public override void SetSerializedValue(string value)
    {
        try
        {
            // Text that does not convert is dropped silently here, and an InvalidCastException is
            // not caught, whereas BepInEx catches any parse failure and logs a warning.
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException || ex is OverflowException)
        {
        }
    }

    private T Clamp(T value) =>
        Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value!);
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }
        return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting)
    {
        ChangedSetting = changedSetting;
    }

    public ConfigEntryBase ChangedSetting { get; }
}
