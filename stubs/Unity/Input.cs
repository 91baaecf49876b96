/*
 * Stand-in for Unity's keyboard input and immediate-mode GUI (GUI, GUILayout). Nothing is drawn:
 * the controls called in a frame are recorded, so the host can list them, and a click or a value
 * set by the host is given to the matching control in the next frame. Controls are numbered from
 * 1 in the order they are drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public enum KeyCode
{
    None,
    Backspace,
    Tab,
    Return,
    Escape,
    Space,
    Insert,
    Delete,
    Home,
    End,
    PageUp,
    PageDown,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
}

public static class Input
{
    private static HashSet<KeyCode> _down = new();
    private static HashSet<KeyCode> _next = new();

    public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

    /// <summary>Stand-in only: holds the key down during the next frame.</summary>
    public static void PressInNextFrame(KeyCode key) => _next.Add(key);

    internal static void BeginFrame()
    {
        _down = _next;
        _next = new HashSet<KeyCode>();
    }
}

/// <summary>Nothing is drawn, so nothing reads a position.</summary>
public struct Rect
{
    public Rect(float x, float y, float width, float height)
    {
    }
}

public static class GUI
{
    public static void Box(Rect position, string text)
    {
    }
}

public static class GUILayout
{
    private static List<Control> _drawing = new();
    private static int _target;
    private static string? _value;

    /// <summary>Stand-in only: the controls drawn in the last frame.</summary>
    public static IReadOnlyList<Control> Drawn { get; private set; } = new List<Control>();

    /// <summary>Stand-in only: clicks control number (toggle or button) in the next frame.</summary>
    public static void Click(int number) => (_target, _value) = (number, null);

    /// <summary>Stand-in only: gives a slider or text field a new value in the next frame.</summary>
    public static void Set(int number, string value) => (_target, _value) = (number, value);

    public static void BeginArea(Rect screenRect)
    {
    }

    public static void EndArea()
    {
    }

    public static void Label(string text) => Draw("Label", text, string.Empty);

    public static bool Button(string text) => Draw("Button", text, string.Empty) && _value == null;

    public static bool Toggle(bool value, string text) =>
        Draw("Toggle", text, value ? "on" : "off") && _value == null ? !value : value;

    public static float HorizontalSlider(float value, float leftValue, float rightValue)
    {
        string shown = value.ToString("0.##", CultureInfo.InvariantCulture) +
            FormattableString.Invariant($" ({leftValue} to {rightValue})");
        if (Draw("Slider", string.Empty, shown) && float.TryParse(_value, NumberStyles.Float, CultureInfo.InvariantCulture, out float chosen))
        {
            return Math.Min(Math.Max(chosen, leftValue), rightValue);
        }
        return value;
    }

    public static string TextField(string text) => Draw("TextField", string.Empty, text) && _value != null ? _value : text;

    internal static void BeginFrame() => _drawing = new List<Control>();

    internal static void EndFrame()
    {
        Drawn = _drawing;
        if (_drawing.Count > 0)
        {
            _target = 0;
        }
    }

    /// <summary>Records the control and tells whether the host acts on it in this frame.</summary>
    private static bool Draw(string kind, string text, string value)
    {
        _drawing.Add(new Control(kind, text, value));
        return _drawing.Count == _target;
    }

    public sealed record Control(string Kind, string Text, string Value);
}
