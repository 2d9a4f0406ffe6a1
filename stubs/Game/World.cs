// Stand-in of the game's world: zones and locations, a fixed plain map of biomes and heights, the
// prefabs of the objects the server host places, the items of the default loot, and inventories.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

public sealed class ZoneSystem
{
    public const float ZoneSize = 64f;
    /// <summary>Zones each way from the centre; the world's edge is well inside.</summary>
    public const int Half = 200, Width = 2 * Half;

    public struct SectorIndex { public uint Sector; }
    public struct LocationPrefab { public string Name; }
    public sealed class ZoneLocation { public LocationPrefab m_prefab; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public readonly List<string> m_globalKeys = new List<string>();

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    public static Vector2s GetZone(Vector3 p) => new Vector2s((int)Math.Floor(p.x / ZoneSize), (int)Math.Floor(p.z / ZoneSize));

    /// <summary>Index of a zone in the sector lists; uint.MaxValue outside the world.</summary>
    public static SectorIndex SectorToIndex(Vector2s zone) => new SectorIndex
    {
        Sector = Math.Abs(zone.x) < Half && Math.Abs(zone.y) < Half ? (uint)((zone.y + Half) * Width + zone.x + Half) : uint.MaxValue
    };

    /// <summary>A location of the world, one a zone, as the world generator places them.</summary>
    public void AddLocation(string prefab, Vector3 at) =>
        m_locationInstances[GetZone(at)] = new LocationInstance { m_location = new ZoneLocation { m_prefab = new LocationPrefab { Name = prefab } }, m_position = at };
}

/// <summary>
/// Rings of biomes around the centre (Meadows, then Black Forest …), broken up by sectors, Deep North
/// and Ash Lands beyond 7 km north and south, ocean past 10 km; lakes and seas where a wave of the
/// terrain dips below the water level.
/// </summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    private static readonly Biome[] Rings = { Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain, Biome.Plains, Biome.Mistlands };

    private static Biome LandBiome(float x, float z)
    {
        double r = Math.Sqrt(x * x + z * z);
        if (r > 10000) return Biome.Ocean;
        if (z > 7000) return Biome.DeepNorth;
        if (z < -7000) return Biome.AshLands;
        int band = (int)(r / 1200);
        int sector = (int)((Math.Atan2(z, x) + Math.PI) / (Math.PI / 4));
        return Rings[Math.Min(band + (band > 0 && sector % 2 == 1 ? 1 : 0), Rings.Length - 1)];
    }

    public float GetHeight(float x, float z)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        float wave = (float)(Math.Sin(x / 613.0) * Math.Cos(z / 541.0)) + 0.5f;
        switch (LandBiome(x, z))
        {
            case Biome.Ocean: return water - 50f;
            case Biome.Swamp: return water + 12f * wave;
            case Biome.Mountain: return water + 60f * wave + 100f;
            default: return water + 60f * wave;
        }
    }

    public Biome GetBiome(Vector3 p) =>
        GetHeight(p.x, p.z) < ZoneSystem.instance.m_waterLevel ? Biome.Ocean : LandBiome(p.x, p.z);
}

public class Player : MonoBehaviour { }
public class Character : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class TerrainComp : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }

public class Container : MonoBehaviour
{
    public int m_width = 4, m_height = 2;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent, m_distant;
    public ZDO.ObjectType m_type;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public int m_maxStackSize = 1;
        }
    }
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public ZNetScene()
    {
        Add("TreasureChest_meadows_buried").AddComponent<Container>();
        Add("Player").AddComponent<Player>();
        Add("woodwall").AddComponent<Piece>();
        Add("sign").AddComponent<Piece>();
    }

    public GameObject Add(string name)
    {
        var prefab = new GameObject(name);
        prefab.AddComponent<ZNetView>().m_persistent = true;
        m_prefabs.Add(prefab);
        return prefab;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public sealed class ObjectDB
{
    public static ObjectDB instance;
    private readonly List<GameObject> _items = new List<GameObject>();

    public ObjectDB()
    {
        foreach (string name in new[] { "Ruby", "AmberPearl", "Amber", "DeerHide", "Copper", "Tin", "Iron", "SilverNecklace",
                     "Silver", "BlackMetal", "Eitr", "FlametalNew" })
            Add(name, 50);
        Add("Coins", 999);
    }

    private void Add(string name, int stack)
    {
        var item = new GameObject(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = stack;
        _items.Add(item);
    }

    public GameObject GetItemPrefab(string name) => _items.Find(i => i.name == name);
}

/// <summary>width × height slots of stacks; an item stacks up to its stack size.</summary>
public sealed class Inventory
{
    private sealed class Slot { public string Name; public int Stack; }
    private readonly List<Slot> _slots = new List<Slot>();
    private readonly int _size;

    public Inventory(string name, object background, int width, int height) { _size = width * height; }

    /// <summary>Adds the whole amount, or nothing when it doesn't fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        int max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        List<Slot> same = _slots.FindAll(s => s.Name == prefab.name);
        int room = (_size - _slots.Count) * max;
        same.ForEach(s => room += max - s.Stack);
        if (room < amount) return false;
        foreach (Slot s in same)
        {
            int put = Math.Min(amount, max - s.Stack);
            s.Stack += put;
            amount -= put;
        }
        for (; amount > 0; amount -= max) _slots.Add(new Slot { Name = prefab.name, Stack = Math.Min(amount, max) });
        return true;
    }

    public void Save(ZPackage package)
    {
        package.Write(_slots.Count);
        foreach (Slot s in _slots) { package.Write(s.Name); package.Write(s.Stack); }
    }
}
