// Stand-in for the Unity engine: Mesh, MeshFilter, the renderers, LODGroup, Light, Shader and
// Material. Nothing is drawn; they hold and copy their data as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    // Never changed in place, so copies of the mesh may share them.
    private Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
    private Vector4[] tangentData = new Vector4[0];
    private Vector2[] uvData = new Vector2[0];
    private int[] triangleData = new int[0];

    public IndexFormat indexFormat { get; set; }
    public Bounds bounds { get; set; }

    // As in Unity, the getters hand out copies, and arrays that don't match the vertex count
    // (or triangles out of range of the vertices or the index format) are refused with an error.
    public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => vertexData = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = Fits(value.Length, "normals") ? (Vector3[])value.Clone() : normalData; }
    public Vector4[] tangents { get => (Vector4[])tangentData.Clone(); set => tangentData = Fits(value.Length, "tangents") ? (Vector4[])value.Clone() : tangentData; }
    public Vector2[] uv { get => (Vector2[])uvData.Clone(); set => uvData = Fits(value.Length, "uv") ? (Vector2[])value.Clone() : uvData; }

    public int[] triangles
    {
        get => (int[])triangleData.Clone();
        // This stub does not check that the count is a multiple of three, and it leaves bounds as
        // they were, unlike Unity, which rejects such an array with an error and recalculates the
        // bounds whenever triangles are assigned.
        set
        {
            // Indices are checked against the vertex count only here, so a later, shorter vertex
            // array is taken without error; Unity refuses a vertex array that is too small for the
            // triangles it already has.
            int limit = indexFormat == IndexFormat.UInt16 ? Math.Min(vertexData.Length, 65536) : vertexData.Length;
            if (value.Any(i => i < 0 || i >= limit)) Debug.LogError("Failed setting triangles: some indices are out of bounds of the vertices or of the index format.");
            else triangleData = (int[])value.Clone();
        }
    }

    private bool Fits(int length, string what)
    {
        bool fits = length == 0 || length == vertexData.Length;
        if (!fits) Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
        return fits;
    }

    public void RecalculateBounds()
    {
        var result = new Bounds(vertexData.FirstOrDefault(), Vector3.zero);
        foreach (Vector3 v in vertexData)
        {
            result.Encapsulate(v);
        }
        bounds = result;
    }

    // Area-weighted face normals summed at each vertex.
    public void RecalculateNormals()
    {
        var sums = new Vector3[vertexData.Length];
        for (int i = 0; i + 2 < triangleData.Length; i += 3)
        {
            Vector3 a = vertexData[triangleData[i]];
            Vector3 n = Vector3.Cross(vertexData[triangleData[i + 1]] - a, vertexData[triangleData[i + 2]] - a);
            for (int k = i; k < i + 3; k++)
            {
                sums[triangleData[k]] += n;
            }
        }
        normalData = sums.Select(n => n.normalized).ToArray();
    }

    // Tangents along the texture's u direction, made perpendicular to the normals; w is the
    // handedness of the v direction.
    public void RecalculateTangents()
    {
        int count = vertexData.Length;
        var uSums = new Vector3[count];
        var vSums = new Vector3[count];
        for (int i = 0; uvData.Length == count && i + 2 < triangleData.Length; i += 3)
        {
            int i1 = triangleData[i], i2 = triangleData[i + 1], i3 = triangleData[i + 2];
            Vector3 e1 = vertexData[i2] - vertexData[i1], e2 = vertexData[i3] - vertexData[i1];
            Vector2 d1 = uvData[i2] - uvData[i1], d2 = uvData[i3] - uvData[i1];
            float det = d1.x * d2.y - d2.x * d1.y;
            if (Math.Abs(det) < 1e-12f) continue;
            foreach (int k in new[] { i1, i2, i3 })
            {
                uSums[k] += (e1 * d2.y - e2 * d1.y) / det;
                vSums[k] += (e2 * d1.x - e1 * d2.x) / det;
            }
        }
        tangentData = new Vector4[count];
        for (int k = 0; k < count; k++)
        {
            Vector3 n = normalData.Length == count ? normalData[k] : Vector3.zero;
            Vector3 t = (uSums[k] - n * Vector3.Dot(n, uSums[k])).normalized;
            tangentData[k] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, uSums[k]), vSums[k]) < 0f ? -1f : 1f);
        }
    }

    internal Mesh Copy() => new Mesh
    {
        name = name, vertexData = vertexData, normalData = normalData, tangentData = tangentData, uvData = uvData,
        triangleData = triangleData, indexFormat = indexFormat, bounds = bounds,
    };

    internal override Object CloneAsset() => Copy();
}

public sealed class MeshFilter : Component
{
    private Mesh shared;
    [NonSerialized] private bool ownsMesh;

    public Mesh sharedMesh
    {
        get => shared;
        set
        {
            shared = value;
            ownsMesh = false;
        }
    }

