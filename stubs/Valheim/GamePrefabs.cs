// Stand-in for the game Valheim: a few of the game's own prefabs (pieces, the hammer, items, the portal's effects, a creature), made for LocalGame.WakeScene.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

internal static class GamePrefabs
{
    private static readonly Color Orange = new Color(1f, 0.5f, 0.1f, 1f);
    private static readonly Color Red = new Color(1f, 0.1f, 0.05f, 1f);
    private static readonly Color Blue = new Color(0.2f, 0.4f, 1f, 1f);
    private static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f, 1f);

    // Makes every prefab but those named in without under the holder, and returns them.
    internal static List<GameObject> Make(Transform holder, ICollection<string> without)
    {
        var prefabs = new List<GameObject>();
        GameObject Add(string name, Action<GameObject> build)
        {
            if (without.Contains(name))
            {
                return null;
            }
            GameObject prefab = Child(holder, name);
            build(prefab);
            prefabs.Add(prefab);
            return prefab;
        }

        GameObject wall = Add("stone_wall_1x1", StoneWall);
        GameObject effect = Add("vfx_portal_connected", ConnectedEffect);
        GameObject portal = Add("portal_wood", prefab => WoodPortal(prefab, effect));
        Add("Hammer", prefab => Hammer(prefab, holder, wall, portal));
        Add("JotunWarrior", Jotun);
        foreach (string item in new[] { "Guck", "Thistle", "SurtlingCore", "FineWood", "Stone", "Ectoplasm" })
        {
            Add(item, prefab => prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + item.ToLowerInvariant());
        }
        return prefabs;
    }

    private static GameObject Child(Transform parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    private static Shader FindOrMake(string name, params (string name, ShaderPropertyType type)[] properties)
    {
        Shader shader = Shader.Find(name);
        return shader != null ? shader : new Shader(name, properties);
    }

    private static Material ParticleMaterial(Color tint, Texture2D texture)
    {
        Shader shader = FindOrMake("Custom/Particle", ("_TintColor", ShaderPropertyType.Color),
            ("_MainTex", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color));
        var material = new Material(shader) { name = "portal particles" };
        material.SetColor("_TintColor", tint);
        if (texture != null)
        {
            material.SetTexture("_MainTex", texture);
        }
        return material;
    }

    private static ParticleSystem Particles(GameObject owner, Color color, Material material)
    {
        ParticleSystem system = owner.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color);
        ParticleSystemRenderer renderer = owner.GetComponent<ParticleSystemRenderer>();
        if (renderer == null)
        {
            renderer = owner.AddComponent<ParticleSystemRenderer>();
        }
        renderer.sharedMaterial = material;
        return system;
    }

    private static void StoneWall(GameObject prefab)
    {
        prefab.AddComponent<ZNetView>();
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_stonewall1x1";
        piece.m_category = Piece.PieceCategory.BuildingStonecutter;
        // The wall is a flat quad one unit wide and one unit high, standing on the origin, where
        // the game's stone wall has a solid model.
        var mesh = new Mesh { name = "quad" };
        mesh.vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        Shader shader = FindOrMake("Custom/Piece", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        var material = new Material(shader) { name = "stone", color = Grey };
        prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
        prefab.AddComponent<MeshRenderer>().sharedMaterial = material;
        prefab.AddComponent<BoxCollider>().size = Vector3.one;
        prefab.AddComponent<LODGroup>();
        GameObject look = Child(prefab.transform, "new");
        look.AddComponent<MeshFilter>().sharedMesh = mesh;
        look.AddComponent<MeshRenderer>().sharedMaterial = material;
        WearNTear wear = prefab.AddComponent<WearNTear>();
        wear.m_health = 1500f;
        wear.m_new = look;
    }

    private static void ConnectedEffect(GameObject prefab)
    {
        Particles(prefab, Orange, ParticleMaterial(Orange, null));
        prefab.AddComponent<Light>().color = Orange;
    }

    private static void WoodPortal(GameObject prefab, GameObject effect)
    {
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Piece>().m_name = "$piece_portal";
        prefab.AddComponent<WearNTear>().m_health = 400f;
        TeleportWorld teleport = prefab.AddComponent<TeleportWorld>();
        teleport.m_exitDistance = 1f;
        if (effect != null)
        {
            teleport.m_connected.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } };
        }

        GameObject found = Child(prefab.transform, "_target_found_red");
        found.AddComponent<EffectFade>();
        var texture = new Texture2D(8, 8) { name = "portal_flare" };
        for (int x = 0; x < 8; x++)
        {
            for (int y = 0; y < 8; y++)
            {
                texture.SetPixel(x, y, x == 0 || y == 0 || x == 7 || y == 7 ? Grey : Orange);
            }
        }
        texture.Apply();
        ParticleSystem suck = Particles(Child(found.transform, "suck particles"), Orange, ParticleMaterial(Orange, texture));
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Orange, 0f), new GradientColorKey(Red, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        ParticleSystem.ColorOverLifetimeModule overLifetime = suck.colorOverLifetime;
        overLifetime.enabled = true;
        overLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
        ParticleSystem.EmissionModule emission = suck.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(20f);
        ParticleSystem.MainModule main = suck.main;
        main.maxParticles = 1000;
        Particles(Child(found.transform, "Black_suck"), Color.black, ParticleMaterial(Color.black, null));
        Particles(Child(found.transform, "blue flames"), Blue, ParticleMaterial(Blue, null));
        found.AddComponent<Light>().color = Grey;
    }

    private static void Hammer(GameObject prefab, Transform holder, GameObject wall, GameObject portal)
    {
        // This table holds only the wall and the portal, and only those that were actually made,
        // while the hammer's table in the game holds many building pieces.
        PieceTable table = Child(holder, "_HammerPieceTable").AddComponent<PieceTable>();
        foreach (GameObject piece in new[] { wall, portal })
        {
            if (piece != null)
            {
                table.m_pieces.Add(piece);
            }
        }
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = "$item_hammer";
        item.m_itemData.m_shared.m_buildPieces = table;
    }

    private static void Jotun(GameObject prefab)
    {
        Shader shader = FindOrMake("Custom/Creature", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_BumpMap", ShaderPropertyType.Texture), ("_BumpScale", ShaderPropertyType.Float),
            ("_EmissionMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
            ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range),
            ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_Hue", ShaderPropertyType.Range),
            ("_Saturation", ShaderPropertyType.Range), ("_Value", ShaderPropertyType.Range));
        var material = new Material(shader) { name = "jotun body", color = Color.white };
        Child(prefab.transform, "bodymale").AddComponent<SkinnedMeshRenderer>().sharedMaterial = material;
    }
}
