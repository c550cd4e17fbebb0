// Stand-in for the game Valheim: its networking (ZDOMan, ZPackage, ZRoutedRpc, ZNet, ZNetView, ZNetScene), on a local game where this machine is the server and the only peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;
    private static readonly System.Random s_random = new System.Random();

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextID;

    // Each new ZDOMan starts a new session with a new id of its own.
    public ZDOMan()
    {
        s_sessionID = s_random.Next(1, int.MaxValue) * 1000L + s_random.Next(0, 1000);
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++m_nextID));
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    // The game's own portals: the ZDOs whose prefab holds a TeleportWorld.
    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        if (ZNetScene.instance == null)
        {
            return portals;
        }
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab != null && prefab.GetComponentInChildren<TeleportWorld>(true) != null)
            {
                portals.Add(zdo);
            }
        }
        return portals;
    }

    public void ForceSendZDO(ZDOID id)
    {
        // There are no other peers on this local game, so there is nothing to send.
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
        : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, List<Action<long, object[]>>> m_handlers = new Dictionary<string, List<Action<long, object[]>>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    private void Add(string name, Action<long, object[]> handler)
    {
        if (!m_handlers.TryGetValue(name, out List<Action<long, object[]>> list))
        {
            m_handlers[name] = list = new List<Action<long, object[]>>();
        }
        list.Add(handler);
    }

    public void Register<T>(string name, Action<long, T> f) => Add(name, (sender, args) => f(sender, (T)args[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    // To the server, which on this local game is this machine.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // This machine is the only peer: a call for anyone else reaches no one.
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID())
        {
            return;
        }
        if (!m_handlers.TryGetValue(methodName, out List<Action<long, object[]>> list))
        {
            return;
        }
        foreach (Action<long, object[]> handler in list.ToArray())
        {
            // Each handler reads its own copy of every package from the start, as after a send.
            object[] args = (object[])parameters.Clone();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is ZPackage package)
                {
                    args[i] = new ZPackage(package.GetArray());
                }
            }
            handler(ZDOMan.GetSessionID(), args);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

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

    // This machine is the server of the local game.
    public bool IsServer()
    {
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        string prefabName = gameObject.name.Replace("(Clone)", "");
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    private void OnDestroy()
    {
        // Here, destroying the GameObject also destroys its ZDO. In Valheim, a plain Unity Destroy
        // leaves the ZDO in place, and only ZNetScene's own Destroy removes it.
        if (m_zdo != null && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }
}
