using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Elralix.Clock;

namespace Treasure;

// ─────────────────────────────────── мир: место, сундук, сообщения
internal static class World
{
    /// <summary>Рядом с местом (его зона и соседние) есть игрок, постройка игрока,
    /// надгробие, изменённая земля, стойка с вещью или приручённое существо.</summary>
    internal static bool NearPlayerThings(Vector3 pos)
    {
        // The check covers a 3×3 block of zones: this zone and all eight neighbours.
        Vector2s zone = ZoneSystem.GetZone(pos);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                foreach (ZDO zdo in ZoneObjects(new Vector2s(zone.x + dx, zone.y + dz)))
                    if (KindOf(zdo.GetPrefab()) == Kind.Player ||
                        KindOf(zdo.GetPrefab()) == Kind.Piece && zdo.GetLong(ZDOVars.s_creator, 0) != 0 ||
                        KindOf(zdo.GetPrefab()) == Kind.Tombstone ||
                        KindOf(zdo.GetPrefab()) == Kind.Terrain ||
                        KindOf(zdo.GetPrefab()) == Kind.ItemStand && zdo.GetInt(ZDOVars.s_item, 0) != 0 ||
                        KindOf(zdo.GetPrefab()) == Kind.Character && zdo.GetBool(ZDOVars.s_tamed, false))
                        return true;
        return false;
    }

