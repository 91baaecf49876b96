/*
 * Starts the plugin under the BepInEx IL2CPP host, but only when no premium build DLL sits in the
 * plugins folder. Once past that check it binds settings, attaches the label controller and
 * settings panel as components, starts the stats reader and the updater, and invalidates the
 * controller whenever a scene loads or unloads. Unload reverses this: it unsubscribes the scene
 * handlers, stops the reader, shuts down the controller and config, clears the pass ring, and then
 * destroys both components.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PitchHUD;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BasePlugin
{
    public const string PluginGuid = "com.torverel.fm26.pitchhud";
    public const string PluginName = "PitchHUD Legacy";
    public const string PluginVersion = "1.2.6";

    /// <summary>
    /// Assigned first in Load because binding the config logs through it while it probes for a
    /// faces folder.
    /// </summary>
    internal static ManualLogSource Log = null!;
    private PortraitLabelController? _controller;
    private SettingsPanel? _settingsPanel;
    /// <summary>
    /// The delegates are kept so Unload removes the same instances it added.
    /// </summary>
    private Action<Scene, LoadSceneMode>? _sceneLoaded;
    private Action<Scene>? _sceneUnloaded;

    public override void Load()
    {
        Log = base.Log;

        // Legacy does not start while Pro is installed. Remove the Pro folder to get Legacy back.
        string probe = Path.Combine(Paths.PluginPath, "PitchHUDPro", "PitchHUDPro.dll");
        if (File.Exists(probe))
        {
            Log.LogWarning("PitchHUD Pro instalado: a Legacy nao inicia. " +
                           "Para voltar a ela, apague a pasta BepInEx\\plugins\\PitchHUDPro.");
            // Leaving here keeps the controller, panel and scene delegates null, so Unload's null
            // checks skip them.
            return;
        }

        PluginConfig.Initialize(Config);

        _controller = AddComponent<PortraitLabelController>();
        _settingsPanel = AddComponent<SettingsPanel>();

        MatchStatsReader.Start();

        FMActionLink.Updater.PluginAutoUpdater.Start("PitchHUD.FM27", PluginVersion, Log);

        _sceneLoaded = OnSceneLoaded;
        _sceneUnloaded = OnSceneUnloaded;
        SceneManager.sceneLoaded += _sceneLoaded;
        SceneManager.sceneUnloaded += _sceneUnloaded;

        Log.LogInfo($"{PluginName} v{PluginVersion} carregado. " +
                    $"Pressione {PluginConfig.PanelHotkey} para abrir o painel de ajustes.");
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        _controller?.Invalidate();
    }

    private void OnSceneUnloaded(Scene scene)
    {
        _controller?.Invalidate();
    }

    public override bool Unload()
    {
        if (_sceneLoaded != null)
        {
            SceneManager.sceneLoaded -= _sceneLoaded;
        }
        if (_sceneUnloaded != null)
        {
            SceneManager.sceneUnloaded -= _sceneUnloaded;
        }
        MatchStatsReader.Stop();
        _controller?.Shutdown();
        PluginConfig.Shutdown();
        PassRing.Clear();
        if (_controller != null)
        {
            UnityEngine.Object.Destroy(_controller);
        }
        if (_settingsPanel != null)
        {
            UnityEngine.Object.Destroy(_settingsPanel);
        }
        return true;
    }
}
