// Stand-in for the game Valheim: the networked data objects (ZDO, ZDOID, stable string hashes).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same text gives the same hash on every run and machine.
    public static int GetStableHashCode(this string text)
    {
        // Valheim uses a different stable hash function, so any value here differs from the game's
        // own hash of the same text.
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        return unchecked((int)hash);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.UserID == b.UserID && a.ID == b.ID;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public bool Equals(ZDOID other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && this == other;
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ((int)ID * 397);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
        SyncTransform,
        Spawned
    }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;

    // Values are kept apart by type, as the game keeps its own tables per type.
    private readonly Dictionary<(int key, Type type), object> m_values = new Dictionary<(int key, Type type), object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal bool m_valid = true;

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    private void Put<T>(int key, T value)
    {
        m_values[(key, typeof(T))] = value;
    }

    private T Take<T>(int key, T defaultValue)
    {
        return m_values.TryGetValue((key, typeof(T)), out object value) ? (T)value : defaultValue;
    }

    public void Set(string key, string value) => Put(key.GetStableHashCode(), value);
    public void Set(int key, string value) => Put(key, value);
    public void Set(string key, float value) => Put(key.GetStableHashCode(), value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(string key, int value) => Put(key.GetStableHashCode(), value);
    public void Set(int key, int value) => Put(key, value);
    public void Set(string key, long value) => Put(key.GetStableHashCode(), value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(string key, Vector3 value) => Put(key.GetStableHashCode(), value);
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(string key, Quaternion value) => Put(key.GetStableHashCode(), value);
    public void Set(int key, Quaternion value) => Put(key, value);
    public void Set(string key, ZDOID value) => Put(key.GetStableHashCode(), value);
    public void Set(int key, ZDOID value) => Put(key, value);

    public string GetString(string key, string defaultValue = "") => Take(key.GetStableHashCode(), defaultValue);
    public string GetString(int key, string defaultValue = "") => Take(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Take(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Take(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Take(key.GetStableHashCode(), defaultValue);
    public int GetInt(int key, int defaultValue = 0) => Take(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => Take(key.GetStableHashCode(), defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Take(key, defaultValue);
    public Vector3 GetVec3(string key, Vector3 defaultValue) => Take(key.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int key, Vector3 defaultValue) => Take(key, defaultValue);
    public Quaternion GetQuaternion(string key, Quaternion defaultValue) => Take(key.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int key, Quaternion defaultValue) => Take(key, defaultValue);
    public ZDOID GetZDOID(string key) => Take(key.GetStableHashCode(), ZDOID.None);
    public ZDOID GetZDOID(int key) => Take(key, ZDOID.None);

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;

    // False once the ZDO has been destroyed in ZDOMan.
    public bool IsValid() => m_valid;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return m_connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone())
        {
            m_connections.Remove(type);
        }
        else
        {
            m_connections[type] = target;
        }
    }
}
