// Stand-in for Valheim's ZDO and ZDOID: a networked object's stored values, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a networked object's values in one dictionary per value type, keyed by name hash; the
/// string overloads hash the name with GetStableHashCode and then call the hash overloads. A setter
/// raises DataRevision only when the key is new or its value differs; byte arrays are compared by
/// content when both are non-null. SetOwner raises only OwnerRevision. Deserialize clears and
/// refills every dictionary and raises DataRevision once. It then moves the ZDO to the zone of its
/// new position, and MoveTo re-files it in ZDOMan's sector lists while it is registered.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object other)
    {
        return other is ZDOID id && Equals(id);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ (int)(ID * 2654435761u);
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_persistent = true;
    // Rises on every change of a value (or the position/rotation), never on an owner change.
    public uint DataRevision;
    public uint OwnerRevision;

    // Stand-in only: the sector the ZDO is filed under in ZDOMan, and whether ZDOMan still holds it.
    public Vector2i m_sector;
    public bool m_registered;
    public bool m_destroyed;

    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid()
    {
        return !m_uid.IsNone() && !m_destroyed;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    private void MoveTo(Vector2i sector)
    {
        if (sector == m_sector)
        {
            return;
        }
        Vector2i old = m_sector;
        m_sector = sector;
        if (m_registered && ZDOMan.instance != null)
        {
            ZDOMan.instance.MoveSector(this, old);
        }
    }

    public Vector2i GetSector()
    {
        return m_sector;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot)
        {
            return;
        }
        m_rotation = rot;
        DataRevision++;
    }

    // Ownership, against the session id of the peer that is running now.
    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            m_owner = uid;
            OwnerRevision++;
        }
    }

    // ------------------------------------------------------------------ getters

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    }

    public Vector3 GetVec3(string name, Vector3 defaultValue)
    {
        return GetVec3(name.GetStableHashCode(), defaultValue);
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        return m_vec3.TryGetValue(hash, out Vector3 value) ? value : defaultValue;
    }

    public ZDOID GetZDOID(string name)
    {
        return GetZDOID(name.GetStableHashCode());
    }

    public ZDOID GetZDOID(int hash)
    {
        return m_zdoids.TryGetValue(hash, out ZDOID value) ? value : ZDOID.None;
    }

    public byte[] GetByteArray(string name, byte[] defaultValue = null)
    {
        return GetByteArray(name.GetStableHashCode(), defaultValue);
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_byteArrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;
    }

    // ------------------------------------------------------------------ setters

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, float value)
    {
        Store(m_floats, hash, value);
    }

    public void Set(string name, int value, bool okForNotOwner = false)
    {
        Set(name.GetStableHashCode(), value, okForNotOwner);
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        Store(m_ints, hash, value);
    }

    public void Set(string name, long value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, long value)
    {
        Store(m_longs, hash, value);
    }

    public void Set(string name, string value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, string value)
    {
        Store(m_strings, hash, value ?? string.Empty);
    }

    public void Set(string name, Vector3 value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Vector3 value)
    {
        Store(m_vec3, hash, value);
    }

    public void Set(string name, ZDOID value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, ZDOID value)
    {
        Store(m_zdoids, hash, value);
    }

    public void Set(string name, byte[] value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, byte[] value)
    {
        if (m_byteArrays.TryGetValue(hash, out byte[] old) && old != null && value != null
            && ((ReadOnlySpan<byte>)old).SequenceEqual(value))
        {
            return;
        }
        m_byteArrays[hash] = value;
        DataRevision++;
    }

    private void Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
        {
            return;
        }
        values[hash] = value;
        DataRevision++;
    }

    // ------------------------------------------------------------------ saving

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_persistent = pkg.ReadBool();
        Vector3 position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_floats.Clear();
        m_ints.Clear();
        m_longs.Clear();
        m_strings.Clear();
        m_vec3.Clear();
        m_quats.Clear();
        m_zdoids.Clear();
        m_byteArrays.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_ints[pkg.ReadInt()] = pkg.ReadInt();
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_longs[pkg.ReadInt()] = pkg.ReadLong();
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_strings[pkg.ReadInt()] = pkg.ReadString();
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_zdoids[pkg.ReadInt()] = pkg.ReadZDOID();
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        }
        DataRevision++;
        m_position = position;
        MoveTo(ZoneSystem.GetZone(position));
    }

    public override string ToString()
    {
        return "ZDO " + m_uid + " prefab " + m_prefab;
    }
}

// The hashes of the value names the game's objects store in their ZDOs.
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_item0 = "item0".GetStableHashCode();
}
