/*
 * Gives colours on a portal effect one hue. Apply walks the particle systems, particle renderer
 * materials and lights under a root. It swaps the hue of each colour value and of small textures
 * through Shift, which keeps alpha. Particle colours can be single values, pairs or gradients, and
 * each form is rebuilt. Shifted textures are cached per source texture. The first four Apply calls
 * log a report of what changed.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace AdvancedPortal;

// Recolours the portal effects: every saturated colour takes one fixed blue hue, keeping its
// saturation, brightness and alpha. Greys and whites stay as they are.
internal static class PortalBlue
{
    /// <summary>
    /// Keyed by the original texture, so each texture is shifted once, however many materials share
    /// it.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> shiftedTextures = new();

    private const float Hue = 0.58f;

    /// <summary>
    /// Counts Apply calls. Reports are only built and logged while it is below 4.
    /// </summary>
    private static int logged;

    /// <summary>
    /// The hue is replaced and saturation and value are kept. For example, red (1, 0, 0) has s = 1
    /// and v = 1, and becomes (0, 0.52, 1) with its alpha unchanged. A colour with s below 0.2
    /// comes back unchanged.
    /// </summary>
    internal static Color Shift(Color c)
    {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        if (s < 0.2f)
        {
            // Greys and whites stay as they are.
            return c;
        }

        Color r = Color.HSVToRGB(Hue, s, v);
        r.a = c.a;
        return r;
    }

    private static Gradient Shift(Gradient g)
    {
        var result = new Gradient();
        // colorKeys returns a copy, so editing it does not touch g. The shifted keys go into a new
        // Gradient, and the alpha keys and blend mode are copied as they are.
        GradientColorKey[] keys = g.colorKeys;
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].color = Shift(keys[i].color);
        }

        result.SetKeys(keys, g.alphaKeys);
        result.mode = g.mode;
        return result;
    }

    private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m)
    {
        switch (m.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Shift(m.color));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Shift(m.colorMin), Shift(m.colorMax));
            case ParticleSystemGradientMode.Gradient:
                return new ParticleSystem.MinMaxGradient(Shift(m.gradient));
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(Shift(m.gradientMin), Shift(m.gradientMax));
            default:
                // The remaining case, random colour, picks from a gradient. A new value built from
                // a gradient would get Gradient mode, so the mode is set back.
                return new ParticleSystem.MinMaxGradient(Shift(m.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
        }
    }

    private static Texture2D ShiftTexture(Texture source)
    {
        // A cached texture that Unity has since destroyed compares equal to null, so it is made
        // again.
        if (shiftedTextures.TryGetValue(source, out Texture2D done) && done != null)
        {
            return done;
        }

        // Small textures only.
        if (source.width > 512 || source.height > 512)
        {
            // Returning null tells the caller to keep the original texture.
            return null;
        }

        // The pixels are copied through a GPU blit into a temporary render target and read back,
        // so the source does not have to be CPU-readable. The active render target is restored and
        // the temporary one released even if the copy throws.
        var tmp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(source, tmp);
            RenderTexture.active = tmp;
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(tmp);
        }

        Color[] pixels = copy.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = Shift(pixels[i]);
        }

        copy.SetPixels(pixels);
        copy.Apply(false);
        copy.wrapMode = source.wrapMode;
        copy.filterMode = source.filterMode;
        copy.name = "AP blue " + source.name;
        // The cache entry is written only after the pixels are shifted and applied.
        shiftedTextures[source] = copy;
        return copy;
    }

    /// <summary>
    /// Changes every colour property of the material in place. Vector properties count as colours
    /// only when their name contains "color", "tint" or "emis", and they are shifted the same way.
    /// Texture properties get a shifted copy when it is small enough. A null report skips all
    /// logging.
    /// </summary>
    private static void ShiftMaterial(Material material, StringBuilder report)
    {
        Shader shader = material.shader;
        if (shader == null)
        {
            return;
        }

        // Every colour the shader exposes.
        for (int p = 0; p < shader.GetPropertyCount(); p++)
        {
            if (shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Color)
            {
                continue;
            }

            string name = shader.GetPropertyName(p);
            Color before = material.GetColor(name);
            Color after = Shift(before);
            // Only changed colours are written back, so greys are left exactly as they were.
            if (after != before)
            {
                material.SetColor(name, after);
            }

            report?.Append(name + " " + before.r.ToString("0.0") + "," + before.g.ToString("0.0") + "," + before.b.ToString("0.0")
                + ">" + after.r.ToString("0.0") + "," + after.g.ToString("0.0") + "," + after.b.ToString("0.0") + " ");
        }

        // Colours kept in vectors, and textures.
        for (int p = 0; p < shader.GetPropertyCount(); p++)
        {
            UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(p);
            string name = shader.GetPropertyName(p);
            if (type == UnityEngine.Rendering.ShaderPropertyType.Vector)
            {
                string lower = name.ToLowerInvariant();
                if (lower.Contains("color") || lower.Contains("tint") || lower.Contains("emis"))
                {
                    Vector4 v = material.GetVector(name);
                    Color c = Shift(new Color(v.x, v.y, v.z, v.w));
                    material.SetVector(name, new Vector4(c.r, c.g, c.b, c.a));
                    report?.Append("vec " + name + " ");
                }
            }
            else if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
            {
                Texture texture = material.GetTexture(name);
                if (texture == null)
                {
                    continue;
                }

                Texture2D shifted = ShiftTexture(texture);
                if (shifted != null)
                {
                    material.SetTexture(name, shifted);
                }

                report?.Append("tex " + name + " " + texture.name + " " + texture.width + "x" + texture.height + (shifted != null ? " (shifted) " : " (kept) "));
            }
        }

        report?.Append("| props: ");
        // Lists at most the first 24 shader properties to keep the log line short.
        if (report != null)
        for (int p = 0; p < shader.GetPropertyCount() && p < 24; p++)
        {
            report.Append(shader.GetPropertyName(p) + ":" + shader.GetPropertyType(p) + " ");
        }
    }

    /// <summary>
    /// Only single and two-colour modes print their values. Gradient modes print only the mode
    /// name.
    /// </summary>
    private static string Show(ParticleSystem.MinMaxGradient m)
    {
        System.Func<Color, string> show = k => k.r.ToString("0.00") + "," + k.g.ToString("0.00") + "," + k.b.ToString("0.00");
        switch (m.mode)
        {
            case ParticleSystemGradientMode.Color:
                return "color " + show(m.color);
            case ParticleSystemGradientMode.TwoColors:
                return "two " + show(m.colorMin) + " / " + show(m.colorMax);
            default:
                return m.mode.ToString();
        }
    }

    internal static void Apply(GameObject root)
    {
        var log = new StringBuilder();
        foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Particle modules are handles onto the system, so assigning through these local
            // copies changes the system itself.
            var main = ps.main;
            string before = Show(main.startColor);
            main.startColor = Shift(main.startColor);
            if (logged < 4)
            {
                log.Append(ps.name + " [" + before + " -> " + Show(ps.main.startColor) + "] ");
            }

            var colorOver = ps.colorOverLifetime;
            if (colorOver.enabled)
            {
                colorOver.color = Shift(colorOver.color);
            }

            var colorBySpeed = ps.colorBySpeed;
            if (colorBySpeed.enabled)
            {
                colorBySpeed.color = Shift(colorBySpeed.color);
            }

            var trails = ps.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = Shift(trails.colorOverLifetime);
                trails.colorOverTrail = Shift(trails.colorOverTrail);
            }
        }

        // Texture and shader colours live on the renderer materials, not the system.
        foreach (ParticleSystemRenderer renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            // Reading renderer.materials gives this renderer its own material instances. Shifting
            // them leaves the shared materials alone, and the array is assigned back afterwards.
            Material[] materials = renderer.materials;
            foreach (Material material in materials)
            {
                if (logged < 4)
                {
                    log.Append("{" + renderer.name + ": " + material.name + " (" + (material.shader != null ? material.shader.name : "?") + ") ");
                }

                ShiftMaterial(material, logged < 4 ? log : null);
                if (logged < 4)
                {
                    log.Append("} ");
                }
            }

            renderer.materials = materials;
            if (renderer.trailMaterial != null)
            {
                // The trail material is copied before it is shifted, for the same reason.
                var trail = new Material(renderer.trailMaterial);
                ShiftMaterial(trail, null);
                renderer.trailMaterial = trail;
            }
        }

        foreach (Light light in root.GetComponentsInChildren<Light>(true))
        {
            light.color = Shift(light.color);
        }

        // The post-increment runs on every call, so the report is logged for the first four roots
        // and never after that.
        if (logged++ < 4)
        {
            AdvancedPortalPlugin.Log.LogInfo("Advanced Portal blue: " + root.name + " - " + log);
        }
    }
}
