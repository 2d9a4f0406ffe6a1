// Stand-in of the game's world objects (ZDOs) and their manager: values by hashed key, owner, prefab,
// position and rotation; objects kept by zone in m_objectsBySector, and saved to a file with the world.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public struct Vector2s
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>How far around a zone objects are found: area zones each way.</summary>
public struct SimulationDistance
{
    public int Area, DistantArea;
    public bool Active;
    public SimulationDistance(int area, int distantArea, bool active) { Area = area; DistantArea = distantArea; Active = active; }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent, Distant;
    public ObjectType Type;
    internal Vector3 m_position;
    private int _prefab;
    private long _owner;
    private Quaternion _rotation;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public int GetPrefab() => _prefab;
    public void SetPrefab(int hash) => _prefab = hash;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => ZDOMan.instance.Move(this, p);
    public void SetRotation(Quaternion r) => _rotation = r;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;

    public void Set(string key, string value) => _values[key.GetStableHashCode()] = value;
    public void Set(int key, string value) => _values[key] = value;
    public void Set(int key, byte[] value) => _values[key] = value;
    public void Set(int key, bool value) => _values[key] = value;
    public void Set(int key, int value) => _values[key] = value;
    public void Set(int key, long value) => _values[key] = value;

    private T Get<T>(int key, T def) => _values.TryGetValue(key, out object v) && v is T t ? t : def;
    public string GetString(string key, string def) => Get(key.GetStableHashCode(), def);
    public string GetString(int key, string def) => Get(key, def);
    public int GetInt(int key, int def = 0) => Get(key, def);
    public long GetLong(int key, long def = 0) => Get(key, def);
    public bool GetBool(int key, bool def = false) => Get(key, def);
    public byte[] GetByteArray(int key, byte[] def = null) => Get(key, def);

    internal void Write(BinaryWriter w)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID); w.Write(_prefab); w.Write(_owner);
        w.Write(m_position.x); w.Write(m_position.y); w.Write(m_position.z); w.Write(_rotation.eulerAngles.y);
        w.Write(_values.Count);
        foreach (KeyValuePair<int, object> kv in _values)
        {
            w.Write(kv.Key);
            switch (kv.Value)
            {
                case string s: w.Write((byte)0); w.Write(s); break;
                case byte[] b: w.Write((byte)1); w.Write(b.Length); w.Write(b); break;
                case bool b: w.Write((byte)2); w.Write(b); break;
                case int i: w.Write((byte)3); w.Write(i); break;
                case long l: w.Write((byte)4); w.Write(l); break;
            }
        }
    }

    internal static ZDO Read(BinaryReader r)
    {
        var z = new ZDO { m_uid = new ZDOID(r.ReadInt64(), r.ReadUInt32()), _prefab = r.ReadInt32(), _owner = r.ReadInt64() };
        z.m_position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        z._rotation = Quaternion.Euler(0, r.ReadSingle(), 0);
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int key = r.ReadInt32();
            switch (r.ReadByte())
            {
                case 0: z._values[key] = r.ReadString(); break;
                case 1: z._values[key] = r.ReadBytes(r.ReadInt32()); break;
                case 2: z._values[key] = r.ReadBoolean(); break;
                case 3: z._values[key] = r.ReadInt32(); break;
                case 4: z._values[key] = r.ReadInt64(); break;
            }
        }
        return z;
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    /// <summary>Object lists by zone index (see ZoneSystem.SectorToIndex).</summary>
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.Width * ZoneSystem.Width];
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;
    /// <summary>Called when an object is sent to the clients at once; the host shows it.</summary>
    public Action<ZDO> Sent = z => { };

    public ZDOMan(long sessionId) { s_sessionID = sessionId; }
    public static long GetSessionID() => s_sessionID;
    public IEnumerable<ZDO> Objects => _objects.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        while (_objects.ContainsKey(new ZDOID(s_sessionID, _nextId))) _nextId++;
        var z = new ZDO { m_uid = new ZDOID(s_sessionID, _nextId++), m_position = position };
        z.SetPrefab(prefabHash);
        z.SetOwner(s_sessionID);
        Add(z);
        return z;
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO z)
    {
        // Removes the object from the manager and its zone list at once, with no check of its
        // owner and nothing passed on to other peers; in the game, a destroy takes effect only
        // when this peer owns the object, and it is then sent on to the peers.
        if (!_objects.Remove(z.m_uid)) return;
        Sector(z.m_position)?.Remove(z);
    }

    /// <summary>Objects in the zones up to distance.Area zones each way from the given one.</summary>
    public void FindSectorObjects(Vector2s zone, SimulationDistance distance, List<ZDO> found, List<ZDO> distant)
    {
        // Only the square of Area zones each way is searched: with Area 2, that is the 5 × 5 zones
        // around the given one. DistantArea, Active and the distant list are ignored in this stub,
        // whereas the game also gathers distant objects from the wider ring into the distant list.
        for (int dx = -distance.Area; dx <= distance.Area; dx++)
            for (int dy = -distance.Area; dy <= distance.Area; dy++)
            {
                uint i = ZoneSystem.SectorToIndex(new Vector2s(zone.x + dx, zone.y + dy)).Sector;
                if (i < m_objectsBySector.Length && m_objectsBySector[i] != null) found.AddRange(m_objectsBySector[i]);
            }
    }

    public void ForceSendZDO(ZDOID id)
    {
        ZDO z = GetZDO(id);
        if (z != null) Sent(z);
    }

    internal void Move(ZDO z, Vector3 p)
    {
        bool known = _objects.ContainsKey(z.m_uid);
        if (known) Sector(z.m_position)?.Remove(z);
        z.m_position = p;
        if (known) Add(z);
    }

    private void Add(ZDO z)
    {
        _objects[z.m_uid] = z;
        uint i = ZoneSystem.SectorToIndex(ZoneSystem.GetZone(z.m_position)).Sector;
        if (i < m_objectsBySector.Length) (m_objectsBySector[i] ??= new List<ZDO>()).Add(z);
    }

    private List<ZDO> Sector(Vector3 p)
    {
        uint i = ZoneSystem.SectorToIndex(ZoneSystem.GetZone(p)).Sector;
        return i < m_objectsBySector.Length ? m_objectsBySector[i] : null;
    }

    public void Save(BinaryWriter w)
    {
        w.Write(_objects.Count);
        foreach (ZDO z in _objects.Values) z.Write(w);
    }

    public void Load(BinaryReader r)
    {
        for (int n = r.ReadInt32(); n > 0; n--) Add(ZDO.Read(r));
    }
}

/// <summary>Serialised data, as written into a ZDO value.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    public ZPackage() { _writer = new BinaryWriter(_stream); }
    public void Write(int v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v);
    public byte[] GetArray() { _writer.Flush(); return _stream.ToArray(); }
}