    /// <summary>Рядом (не дальше 6 зон) есть слот испытания из файла слотов
    /// MinePortal для этого мира.</summary>
    internal static bool NearTrial(Vector3 pos)
    {
        // Characters that are not allowed in file names are removed from the world name before the
        // slots file name is built.
        string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "elralix.MinePortal",
            string.Concat(ZNet.instance.GetWorldName().Split(System.IO.Path.GetInvalidFileNameChars())) + ".slots.txt");
        if (!System.IO.File.Exists(path))
            return false;
        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (string line in System.IO.File.ReadAllLines(path))
        {
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A slot line must have exactly three space-separated parts. Parts 2 and 3 are zone
            // coordinates, and a slot is near when it is within 6 zones on both axes.
            if (parts.Length == 3 && int.TryParse(parts[1], out int x) && int.TryParse(parts[2], out int y) &&
                Math.Abs(zone.x - x) <= 6 && Math.Abs(zone.y - y) <= 6)
                return true;
        }
        return false;
    }

    public static double Now => RealClock.Now;

    // ─────────────────── локации и имена из таблицы конфига
    /// <summary>Ближайшая поименованная локация в радиусе из таблицы конфига.</summary>
    public static bool Landmark(Vector3 pos, float radius, List<KeyValuePair<string, string>> table, out string name, out Vector3 at)
    {
        name = null; at = Vector3.zero;
        // The radius is the starting upper bound. Each match shrinks it, so the nearest named
        // location wins.
        float best = radius;
        foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in ZoneSystem.instance.m_locationInstances)
        {
            string prefab = kv.Value.m_location?.m_prefab.Name;
            if (prefab == null) continue;
            float d = DistanceXZ(kv.Value.m_position, pos);
            // слишком близкая локация не годится — иначе подсказка отправит
            // игрока на то же место
            if (d > best || d < 20f) continue;
            if (Core.Landmarks.NameOf(table, prefab) is string n) { best = d; name = n; at = kv.Value.m_position; }
        }
        return name != null;
    }

    /// <summary>Префабы локаций мира, для которых в таблице конфига нет имени,
    /// по алфавиту.</summary>
    public static List<string> UnnamedLocations(List<KeyValuePair<string, string>> table) =>
        ZoneSystem.instance.m_locationInstances.Values
            .Select(l => l.m_location?.m_prefab.Name)
            .Where(n => n != null)
            .Distinct()
            .Where(n => Core.Landmarks.NameOf(table, n) == null)
            .OrderBy(n => n)
            .ToList();

    // ─────────────────── место: сектор мира и суша
    static List<ZDO> ZoneObjects(Vector2s zone)
    {
        // The sector array is read by reflection from the current ZDOMan.instance, so a world loaded
        // later in the same session is picked up.
        var bySector = (List<ZDO>[])AccessTools.Field(typeof(ZDOMan), "m_objectsBySector").GetValue(ZDOMan.instance);
        uint sector = ZoneSystem.SectorToIndex(zone).Sector;
        // Sectors outside the array count as empty.
        List<ZDO> objects = sector < bySector.Length ? bySector[sector] : null;
        // A copy is returned so callers can iterate even if the live sector list changes.
        return objects == null ? new List<ZDO>() : new List<ZDO>(objects);
    }

    enum Kind { Other, Player, Piece, Tombstone, ItemStand, Character, Terrain }
    private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();

    static Kind KindOf(int hash)
    {
        // Prefab kinds are cached per hash. A hash with no prefab is cached as Other.
        if (!Kinds.TryGetValue(hash, out Kind kind))
        {
            GameObject p = ZNetScene.instance.GetPrefab(hash);
            // Order matters. A prefab can have several components, and the first match wins. Item
            // stands that are also pieces are classed as Piece.
            kind = p == null ? Kind.Other
                : p.GetComponent<Player>() != null ? Kind.Player
                : p.GetComponent<TombStone>() != null ? Kind.Tombstone
                : p.GetComponent<TerrainComp>() != null ? Kind.Terrain
                : p.GetComponent<ItemStand>() != null && p.GetComponent<Piece>() == null ? Kind.ItemStand
                : p.GetComponent<Piece>() != null ? Kind.Piece
                : p.GetComponent<Character>() != null ? Kind.Character
                : Kind.Other;
            Kinds[hash] = kind;
        }
        return kind;
    }

    // Биом и высота — по генератору мира.
    public static string BiomeAt(Vector3 pos) => WorldGenerator.instance.GetBiome(pos).ToString();
    public static float DistanceXZ(Vector3 a, Vector3 b) => Utils.DistanceXZ(a, b);

    /// <summary>Суша: не ниже 2 м над уровнем воды, и в 15 м вокруг тоже
    /// нет места ниже этого.</summary>
    public static bool DryLand(float x, float z, out float height)
    {
        height = WorldGenerator.instance.GetHeight(x, z);
        // The threshold is 2 m above the water level.
        float sea = ZoneSystem.instance.m_waterLevel + 2f;
        if (height < sea)
            return false;
        // Eight samples at 45° steps on a 15 m circle. A single low sample rejects the spot.
        for (int i = 0; i < 8; i++)
        {
            float a = i * (float)Math.PI / 4f;
            if (WorldGenerator.instance.GetHeight(x + 15f * Mathf.Cos(a), z + 15f * Mathf.Sin(a)) < sea)
                return false;
        }
        return true;
    }

    // ─────────────────── сундук и вещи
    /// <summary>Поле Skip у ExpandWorld.Prefab.HandleCreated, если этот мод есть:
    /// на время создания сундука оно выставляется в true.</summary>
    static FieldInfo EwpSkip
    {
        get
        {
            if (!_ewpChecked)
            {
                _ewpChecked = true;
                Type t = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                _ewpSkip = t == null ? null : AccessTools.Field(t, "Skip");
            }
            return _ewpSkip;
        }
    }
    private static FieldInfo _ewpSkip;
    private static bool _ewpChecked;

    /// <summary>Сундук из префаба с контейнером: вещи кладутся в инвентарь,
    /// он пишется в новый ДЗО вместе с меткой клада.</summary>
    public static ZDO CreateChest(string prefabName, Vector3 pos, List<KeyValuePair<string, int>> items,
        string tag, out int added)
    {
        added = 0;
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        Container container = prefab?.GetComponent<Container>();
        if (container == null)
            return null;

        // The inventory is built only to serialise it into the ZDO. Its size comes from the
        // prefab's container.
        var inventory = new Inventory("treasure", null, container.m_width, container.m_height);
        foreach (KeyValuePair<string, int> kv in items)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(kv.Key);
            if (item == null || item.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogWarning($"Клад: предмета {kv.Key} нет в игре — пропущен.");
                continue;
            }
            int left = kv.Value;
            while (left > 0)
            {
                // Items are split into stacks no larger than the item's max stack size. For
                // example, 250 coins with a max stack of 999 go in as one stack.
                int stack = Mathf.Min(left, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                if (!inventory.AddItem(item, stack))
                {
                    Plugin.Log.LogWarning($"Клад: сундук полон — {kv.Key} ×{left} не поместились.");
                    break;
                }
                left -= stack;
                added += stack;
            }
        }

        var nview = prefab.GetComponent<ZNetView>();
        int prefabHash = prefab.name.GetStableHashCode();

        // The previous value is saved so it can be restored. When the mod is absent, skip is null
        // and nothing is restored.
        object skip = EwpSkip?.GetValue(null);
        ZDO zdo;
        try
        {
            EwpSkip?.SetValue(null, true);
            zdo = ZDOMan.instance.CreateNewZDO(pos, prefabHash);
        }
        finally
        {
            if (skip != null)
                EwpSkip.SetValue(null, skip);
        }
        // These flags are copied from the prefab's ZNetView so the ZDO behaves like a normally
        // spawned object.
        zdo.Persistent = nview.m_persistent;
        zdo.Type = nview.m_type;
        zdo.Distant = nview.m_distant;
        zdo.SetPrefab(prefabHash);
        zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

        var package = new ZPackage();
        inventory.Save(package);
        zdo.Set(ZDOVars.s_items, package.GetArray());
        // Marking default items as added stops the container from filling itself again when it
        // loads.
        zdo.Set(ZDOVars.s_addedDefaultItems, true);
        zdo.Set(TagKey, tag);
        return zdo;
    }

    /// <summary>Содержимое сундука в сохранённом виде или null.</summary>
    public static byte[] Items(ZDO chest) =>
        chest.GetByteArray(ZDOVars.s_items, null);

    /// <summary>Ключ метки клада в ДЗО сундука.</summary>
    public const string TagKey = "elralix.Treasure.tag";

    /// <summary>Объекты в радиусе зон, у которых ключ равен значению.</summary>
    public static List<ZDO> Tagged(Vector3 around, int zones, string key, string value)
    {
        // Found is a shared static buffer. Each query clears it first, and results are copied out
        // with ToList or taken as one item.
        Found.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(around), new SimulationDistance(zones, 0, true), Found, null);
        return Found.Where(z => z.GetString(key, "") == value).ToList();
    }

    /// <summary>Ближайший сундук этого префаба не дальше 2 м от места.</summary>
    public static ZDO ChestAt(Vector3 pos, string prefabName)
    {
        int hash = prefabName.GetStableHashCode();
        Found.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
        return Found.Where(z => z.GetPrefab() == hash && Vector3.Distance(z.GetPosition(), pos) < 2f)
                    .OrderBy(z => Vector3.Distance(z.GetPosition(), pos)).FirstOrDefault();
    }

    /// <summary>Забирает владение объектом и удаляет его.</summary>
    public static void Destroy(ZDO zdo)
    {
        // The server takes ownership before destroying, so the destroy is accepted.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>Нашедший = владелец сундука, иначе ближайший игрок не дальше 10 м.</summary>
    public static bool Finder(ZDO chest, out long playerId, out string name, out long peerUid)
    {
        playerId = 0; name = ""; peerUid = 0;
        float best = 10f;
        foreach (PlayerInfo p in Players())
        {
            // If the chest's owner is a connected player, that player wins, even over a closer
            // player.
            if (p.Peer.m_uid == chest.GetOwner())
            {
                playerId = p.PlayerId; name = p.Peer.m_playerName; peerUid = p.Peer.m_uid;
                return playerId != 0;
            }
            float d = Vector3.Distance(p.Pos, chest.GetPosition());
            // Otherwise the nearest player within 10 m is chosen, with ties going to the later
            // player. playerId stays 0 when nobody qualifies.
            if (d <= best) { best = d; playerId = p.PlayerId; name = p.Peer.m_playerName; peerUid = p.Peer.m_uid; }
        }
        return playerId != 0;
    }

    // ─────────────────── доска подсказок в зале
    // Доска ищется по роли среди объектов сектора у зала.
    const float HallX = 10820f, HallZ = 300f;
    private const string RoleKey = "elralix.PortalHall.role";

    public static ZDO HintSign()
    {
        var c = new Vector3(HallX, 0f, HallZ);
        Found.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(c), new SimulationDistance(1, 0, true), Found, null);
        return Found.FirstOrDefault(z => z.GetString(RoleKey, "") == "treasure.sign");
    }

    public static void SetSign(ZDO sign, string text)
    {
        text = $"<color=white>{text}</color>";
        // An unchanged text is skipped, which avoids taking ownership and resending the sign.
        if (sign.GetString(ZDOVars.s_text, "") == text)
            return;
        sign.SetOwner(ZDOMan.GetSessionID());
        sign.Set(ZDOVars.s_text, text);
        ZDOMan.instance.ForceSendZDO(sign.m_uid);
    }

    // ─────────────────── сообщения игроку и всем
    static readonly Splatform.PlatformUserID ServerUser = new Splatform.PlatformUserID("Steam_0");

    /// <summary>Личное сообщение игроку через штатный RPC.</summary>
    public static void Message(long peerUid, string text) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, "ShowMessage", 2, text);

    /// <summary>Сообщение на экране всем игрокам.</summary>
    public static void MessageAll(string text) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 2, text);

    /// <summary>Сообщение в чат всем от имени «Клад».</summary>
    public static void Chat(string text) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", Vector3.zero, 1,
            new UserInfo { Name = "Клад", UserId = ServerUser }, text);

    // ─────────────────── перебор игроков
    /// <summary>Игрок без персонажа в перечень не входит.</summary>
    public static List<PlayerInfo> Players()
    {
        var result = new List<PlayerInfo>();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // Peers without a character ZDO are left out.
            ZDO ch = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (ch == null) continue;
            result.Add(new PlayerInfo
            {
                Peer = peer,
                PlayerId = ch.GetLong(ZDOVars.s_playerID, 0),
                Pos = ch.GetPosition(),
            });
        }
        return result;
    }

    private static readonly List<ZDO> Found = new List<ZDO>();

    internal struct PlayerInfo
    {
        public ZNetPeer Peer;
        public long PlayerId;
        public Vector3 Pos;
    }
}
