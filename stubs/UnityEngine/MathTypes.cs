// Stand-in for the Unity engine: Mathf, Color, Rect, Bounds and LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;

    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Abs(float f) => Math.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    /// <summary>
    /// A NaN current or target throws here, since Math.Sign rejects NaN, unlike Unity, whose
    /// Mathf.Sign reads NaN as negative and returns current minus maxDelta.
    /// </summary>
    public static float MoveTowards(float current, float target, float maxDelta)
        => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f);
    public static Color grey => new Color(0.5f, 0.5f, 0.5f);
    public static Color red => new Color(1f, 0f, 0f);
    public static Color blue => new Color(0f, 0f, 1f);
    public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);

    public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    public static Color operator *(float d, Color c) => c * d;
    public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
    // Approximate, as Unity compares colours like four-component vectors.
    public static bool operator ==(Color x, Color y)
    {
        Color d = x - y;
        return d.r * d.r + d.g * d.g + d.b * d.b + d.a * d.a < 1e-10f;
    }

    public static bool operator !=(Color x, Color y) => !(x == y);
    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

    // Hue, saturation and value, each 0..1.
    public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
    {
        float max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b));
        float delta = max - Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
        V = max;
        S = max > 0f ? delta / max : 0f;
        float h = delta <= 0f ? 0f
            : max == rgb.r ? (rgb.g - rgb.b) / delta : max == rgb.g ? 2f + (rgb.b - rgb.r) / delta : 4f + (rgb.r - rgb.g) / delta;
        H = h < 0f ? h / 6f + 1f : h / 6f;
    }

    public static Color HSVToRGB(float H, float S, float V)
    {
        float h = (H - (float)Math.Floor(H)) * 6f;
        float Channel(float n) => V - V * S * Math.Max(0f, Math.Min(1f, Math.Min((n + h) % 6f, 4f - (n + h) % 6f)));
        return new Color(Channel(5f), Channel(3f), Channel(1f));
    }

    public override bool Equals(object other) => other is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
    public override int GetHashCode() => (r, g, b, a).GetHashCode();
    public override string ToString() => "RGBA" + Vector3.Format("F3", r, g, b, a);
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public struct Bounds
{
    public Vector3 center, extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }

    public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public void Encapsulate(Vector3 point)
    {
        Vector3 low = Vector3.Min(min, point), high = Vector3.Max(max, point);
        center = (low + high) * 0.5f;
        extents = (high - low) * 0.5f;
    }
}

public struct LayerMask
{
    // Unity's built-in layers and the game's own.
    private static readonly Dictionary<string, int> layers = new()
    {
        ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5, ["character"] = 9, ["piece"] = 10,
    };

    /// <summary>
    /// Only the seven names in the table are known, so any other layer name the game defines gives
    /// -1 in this stub, unlike Unity, which gives that layer's index.
    /// </summary>
    public static int NameToLayer(string layerName) => layerName != null && layers.TryGetValue(layerName, out int layer) ? layer : -1;
}
