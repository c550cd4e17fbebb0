// Stand-in for the game Valheim: the building blocks of its prefabs (Piece, PieceTable, ItemDrop, WearNTear, TeleportWorld, EffectList, EffectFade).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        Ocean = 32,
        Mistlands = 64,
        AshLands = 128,
        DeepNorth = 256
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_allowedInDungeons;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_onlyInTeleportArea;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noClipping;
    public int m_comfort;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
            public bool m_teleportable = true;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public bool m_autoCreateFragments = true;
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
}

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    public EffectList m_connected = new EffectList();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Makes a copy of every enabled effect prefab at the given place, under baseParent when given.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            // The variant argument is ignored here. Valheim's EffectList skips an effect whose own
            // variant is set and differs from the one asked for.
            GameObject copy = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null)
            {
                copy.transform.SetParent(baseParent, true);
            }
            if (scale != 1f)
            {
                copy.transform.localScale *= scale;
            }
            made.Add(copy);
        }
        return made.ToArray();
    }
}

public class EffectFade : MonoBehaviour
{
    // Stub only in its being public: whether the effect is faded in.
    public bool m_active = true;

    // Fades the effect in or out: its particle systems start or stop emitting.
    public void SetActive(bool active)
    {
        m_active = active;
        foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = active;
        }
    }
}
