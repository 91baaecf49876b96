/*
 * The settings panel, drawn with IMGUI and opened and closed by PanelHotkey. It shows whether the
 * faces folder is indexed and the stats reader hooked, and has one control for each PluginConfig
 * setter: every change goes through that setter and is saved at once, so the next config poll
 * does not take it for an outside edit. Its text is English or Portuguese, as Language says.
 */
using System;
using System.Globalization;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace PitchHUD;

public sealed class SettingsPanel : MonoBehaviour
{
    private bool _open;
    /// <summary>The offset field's text while the user edits it; null shows the stored offset.</summary>
    private string _offsetText;
    /// <summary>The answer to the last Apply, shown under the offset field.</summary>
    private string _message;

    public SettingsPanel(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        // A name that is no key falls back to the default hotkey.
        if (!Enum.TryParse(PluginConfig.PanelHotkey, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
        {
            key = KeyCode.F11;
        }
        if (Input.GetKeyDown(key))
        {
            _open = !_open;
        }
    }

    private void OnGUI()
    {
        if (!_open)
        {
            return;
        }
        var area = new Rect(20f, 20f, 380f, 900f);
        GUI.Box(area, string.Empty);
        GUILayout.BeginArea(area);
        GUILayout.Label($"{Plugin.PluginName} v{Plugin.PluginVersion}");
        GUILayout.Label(PortraitLabelController.IsIndexReady
            ? T($"Faces folder indexed: {PortraitLabelController.SearchDirectoryCount} folders, {PortraitLabelController.LoadedFaceCount} faces loaded",
                $"Pasta de fotos indexada: {PortraitLabelController.SearchDirectoryCount} pastas, {PortraitLabelController.LoadedFaceCount} fotos carregadas")
            : T("Faces folder not indexed", "Pasta de fotos nao indexada"));
        GUILayout.Label(MatchStatsReader.IsHooked
            ? T($"Match stats hooked: {MatchStatsReader.TrackedPlayerCount} players tracked",
                $"Estatisticas ligadas: {MatchStatsReader.TrackedPlayerCount} jogadores acompanhados")
            : T("Match stats not hooked", "Estatisticas desligadas"));

        Toggle(PluginConfig.Enabled, "Enabled", "Ligado", PluginConfig.SetEnabled);
        Toggle(PluginConfig.ShowPortrait, "Show portrait", "Mostrar foto", PluginConfig.SetShowPortrait);
        Toggle(PluginConfig.CircularCrop, "Round portrait", "Foto redonda", PluginConfig.SetCircularCrop);
        Toggle(PluginConfig.ShowShirtNumber, "Shirt number", "Numero da camisa", PluginConfig.SetShowShirtNumber);
        Toggle(PluginConfig.TeamColouredNumber, "Number in team colour", "Numero na cor do time", PluginConfig.SetTeamColouredNumber);
        Toggle(PluginConfig.AccentBar, "Accent bar", "Barra na cor do time", PluginConfig.SetAccentBar);
        Toggle(PluginConfig.LabelBackground, "Label background", "Fundo do rotulo", PluginConfig.SetLabelBackground);
        Toggle(PluginConfig.ShowDistance, "Distance", "Distancia", PluginConfig.SetShowDistance);
        Toggle(PluginConfig.ShowPassAccuracy, "Pass accuracy", "Acerto de passes", PluginConfig.SetShowPassAccuracy);

        Slider(PluginConfig.LabelScale, 0.5f, 2f, "Label scale", "Tamanho do rotulo", PluginConfig.SetLabelScale);
        Slider(PluginConfig.PortraitSize, 16f, 96f, "Portrait size", "Tamanho da foto", PluginConfig.SetPortraitSize);
        Slider(PluginConfig.NameFontSize, 10f, 40f, "Name font size", "Fonte do nome", PluginConfig.SetNameFontSize);
        Slider(PluginConfig.StatsFontSize, 8f, 28f, "Stats font size", "Fonte das estatisticas", PluginConfig.SetStatsFontSize);
        Slider(PluginConfig.LabelRotation, -15f, 15f, "Rotation", "Rotacao", PluginConfig.SetLabelRotation);
        Slider(PluginConfig.OffsetX, -150f, 150f, "Horizontal offset", "Deslocamento horizontal", PluginConfig.SetOffsetX);

        GUILayout.Label(T("Match tick hook offset", "Offset do tick da partida"));
        string shown = _offsetText ?? PluginConfig.MatchTickHookOffset.ToString(CultureInfo.InvariantCulture);
        string typed = GUILayout.TextField(shown);
        if (typed != shown)
        {
            _offsetText = typed;
        }
        if (GUILayout.Button(T("Apply offset", "Aplicar offset")))
        {
            ApplyOffset(typed);
        }
        if (_message != null)
        {
            GUILayout.Label(_message);
        }

        if (GUILayout.Button(T("Portugues", "English")))
        {
            PluginConfig.SetLanguage(IsPortuguese ? "EN" : "PT");
            PluginConfig.Save();
        }
        if (GUILayout.Button(T("Reindex faces folder", "Indexar de novo a pasta de fotos")))
        {
            PortraitLabelController.Instance?.RequestReindex();
        }
        if (GUILayout.Button(T("Close", "Fechar")))
        {
            _open = false;
        }
        GUILayout.EndArea();
    }

    /// <summary>
    /// Refuses text that is no whole number. A new offset is hooked at once by stopping and
    /// starting the reader.
    /// </summary>
    [HideFromIl2Cpp]
    private void ApplyOffset(string text)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int offset))
        {
            _message = T("Not a whole number: ", "Nao e um numero inteiro: ") + text;
            return;
        }
        PluginConfig.SetMatchTickHookOffset(offset);
        PluginConfig.Save();
        MatchStatsReader.Stop();
        MatchStatsReader.Start();
        _offsetText = null;
        _message = T("Offset applied.", "Offset aplicado.");
    }

    private static bool IsPortuguese => string.Equals(PluginConfig.Language, "PT", StringComparison.OrdinalIgnoreCase);

    [HideFromIl2Cpp]
    private static string T(string english, string portuguese) => IsPortuguese ? portuguese : english;

    [HideFromIl2Cpp]
    private static void Toggle(bool value, string english, string portuguese, Action<bool> set)
    {
        bool chosen = GUILayout.Toggle(value, T(english, portuguese));
        if (chosen != value)
        {
            set(chosen);
            PluginConfig.Save();
        }
    }

    [HideFromIl2Cpp]
    private static void Slider(float value, float min, float max, string english, string portuguese, Action<float> set)
    {
        GUILayout.Label($"{T(english, portuguese)}: {value.ToString("0.##", CultureInfo.InvariantCulture)}");
        float chosen = GUILayout.HorizontalSlider(value, min, max);
        if (chosen != value)
        {
            set(chosen);
            PluginConfig.Save();
        }
    }
}
