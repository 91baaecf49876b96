/*
 * Stand-in for BepInEx.Unity.IL2CPP: the plug-in base class and the chainloader. LoadPlugins
 * loads every DLL under <root>/plugins into a new load context, as a fresh game start would, and
 * creates and loads each BasePlugin that carries [BepInPlugin]; a DLL that can't be loaded is
 * logged and skipped. AddComponent creates the component through its IntPtr constructor, as
 * Il2CppInterop does for injected classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>()!;
        Log = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    public abstract void Load();

    public virtual bool Unload() => false;

    public T AddComponent<T>() where T : Il2CppObjectBase =>
        (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewPointer())!;
}

public static class IL2CPPChainloader
{
    public static List<BasePlugin> LoadPlugins(string bepInExRoot)
    {
        Paths.BepInExRootPath = bepInExRoot;
        var log = new ManualLogSource("Chainloader");
        var plugins = new List<BasePlugin>();
        if (!Directory.Exists(Paths.PluginPath))
        {
            return plugins;
        }
        var context = new AssemblyLoadContext("plugins " + DateTime.Now.Ticks);
        foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
        {
            try
            {
                var assembly = context.LoadFromAssemblyPath(Path.GetFullPath(dll));
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BasePlugin)) && !t.IsAbstract))
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null)
                    {
                        continue;
                    }
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                    plugin.Load();
                    plugins.Add(plugin);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Could not load {dll}: {ex.Message}");
            }
        }
        return plugins;
    }
}
