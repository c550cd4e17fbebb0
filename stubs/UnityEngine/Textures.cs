// Stand-in for the Unity engine: Texture, Texture2D, RenderTexture, Graphics.Blit,
// ImageConversion (PNG and JPEG through StbImageSharp) and Sprite. Pixels are kept as Color[],
// bottom row first as in Unity.
using System;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat
{
    Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14,
}

public enum TextureWrapMode
{
    Repeat,
    Clamp,
}

public enum FilterMode
{
    Point,
    Bilinear,
    Trilinear,
}

public enum RenderTextureFormat
{
    ARGB32 = 0,
    Default = 7,
}

public class Texture : Object
{
    // The pixels; Blit reads them whether or not the texture is readable from scripts.
    internal Color[] data = new Color[0];

    public int width { get; private set; }
    public int height { get; private set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;

    internal void Resize(int newWidth, int newHeight)
    {
        width = newWidth;
        height = newHeight;
        data = new Color[newWidth * newHeight];
    }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
    {
        Resize(width, height);
        format = textureFormat;
    }

    public TextureFormat format { get; internal set; }
    public bool isReadable { get; internal set; } = true;

    private Color[] Readable() => isReadable ? data
        : throw new UnityException("Texture '" + name + "' is not readable, the memory for it can not be accessed from scripts.");

    public Color[] GetPixels() => (Color[])Readable().Clone();

    public void SetPixels(Color[] colors)
    {
        if (colors.Length < Readable().Length) throw new ArgumentException("Array size must be at least width*height");
        Array.Copy(colors, data, data.Length);
    }

    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < width && y < height) Readable()[y * width + x] = color;
    }

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        Readable();
        isReadable = !makeNoLongerReadable;
    }

    // Without an alpha channel the texture becomes DXT1, otherwise DXT5.
    public void Compress(bool highQuality)
    {
        Readable();
        format = format == TextureFormat.RGB24 || format == TextureFormat.RGB565 || format == TextureFormat.DXT1 ? TextureFormat.DXT1 : TextureFormat.DXT5;
    }

    // Copies a rectangle of RenderTexture.active (measured from its lower left) to destX, destY.
    public void ReadPixels(Rect source, int destX, int destY)
    {
        Readable();
        RenderTexture from = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active RenderTexture in this stand-in.");
        for (int y = 0; y < (int)source.height; y++)
        {
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                if (sx >= 0 && sy >= 0 && sx < from.width && sy < from.height && dx >= 0 && dy >= 0 && dx < width && dy < height)
                {
                    data[dy * width + dx] = from.data[sy * from.width + sx];
                }
            }
        }
    }
}

public sealed class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) => Resize(width, height);

    public static RenderTexture active { get; set; }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };

    public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
}

public static class Graphics
{
    // Copies the source's pixels into dest, taking the nearest pixel when the sizes differ.
    public static void Blit(Texture source, RenderTexture dest)
    {
        for (int y = 0; y < dest.height; y++)
        {
            for (int x = 0; x < dest.width; x++)
            {
                dest.data[y * dest.width + x] = source.data[y * source.height / dest.height * source.width + x * source.width / dest.width];
            }
        }
    }
}

public static class ImageConversion
{
    // Decodes PNG or JPEG data into the texture, which takes the image's size; false for data
    // that can't be decoded.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        if (image?.Data == null) return false;
        tex.Resize(image.Width, image.Height);
        tex.format = image.SourceComp == ColorComponents.RedGreenBlueAlpha || image.SourceComp == ColorComponents.GreyAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
        for (int i = 0; i < tex.data.Length; i++)
        {
            // Stb gives the top row first; Unity keeps the bottom row first.
            int at = ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width) * 4;
            tex.data[i] = new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f);
        }
        tex.isReadable = !markNonReadable;
        return true;
    }
}

public sealed class Sprite : Object
{
    private Sprite()
    {
    }

    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }

    // The pivot is given from 0 to 1 across the rectangle; Sprite.pivot reads it in pixels.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
    {
        if (rect.x < 0f || rect.y < 0f || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
        {
            Debug.LogError("Could not create a sprite: the rectangle lies outside the texture.");
            return null;
        }
        return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }
}
