/*
 * Stand-in for UnityEngine's core module: objects that can be destroyed and found, components,
 * the clock, maths, colours, textures (decoded with StbImageSharp), fonts and the application
 * name. Frames stands in for Unity's player loop: each live MonoBehaviour gets Start once and then
 * Update and OnGUI every frame, at about 60 frames a second of real time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    private static readonly List<Object> _live = new();
    private bool _destroyed;

    public Object()
    {
        lock (_live)
        {
            _live.Add(this);
        }
    }

    public Object(IntPtr pointer)
        : base(pointer)
    {
        lock (_live)
        {
            _live.Add(this);
        }
    }

    public string name { get; set; } = string.Empty;
    public HideFlags hideFlags { get; set; }

    /// <summary>
    /// Unity delays the actual destruction until after the current Update loop, so the object still
    /// tests true until then; this stub turns it false and drops it from the live list at once.
    /// </summary>
    public static void Destroy(Object obj)
    {
        obj._destroyed = true;
        lock (_live)
        {
            _live.Remove(obj);
        }
    }

    public static T? FindAnyObjectByType<T>() where T : Object
    {
        lock (_live)
        {
            return _live.OfType<T>().FirstOrDefault();
        }
    }

    internal static List<Object> Live()
    {
        lock (_live)
        {
            return _live.ToList();
        }
    }

    /// <summary>As in Unity, a destroyed object is false and equals null.</summary>
    public static implicit operator bool(Object? obj) => obj is not null && !obj._destroyed;
    public static bool operator ==(Object? a, Object? b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => Pointer.GetHashCode();
}

public class Component : Object
{
    public Component(IntPtr pointer)
        : base(pointer)
    {
    }
}

public class MonoBehaviour : Component
{
    internal bool Started;

    public MonoBehaviour(IntPtr pointer)
        : base(pointer)
    {
    }
}

/// <summary>Stand-in only: Unity's player loop.</summary>
public static class Frames
{
    private static readonly Dictionary<(Type, string), MethodInfo?> _messages = new();
    private static readonly Stopwatch _pace = Stopwatch.StartNew();

    public static void Run(int count)
    {
        for (int frame = 0; frame < count; frame++)
        {
            int wait = (int)(1000 / 60 - _pace.ElapsedMilliseconds);
            if (wait > 0)
            {
                Thread.Sleep(wait);
            }
            _pace.Restart();
            Input.BeginFrame();
            var behaviours = Object.Live().OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => b && !b.Started))
            {
                behaviour.Started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours.Where(b => b))
            {
                Send(behaviour, "Update");
            }
            GUILayout.BeginFrame();
            foreach (var behaviour in behaviours.Where(b => b))
            {
                Send(behaviour, "OnGUI");
            }
            GUILayout.EndFrame();
        }
    }

    private static void Send(MonoBehaviour behaviour, string message)
    {
        var key = (behaviour.GetType(), message);
        if (!_messages.TryGetValue(key, out MethodInfo? method))
        {
            method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            _messages[key] = method;
        }
        try
        {
            method?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException ex)
        {
            Console.WriteLine($"[Error  :  Unity] {key.Item1.Name}.{message}: {ex.InnerException}");
        }
    }
}

public static class Time
{
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Unity's unscaledTime stays fixed through a frame, taken when the frame begins; this stub
    /// reads the stopwatch on every call, so two reads in one frame can differ.
    /// </summary>
    public static float unscaledTime => (float)_clock.Elapsed.TotalSeconds;
}

public static class Mathf
{
    public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    public static float Clamp01(float value) => Math.Min(Math.Max(value, 0f), 1f);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int RoundToInt(float f) => (int)Math.Round(f);
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color clear => new(0f, 0f, 0f, 0f);

    public override string ToString() => FormattableString.Invariant($"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})");
}

[Flags]
public enum HideFlags
{
    None = 0,
    DontUnloadUnusedAsset = 32,
}

public enum FilterMode
{
    Point,
    Bilinear,
    Trilinear,
}

public enum TextureFormat
{
    RGBA32 = 4,
}

public enum FontStyle
{
    Normal,
    Bold,
    Italic,
    BoldAndItalic,
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
}

public class Texture2D : Texture
{
    private Color[] _pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    /// <summary>Rows run from the bottom of the image up, as in Unity.</summary>
    public Color[] GetPixels() => (Color[])_pixels.Clone();

    public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

    /// <summary>Uploads to the GPU in Unity; the stand-in has none.</summary>
    public void Apply()
    {
    }

    internal void Reinitialize(int newWidth, int newHeight, Color[] pixels)
    {
        width = newWidth;
        height = newHeight;
        _pixels = pixels;
    }
}

public static class ImageConversion
{
    /// <summary>Decodes a PNG or JPEG into the texture and sizes it; false when the data is no image.</summary>
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
    {
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data.Items, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        var pixels = new Color[image.Width * image.Height];
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                pixels[y * image.Width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f,
                    image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
            }
        }
        tex.Reinitialize(image.Width, image.Height, pixels);
        return true;
    }
}

public class Font : Object
{
    /// <summary>Like Unity, always gives a font; without that OS font, text falls back to a default.</summary>
    public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
}

public static class Application
{
    /// <summary>
    /// A fixed name in this stub; Unity returns the product name from the player settings.
    /// </summary>
    public static string productName => "Football Manager 26";
}
