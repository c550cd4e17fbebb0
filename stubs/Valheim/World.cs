// Stand-in for the game Valheim: its world rules (Game with its portal pairing, ZoneSystem global keys, RandEventSystem, PrivateArea wards).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    NoPortals,
    NoBossPortals,
    activeBosses,
    NoMap,
    NoBuildCost,
    PlayerDamage,
    EnemyDamage
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.ContainsKey(key);
    }

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        return m_globalKeys.TryGetValue(key, out value);
    }

    public void SetGlobalKey(GlobalKeys key)
    {
        SetGlobalKey(key, 0f);
    }

    public void SetGlobalKey(GlobalKeys key, float value)
    {
        // The key lives only in this object. Valheim's ZoneSystem sends a change through the
        // server, so every peer gets it.
        m_globalKeys[key] = value;
    }

    public void RemoveGlobalKey(GlobalKeys key)
    {
        m_globalKeys.Remove(key);
    }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_bossEvent;
    public Vector3 m_pos;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private RandomEvent m_activeEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Starts the event at pos; null stops the running one.
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_activeEvent = ev;
        if (ev != null)
        {
            ev.m_pos = pos;
        }
    }

    public RandomEvent GetBossEvent()
    {
        return m_activeEvent != null && m_activeEvent.m_bossEvent ? m_activeEvent : null;
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permittedPlayers = new List<long>();

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    // False when the point lies inside an enabled ward that does not permit the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        // The flash and wardCheck arguments are ignored here. Valheim's PrivateArea flashes the
        // shield of a ward that denies access when flash is set.
        foreach (PrivateArea area in s_allAreas)
        {
            if (area.m_enabled && Vector3.Distance(area.transform.position, point) < area.m_radius + radius
                && !area.m_permittedPlayers.Contains(playerID))
            {
                return false;
            }
        }
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private float m_nextConnect;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || Time.time < m_nextConnect)
        {
            return;
        }
        m_nextConnect = Time.time + 5f;
        ConnectPortals();
    }

    // Drops connections that no longer fit, then pairs unconnected portals that share a tag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO portal in portals)
        {
            ZDOID connection = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (connection.IsNone())
            {
                continue;
            }
            ZDO other = ZDOMan.instance.GetZDO(connection);
            if (other == null || other.GetString(ZDOVars.s_tag) != portal.GetString(ZDOVars.s_tag))
            {
                SetConnection(portal, ZDOID.None, false);
            }
        }
        foreach (ZDO portal in portals)
        {
            if (!portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
            {
                continue;
            }
            string tag = portal.GetString(ZDOVars.s_tag);
            ZDO partner = portals.Find(other => other != portal && other.GetString(ZDOVars.s_tag) == tag
                && other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
            if (partner != null)
            {
                SetConnection(portal, partner.m_uid, false);
                SetConnection(partner, portal.m_uid, false);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetConnection(ZDO portal, ZDOID connection, bool forceSend)
    {
        portal.SetOwner(ZDOMan.GetSessionID());
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, connection);
        if (forceSend)
        {
            ZDOMan.instance.ForceSendZDO(portal.m_uid);
        }
    }
}
