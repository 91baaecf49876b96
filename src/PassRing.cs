/*
 * Draws the pass ring that stands between distance and pass % on each label: a ring whose colour
 * shows the band of the pass percentage (80 and up green, 65 to 79 amber, under 65 red) and whose
 * filled arc, from 12 o'clock clockwise, shows the value; the rest of the ring is the same colour,
 * faint. Labels ask for a ring on every full pass, so each percent and thickness is drawn once and
 * kept until Clear destroys them all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PitchHUD;

public static class PassRing
{
    /// <summary>Side of the square texture, in pixels.</summary>
    private const int Size = 64;
    private const float FaintAlpha = 0.25f;
    private static readonly Color Green = new Color(0.30f, 0.85f, 0.40f, 1f);
    private static readonly Color Amber = new Color(1f, 0.72f, 0.20f, 1f);
    private static readonly Color Red = new Color(0.95f, 0.30f, 0.30f, 1f);
    private static readonly Dictionary<(int, float), Texture2D> _rings = new Dictionary<(int, float), Texture2D>();

    /// <summary>
    /// The ring for a percent (clamped to 0–100) whose width is thickness times its radius.
    /// </summary>
    public static Texture2D Get(int percent, float thickness)
    {
        percent = Mathf.Clamp(percent, 0, 100);
        if (_rings.TryGetValue((percent, thickness), out var ring))
        {
            return ring;
        }

        Color band = percent >= 80 ? Green : percent >= 65 ? Amber : Red;
        Color faint = new Color(band.r, band.g, band.b, FaintAlpha);
        float outer = Size / 2f;
        float inner = outer * (1f - thickness);
        double filled = percent / 100.0 * 2.0 * Math.PI;
        var pixels = new Color[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Texture rows run bottom up, so dy grows towards 12 o'clock.
                float dx = x + 0.5f - outer;
                float dy = y + 0.5f - outer;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance > outer || distance < inner)
                {
                    pixels[y * Size + x] = Color.clear;
                    continue;
                }
                // Zero at 12 o'clock, growing clockwise.
                double angle = Math.Atan2(dx, dy);
                if (angle < 0)
                {
                    angle += 2.0 * Math.PI;
                }
                pixels[y * Size + x] = angle < filled ? band : faint;
            }
        }

        ring = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        ring.SetPixels(pixels);
        ring.Apply();
        _rings[(percent, thickness)] = ring;
        return ring;
    }

    public static void Clear()
    {
        foreach (var ring in _rings.Values)
        {
            UnityEngine.Object.Destroy(ring);
        }
        _rings.Clear();
    }
}