    // This filter's own mesh: a copy of the shared one made on first access, which then
    // becomes the shared mesh, so changing it leaves the original asset alone.
    public Mesh mesh
    {
        get
        {
            if (!ownsMesh || shared == null)
            {
                Mesh copy = shared != null ? shared.Copy() : new Mesh();
                copy.name = (shared != null ? shared.name : "") + " Instance";
                shared = copy;
                ownsMesh = true;
            }
            return shared;
        }
        set
        {
            shared = value;
            ownsMesh = true;
        }
    }
}

public class Renderer : Component
{
    private Material[] slots = new Material[0];
    [NonSerialized] private readonly HashSet<Material> copies = new();

    public bool enabled { get; set; } = true;
    public Material[] sharedMaterials { get => (Material[])slots.Clone(); set => slots = (Material[])value.Clone(); }

    public Material sharedMaterial
    {
        get => slots.FirstOrDefault();
        set => slots = new[] { value }.Concat(slots.Skip(1)).ToArray();
    }

    // This renderer's own copy of its first material, made on first access.
    public Material material { get => Own(0); set => sharedMaterial = value; }

    // This renderer's own copies of all its materials, made on first access.
    public Material[] materials
    {
        get => Enumerable.Range(0, slots.Length).Select(Own).ToArray();
        set => sharedMaterials = value;
    }

    private Material Own(int index)
    {
        if (index >= slots.Length || slots[index] == null) return null;
        if (!copies.Contains(slots[index]))
        {
            slots[index] = new Material(slots[index]) { name = slots[index].name + " (Instance)" };
            copies.Add(slots[index]);
        }
        return slots[index];
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
}

public class ParticleSystemRenderer : Renderer
{
    public Material trailMaterial { get; set; }
}

public class LODGroup : Component
{
}

public enum LightType
{
    Spot,
    Directional,
    Point,
}

public enum LightShadows
{
    None,
    Hard,
    Soft,
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public LightShadows shadows { get; set; }
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> known = new();
    private readonly (string name, ShaderPropertyType type)[] properties;

    static Shader()
    {
        const ShaderPropertyType color = ShaderPropertyType.Color, texture = ShaderPropertyType.Texture, range = ShaderPropertyType.Range;
        new Shader("Standard", ("_Color", color), ("_MainTex", texture), ("_Glossiness", range), ("_GlossMapScale", range),
            ("_Metallic", range), ("_MetallicGlossMap", texture), ("_BumpScale", ShaderPropertyType.Float), ("_BumpMap", texture),
            ("_EmissionColor", color), ("_EmissionMap", texture));
        new Shader("Sprites/Default", ("_MainTex", texture), ("_Color", color));
        new Shader("Diffuse", ("_Color", color), ("_MainTex", texture));
        new Shader("UI/Default", ("_MainTex", texture), ("_Color", color));
    }

    // Stub-only (Unity's shaders come from assets): a shader with these properties, which
    // Shader.Find then finds by its name.
    public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
    {
        this.name = name;
        this.properties = properties;
        known[name] = this;
    }

    public static Shader Find(string name) => known.TryGetValue(name, out Shader shader) && shader != null ? shader : null;

    public int GetPropertyCount() => properties.Length;
    public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
    public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    public int FindPropertyIndex(string propertyName) => Array.FindIndex(properties, p => p.name == propertyName);
}

public class Material : Object
{
    private readonly Dictionary<string, float> floats = new();
    private readonly Dictionary<string, Vector4> vectors = new();
    private readonly Dictionary<string, Texture> textures = new();
    private HashSet<string> keywords = new();

    // Properties start at defaults: white colours (black emission), zero vectors, floats at
    // zero (scales at one) and no textures.
    public Material(Shader shader)
    {
        // Unity starts each property at the default written in the shader itself; this stub
        // applies the fixed rule above to every shader.
        this.shader = shader;
        for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
        {
            string property = shader.GetPropertyName(i);
            ShaderPropertyType type = shader.GetPropertyType(i);
            if (type == ShaderPropertyType.Color) vectors[property] = property.Contains("Emission") ? Color.black : Color.white;
            else if (type == ShaderPropertyType.Vector) vectors[property] = default;
            else if (type != ShaderPropertyType.Texture) floats[property] = property.EndsWith("Scale") ? 1f : 0f;
        }
    }

    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        floats = new Dictionary<string, float>(source.floats);
        vectors = new Dictionary<string, Vector4>(source.vectors);
        textures = new Dictionary<string, Texture>(source.textures);
        keywords = new HashSet<string>(source.keywords);
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;
    public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
    public void SetFloat(string name, float value) => floats[name] = value;
    public Color GetColor(string name) => GetVector(name);
    public void SetColor(string name, Color value) => vectors[name] = value;
    public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 value) ? value : default;
    public void SetVector(string name, Vector4 value) => vectors[name] = value;
    public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);

    internal override Object CloneAsset() => new Material(this);
}
