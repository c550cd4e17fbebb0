/*
 * Creates and tracks every Unity object the mod makes. It loads embedded PNG textures, sprites, a
 * binary mesh format and cloned materials, and adds them to Owned. Release destroys everything in
 * Owned together with the inactive Storage object. Helpers reach private fields of ZNetScene and
 * ZDOMan by reflection to register prefabs and to list every ZDO. CreateStorage has to run before
 * anything is placed under Storage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace AdvancedPortal;

internal static class Assets
{
    /// <summary>
    /// Objects in this list are destroyed by Release. Anything a loader adds here lives until the
    /// next CreateStorage or until the scene is torn down.
    /// </summary>
    internal static readonly List<UnityEngine.Object> Owned = new();

    internal static GameObject Storage;

    /// <summary>
    /// Release runs first, so a repeated scene Awake drops the previous objects instead of keeping
    /// two sets. The holder is inactive, so objects placed under it stay inactive. It is parented
    /// to the scene so that it goes away with the scene.
    /// </summary>
    internal static void CreateStorage(ZNetScene scene)
    {
        Release();
        Storage = new GameObject("Advanced Portal storage");
        Storage.SetActive(false);
        Storage.transform.SetParent(scene.transform, false);
    }

    internal static void Release()
    {
        foreach (UnityEngine.Object o in Owned)
        {
            if (o != null)
            {
                UnityEngine.Object.Destroy(o);
            }
        }

        Owned.Clear();

        if (Storage != null)
        {
            UnityEngine.Object.Destroy(Storage);
        }

        Storage = null;
    }

    internal static void RegisterScene(ZNetScene scene, GameObject prefab)
    {
        // The name-to-prefab map is private, so it is read by reflection. The key is the stable
        // hash of the prefab name.
        var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        int hash = prefab.name.GetStableHashCode();
        // The collision check comes before either add, so the dictionary and m_prefabs stay in
        // step: either both get the prefab or neither does.
        if (named.ContainsKey(hash))
        {
            throw new InvalidOperationException("Prefab name collision: " + prefab.name);
        }

        named.Add(hash, prefab);
        scene.m_prefabs.Add(prefab);
    }

    internal static GameObject Need(ZNetScene scene, string name) => scene.GetPrefab(name) ?? throw new InvalidOperationException("Prefab missing: " + name);

    /// <summary>
    /// Runs lazily and yields nothing while ZDOMan has no instance or the private map cannot be
    /// read as an IDictionary. Values that are not ZDOs are skipped.
    /// </summary>
    internal static IEnumerable<ZDO> AllZdos()
    {
        FieldInfo f = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        if (ZDOMan.instance == null || !(f?.GetValue(ZDOMan.instance) is IDictionary dict))
        {
            yield break;
        }

        foreach (object value in dict.Values)
        {
            if (value is ZDO z)
            {
                yield return z;
            }
        }
    }

    /// <summary>
    /// Embedded resources are looked up under the "advancedportal." prefix, so Resource("x.png")
    /// opens "advancedportal.x.png". A missing resource throws instead of returning null.
    /// </summary>
    internal static Stream Resource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream("advancedportal." + name) ?? throw new FileNotFoundException("Embedded resource missing: " + name);

    private static byte[] Bytes(string resource)
    {
        using Stream s = Resource(resource);
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    internal static Texture2D LoadTexture(string resource)
    {
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the image.
        // This texture has mipmaps, and clamping stops the edges from wrapping.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(t, Bytes(resource)))
        {
            throw new InvalidDataException(resource);
        }

        t.name = "AP " + resource;
        t.wrapMode = TextureWrapMode.Clamp;
        Owned.Add(t);
        return t;
    }

    internal static Sprite LoadIcon(string resource)
    {
        // Icons skip mipmaps. Both the texture and the sprite are owned, and the sprite covers the
        // whole image with its pivot at the centre.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(t, Bytes(resource)))
        {
            throw new InvalidDataException(resource);
        }

        t.name = "AP " + resource;
        Owned.Add(t);
        var sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
        Owned.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// The stream holds, in order: an 8-byte ASCII tag, four Int32 counts (visual vertices, visual
    /// indices, collider vertices, collider indices), visual positions, visual normals, visual UVs,
    /// visual indices, collider positions and collider indices. Every read is sequential, so the
    /// order of the statements below is the file format. For example, Indices(triangles) is read
    /// during the visual.triangles assignment, after the UVs. With 1000 visual vertices, the vertex
    /// data after the counts is 12000 + 12000 + 8000 bytes.
    /// </summary>
    internal static void ReadMeshes(string resource, out Mesh visual, out Mesh collision)
    {
        using var reader = new BinaryReader(Resource(resource));
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "COAHS100")
        {
            throw new InvalidDataException(resource + ": bad header");
        }

        int vertices = reader.ReadInt32();
        int triangles = reader.ReadInt32();
        int cvertices = reader.ReadInt32();
        int ctriangles = reader.ReadInt32();

        Vector3[] vv = Points(vertices);
        Vector3[] vn = Points(vertices);
        var uv = new Vector2[vertices];
        for (int i = 0; i < vertices; i++)
        {
            uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }

        visual = new Mesh { name = "AP " + resource };
        // By default a mesh uses 16-bit indices, so large meshes switch to 32-bit indices. The
        // collider mesh never switches.
        if (vertices > 65000)
        {
            visual.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        visual.vertices = vv;
        visual.normals = vn;
        visual.uv = uv;
        // The count is a number of indices, not triangles, and must be a multiple of 3.
        visual.triangles = Indices(triangles);
        visual.RecalculateBounds();
        visual.RecalculateTangents();

        collision = new Mesh { name = "AP " + resource + " collider" };
        collision.vertices = Points(cvertices);
        collision.triangles = Indices(ctriangles);
        collision.RecalculateBounds();
        collision.RecalculateNormals();

        Owned.Add(visual);
        Owned.Add(collision);

        // Local functions share the reader, so each call moves on through the stream.
        Vector3[] Points(int count)
        {
            var p = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                p[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            return p;
        }

        int[] Indices(int count)
        {
            var a = new int[count];
            for (int i = 0; i < count; i++)
            {
                a[i] = reader.ReadInt32();
            }

            return a;
        }
    }

    /// <summary>
    /// Properties the shader lacks are skipped. That lets the same settings work on whichever
    /// template was found.
    /// </summary>
    private static void SetTexture(Material m, string name, Texture t)
    {
        if (m.HasProperty(name))
        {
            m.SetTexture(name, t);
        }
    }

    private static void SetFloat(Material m, string name, float v)
    {
        if (m.HasProperty(name))
        {
            m.SetFloat(name, v);
        }
    }

    /// <summary>
    /// Builds an opaque material from a colour image, a normal map and an optional glow image.
    /// Jotun's "bodymale" material is tried first, then any Jotun skinned material, then any
    /// StoneGolem one. Only if none exists is a Standard or Diffuse shader used. The template is
    /// copied, so the game's own material is left unchanged. A missing JotunWarrior prefab throws,
    /// but a missing StoneGolem only drops that fallback.
    /// </summary>
    internal static Material Surface(string colour, string normal, string glow, float glowStrength)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject golem = scene.GetPrefab("StoneGolem");
        GameObject jotun = Need(scene, "JotunWarrior");

        Material template =
            jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name == "bodymale").Select(r => r.sharedMaterial).FirstOrDefault(m => m != null)
            ?? jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null)
            ?? golem?.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);

        var m = template != null ? new Material(template) : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"));
        m.name = "AP " + colour;
        Owned.Add(m);

        var diffuse = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(diffuse, Bytes(colour)))
        {
            throw new InvalidDataException(colour);
        }

        diffuse.name = "AP " + colour;
        diffuse.wrapMode = TextureWrapMode.Clamp;
        diffuse.filterMode = FilterMode.Bilinear;
        diffuse.anisoLevel = 4;
        // Compressing, then applying with the last argument true, frees the CPU copy of the
        // pixels. If either step throws, a warning is logged and the texture is still used.
        try
        {
            diffuse.Compress(false);
            diffuse.Apply(false, true);
        }
        catch (Exception e)
        {
            AdvancedPortalPlugin.Log.LogWarning("Texture compression skipped for " + colour + ": " + e.Message);
        }

        Owned.Add(diffuse);

        // The final true makes this texture linear, which is how normal data is meant to be
        // sampled.
        var normalMap = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
        if (!ImageConversion.LoadImage(normalMap, Bytes(normal)))
        {
            throw new InvalidDataException(normal);
        }

        normalMap.name = "AP " + normal;
        normalMap.wrapMode = TextureWrapMode.Clamp;
        normalMap.anisoLevel = 4;
        Owned.Add(normalMap);

        m.mainTexture = diffuse;
        m.color = Color.white;
        if (m.HasProperty("_BumpMap"))
        {
            m.SetTexture("_BumpMap", normalMap);
            SetFloat(m, "_BumpScale", 1f);
            m.EnableKeyword("_NORMALMAP");
        }

        // No metal and hardly any gloss on the cloned surface.
        SetTexture(m, "_MetallicGlossMap", null);
        SetTexture(m, "_EmissionMap", null);
        m.DisableKeyword("_METALLICGLOSSMAP");
        m.DisableKeyword("_EMISSION");
        SetFloat(m, "_Metallic", 0f);
        SetFloat(m, "_MetalGloss", 0f);
        SetFloat(m, "_Glossiness", 0.06f);
        SetFloat(m, "_GlossMapScale", 0.06f);
        SetFloat(m, "_UseGlossmap", 0f);

        // HSV tint settings left behind on the cloned material.
        SetFloat(m, "_Hue", 0f);
        SetFloat(m, "_Saturation", 0f);
        SetFloat(m, "_Value", 0f);

        // Emission starts as black, so without a glow image the template's own glow is cancelled.
        if (m.HasProperty("_EmissionColor"))
        {
            m.SetColor("_EmissionColor", Color.black);
        }

        if (glow != null && m.HasProperty("_EmissionMap") && m.HasProperty("_EmissionColor"))
        {
            m.SetTexture("_EmissionMap", LoadTexture(glow));
            // glowStrength is used as a grey multiplier. For example, 2 gives emission colour (2,
            // 2, 2, 1) over the glow image.
            m.SetColor("_EmissionColor", new Color(glowStrength, glowStrength, glowStrength, 1f));
            m.EnableKeyword("_EMISSION");
        }

        return m;
    }
}
