/*
 * Stand-in for UnityEngine.UIElements: a tree of visual elements with names, text and images, and
 * an inline style that remembers which properties were set, so the host can print what the
 * plug-in wrote. Nothing is laid out or drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements;

public class VisualElement : Il2CppObjectBase
{
    private readonly List<VisualElement> _children = new();
    private VisualElement? _parent;

    public string name { get; set; } = string.Empty;
    public int childCount => _children.Count;
    public Hierarchy hierarchy => new(this);
    public InlineStyle style { get; } = new();

    public void Add(VisualElement child) => Insert(_children.Count, child);

    public void Insert(int index, VisualElement child)
    {
        child.RemoveFromHierarchy();
        _children.Insert(index, child);
        child._parent = this;
    }

    public void RemoveFromHierarchy()
    {
        _parent?._children.Remove(this);
        _parent = null;
    }

    public readonly struct Hierarchy
    {
        private readonly VisualElement _owner;

        public Hierarchy(VisualElement owner)
        {
            _owner = owner;
        }

        public VisualElement ElementAt(int index) => _owner._children[index];
    }
}

public class TextElement : VisualElement
{
    public string text { get; set; } = string.Empty;
}

public class Label : TextElement
{
}

public class Image : VisualElement
{
    public Texture? image { get; set; }
}

/// <summary>Unity's IStyle: the inline style of one element.</summary>
public sealed class InlineStyle
{
    private readonly Dictionary<string, object> _set = new();

    /// <summary>Stand-in only: the properties set so far, in the order first set.</summary>
    public IReadOnlyDictionary<string, object> SetProperties => _set;

    public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Put(value); }
    public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Put(value); }
    public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Put(value); }
    public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Put(value); }
    public StyleLength width { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength height { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength marginLeft { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength marginRight { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength marginTop { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Put(value); }
    public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Put(value); }
    public StyleLength fontSize { get => Get<StyleLength>(); set => Put(value); }
    public StyleColor color { get => Get<StyleColor>(); set => Put(value); }
    public StyleColor backgroundColor { get => Get<StyleColor>(); set => Put(value); }
    public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Put(value); }
    public StyleRotate rotate { get => Get<StyleRotate>(); set => Put(value); }
    public StyleFont unityFont { get => Get<StyleFont>(); set => Put(value); }
    public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Put(value); }
    public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Put(value); }
    public StyleFloat unityTextOutlineWidth { get => Get<StyleFloat>(); set => Put(value); }

    private T Get<T>([CallerMemberName] string property = "") where T : struct =>
        _set.TryGetValue(property, out object? value) ? (T)value : default;

    /// <summary>
    /// Every value set is stored, keyword values included; in Unity, setting a property to
    /// StyleKeyword.Null removes it from the inline style, but here it stays listed in
    /// SetProperties.
    /// </summary>
    private void Put(object value, [CallerMemberName] string property = "") => _set[property] = value;
}

public enum StyleKeyword
{
    Undefined,
    Null,
    Auto,
    None,
    Initial,
}

public enum DisplayStyle
{
    Flex,
    None,
}

public enum FlexDirection
{
    Column,
    ColumnReverse,
    Row,
    RowReverse,
}

public enum Align
{
    Auto,
    FlexStart,
    Center,
    FlexEnd,
    Stretch,
}

public enum Overflow
{
    Visible,
    Hidden,
}

public enum AngleUnit
{
    Degree,
    Gradian,
    Radian,
    Turn,
}

public struct Length
{
    public Length(float value)
    {
        this.value = value;
    }

    public float value { get; }

    /// <summary>
    /// Length keeps no unit here, unlike Unity's, which can be pixels or percent, so the text is
    /// the bare number: 12.5f prints as 12.5.
    /// </summary>
    public override string ToString() => value.ToString("0.##", CultureInfo.InvariantCulture);
}

public struct StyleLength
{
    public StyleLength(float v)
    {
        value = new Length(v);
    }

    public Length value { get; }

    public static implicit operator StyleLength(float v) => new(v);

    public override string ToString() => value.ToString();
}

public struct StyleFloat
{
    public StyleFloat(float v)
    {
        value = v;
    }

    public float value { get; }

    public static implicit operator StyleFloat(float v) => new(v);

    public override string ToString() => value.ToString("0.##", CultureInfo.InvariantCulture);
}

public struct StyleColor
{
    public StyleColor(Color v)
    {
        value = v;
    }

    public Color value { get; }

    public override string ToString() => value.ToString();
}

public struct StyleEnum<T> where T : struct, Enum
{
    public StyleEnum(T v)
    {
        value = v;
    }

    public T value { get; }

    public static implicit operator StyleEnum<T>(T v) => new(v);
    /// <summary>
    /// StyleEnum carries no keyword here, unlike Unity's, so equality compares the enum value
    /// alone.
    /// </summary>
    public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.value.Equals(b.value);
    public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
    public override bool Equals(object? obj) => obj is StyleEnum<T> other && this == other;
    public override int GetHashCode() => value.GetHashCode();
    public override string ToString() => value.ToString();
}

public struct Background
{
    public Texture2D? texture { get; internal set; }
}

public struct StyleBackground
{
    public StyleBackground(Texture2D v)
    {
        value = new Background { texture = v };
    }

    public Background value { get; }

    public override string ToString() => value.texture == null ? "none" : $"Texture2D {value.texture.width}x{value.texture.height}";
}

public struct StyleFont
{
    public StyleFont(Font v)
    {
        value = v;
    }

    public Font? value { get; }

    public override string ToString() => value?.name ?? "none";
}

public struct FontDefinition
{
    public FontAsset? fontAsset { get; private set; }

    public static FontDefinition FromSDFFont(FontAsset f) => new() { fontAsset = f };
}

public struct StyleFontDefinition
{
    public StyleFontDefinition(FontDefinition v)
    {
        value = v;
        keyword = StyleKeyword.Undefined;
    }

    public StyleFontDefinition(StyleKeyword keyword)
    {
        value = default;
        this.keyword = keyword;
    }

    public FontDefinition value { get; }
    public StyleKeyword keyword { get; }

    public override string ToString() => value.fontAsset?.faceInfo.familyName ?? keyword.ToString();
}

public struct Angle
{
    public Angle(float value, AngleUnit unit)
    {
        this.value = value;
        this.unit = unit;
    }

    public float value { get; }
    public AngleUnit unit { get; }
}

public struct Rotate
{
    public Rotate(Angle angle)
    {
        this.angle = angle;
    }

    public Angle angle { get; }
}

public struct StyleRotate
{
    public StyleRotate(Rotate v)
    {
        value = v;
    }

    public Rotate value { get; }

    public override string ToString() =>
        value.angle.value.ToString("0.##", CultureInfo.InvariantCulture) + " " + value.angle.unit.ToString().ToLowerInvariant();
}
