/*
 * Stand-in for BepInEx's plug-in attribute and its folder paths. Whoever hosts the plug-in (the
 * stand-in chainloader) sets BepInExRootPath; plugins and config sit below it as in BepInEx.
 */
using System;
using System.IO;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public static class Paths
{
    public static string BepInExRootPath { get; set; } = "BepInEx";
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
}
