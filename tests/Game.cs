/*
 * Runs the plug-in as the game does, for the tests: a BepInEx folder in a temporary directory
 * holding a copy of the built plug-in in plugins/PitchHUD and a faces folder, loaded through the
 * stand-in chainloader and driven by the stand-in frame loop. The console log is captured. Each
 * start loads the plug-in into a new load context, so its statics are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Unity.IL2CPP;
using FM.Match;
using FM.Match.PlayerBillboard;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PitchHUD.Tests;

public sealed class Game : IDisposable
{
    public const string Silva = "1001;Silva;SILVA;9;C8102E;10480;23;17";
    public const string Costa = "1002;Costa;COSTA;4;FFFFFF;8700;40;36";
    public const string Reis = "1003;Reis;REIS;7;003399;9100;20;10";
    public static readonly string FacePng = Path.Combine(AppContext.BaseDirectory, "data", "face.png");

    private readonly StringWriter _log = new();
    private readonly TextWriter _syncLog;
    private readonly TextWriter _console = Console.Out;
    private List<BasePlugin> _plugins = new();
    private Assembly? _plugin;

    /// <summary>Writes the .cfg with FacesDirectory under [General], then the lines given.</summary>
    public Game(string settings = "")
    {
        Root = Path.Combine(Path.GetTempPath(), "pitchhud-" + Guid.NewGuid().ToString("N"));
        Faces = Path.Combine(Root, "faces");
        Directory.CreateDirectory(Faces);
        Directory.CreateDirectory(Path.GetDirectoryName(PluginCopy)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "plugin", "PitchHUD.dll"), PluginCopy);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, $"[General]\nFacesDirectory = {Faces}\n{settings}\n");
        _syncLog = TextWriter.Synchronized(_log);
        Console.SetOut(_syncLog);
    }

    public string Root { get; }
    public string Faces { get; }
    public string PluginCopy => Path.Combine(Root, "plugins", "PitchHUD", "PitchHUD.dll");
    public string ConfigPath => Path.Combine(Root, "config", "com.torverel.fm26.pitchhud.cfg");
    public string IndexPath => Path.Combine(Root, "config", "PitchHUD.facepack-index.txt");

    public string Log
    {
        get
        {
            lock (_syncLog)
            {
                return _log.ToString();
            }
        }
    }

    public void Start()
    {
        _plugins = IL2CPPChainloader.LoadPlugins(Root);
        _plugin = _plugins.FirstOrDefault()?.GetType().Assembly ?? _plugin;
    }

    public void Stop()
    {
        foreach (var plugin in _plugins)
        {
            plugin.Unload();
        }
        _plugins.Clear();
    }

    public void LoadMatch(params string[] players) => MatchScene.Load(players.Select(MatchPlayer.Parse).ToList());

    /// <summary>Runs frames until the condition holds, failing after the given seconds.</summary>
    public void RunUntil(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out; log:\n" + Log);
            Frames.Run(1);
        }
    }

    /// <summary>Edits the .cfg as a user would, a moment after the plug-in last wrote it.</summary>
    public void EditConfig(string from, string to)
    {
        Thread.Sleep(50);
        string text = File.ReadAllText(ConfigPath);
        Assert.Contains(from, text);
        File.WriteAllText(ConfigPath, text.Replace(from, to));
    }

    public object? Get(string type, string property) =>
        _plugin!.GetType("PitchHUD." + type)!.GetProperty(property, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(null);

    public object? Call(string type, string method, params object[] args) =>
        _plugin!.GetType("PitchHUD." + type)!.GetMethod(method)!.Invoke(null, args);

    /// <summary>The live component of the plug-in's class of that name, or null.</summary>
    public object? Component(string type) =>
        typeof(UnityEngine.Object).GetMethod("FindAnyObjectByType")!
            .MakeGenericMethod(_plugin!.GetType("PitchHUD." + type)!).Invoke(null, null);

    /// <summary>The element of that name in the label of the player with that uid, or null.</summary>
    public T? Find<T>(int uid, string name) where T : VisualElement
    {
        var list = UnityEngine.Object.FindAnyObjectByType<PlayerBillboardsComponent>()?.m_billboardsData.m_billboardsData;
        for (int i = 0; i < (list?.Count ?? 0); i++)
        {
            if (list![i].MatchCharacter!._ID_k__BackingField == uid)
            {
                return Find(list[i].BindingRoot!, name) as T;
            }
        }
        return null;
    }

    public VisualElement? Find(int uid, string name) => Find<VisualElement>(uid, name);

    public string? Text(int uid, string name) => Find<TextElement>(uid, name)?.text;

    public void Press(KeyCode key)
    {
        Input.PressInNextFrame(key);
        Frames.Run(2);
    }

    /// <summary>Clicks the panel control with that text, or sets it, and runs the frame that takes it.</summary>
    public void Act(string kind, string text, string? value = null)
    {
        int number = GUILayout.Drawn.ToList().FindIndex(c => c.Kind == kind && c.Text.StartsWith(text)) + 1;
        Assert.True(number > 0, $"no {kind} {text}");
        if (value == null)
        {
            GUILayout.Click(number);
        }
        else
        {
            GUILayout.Set(number, value);
        }
        Frames.Run(1);
    }

    public void Dispose()
    {
        MatchScene.Leave();
        Stop();
        Console.SetOut(_console);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    private static VisualElement? Find(VisualElement element, string name)
    {
        if (element.name == name)
        {
            return element;
        }
        for (int i = 0; i < element.childCount; i++)
        {
            var found = Find(element.hierarchy.ElementAt(i), name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
