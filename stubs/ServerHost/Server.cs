// Stand-in of the game's dedicated server: sets up the world (see stubs/Game), loads the plug-in as
// BepInEx does, runs its frames, and does one action of the game for each command line. It prints
// what the players would see: on-screen messages, chat, console answers and the hall sign.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public sealed class Server
{
    private const string RoleKey = "elralix.PortalHall.role";
    private readonly object _plugin;
    private readonly MethodInfo _update;
    private readonly string _save;
    private double _worldTime;
    private long _nextPeer = 100;

    public Server(string folder, string world, string pluginPath)
    {
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        _save = Path.Combine(folder, "worlds", world + ".world");
        ZNet.instance = new ZNet(world);
        ZDOMan.instance = new ZDOMan(new System.Random().Next(1, int.MaxValue));
        ZoneSystem.instance = new ZoneSystem();
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        WorldGenerator.instance = new WorldGenerator();
        ZRoutedRpc.instance = new ZRoutedRpc(ZDOMan.GetSessionID());
        ZRoutedRpc.instance.Register("ShowMessage", (sender, args) => Console.WriteLine($"экран {Who(ZRoutedRpc.instance.m_id)}: {args[1]}"));
        ZRoutedRpc.instance.Register("ChatMessage", (sender, args) => Console.WriteLine($"чат {((UserInfo)args[2]).Name}: {args[3]}"));
        ZDOMan.instance.Sent = z =>
        {
            if (z.GetString(RoleKey, "") == "treasure.sign") Console.WriteLine("табличка:\n" + z.GetString(ZDOVars.s_text, ""));
        };
        Terminal.Output = text => Console.WriteLine($"консоль {Who(ZRoutedRpc.instance.m_id)}: {text}");
        if (File.Exists(_save)) Load();

        Type type = Assembly.LoadFrom(Path.GetFullPath(pluginPath)).GetTypes()
            .First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        _plugin = Activator.CreateInstance(type, true);
        _update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(_plugin, null);
    }

    /// <summary>One frame at the given seconds since start; world time runs on with it.</summary>
    public void Frame(float time)
    {
        ZNet.instance.m_netTime = _worldTime + time;
        Time.time = time;
        _update.Invoke(_plugin, null);
    }

    /// <summary>One action of the game; false once the world is saved for quit.</summary>
    public bool Do(string line)
    {
        string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w[0])
        {
            case "join":
                long id = PlayerId(w[1]);
                var peer = new ZNetPeer { m_uid = _nextPeer++, m_playerName = w[1], m_userID = new Splatform.PlatformUserID("Steam_" + id) };
                ZDO ch = Place("Player", F(2), F(3));
                ch.Set(ZDOVars.s_playerID, id);
                peer.m_characterID = ch.m_uid;
                ZNet.instance.m_peers.Add(peer);
                if (w.Length > 4 && w[4] == "admin") ZNet.instance.m_adminList.Add(peer.m_userID.ToString());
                Console.WriteLine($"вошёл {w[1]} (игрок {id}, {peer.m_userID})");
                break;
            case "move":
                Character(w[1]).SetPosition(Ground(F(2), F(3)));
                break;
            case "key":
                ZoneSystem.instance.m_globalKeys.Add(w[1]);
                break;
            case "location":
                ZoneSystem.instance.AddLocation(w[1], Ground(F(2), F(3)));
                break;
            case "piece":
                Place("woodwall", F(2), F(3)).Set(ZDOVars.s_creator, PlayerId(w[1]));
                break;
            case "sign":
                Place("sign", 10820, 300).Set(RoleKey, "treasure.sign");
                break;
            case "open":
            case "take":
                ZNetPeer who = Peer(w[1]);
                ZDO chest = Nearest(Character(w[1]).GetPosition(), 3f, z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Container>() != null);
                if (chest == null) { Console.WriteLine("рядом нет сундука"); break; }
                chest.SetOwner(who.m_uid);
                chest.Set(ZDOVars.s_inUse, w[0] == "open" ? 1 : 0);
                // Taking is modelled by writing an empty one-slot inventory into the chest's items
                // and clearing its in-use flag. Nothing reaches the player's inventory, unlike the
                // game, where the taken items move to the player.
                if (w[0] == "take")
                {
                    var package = new ZPackage();
                    new Inventory("taken", null, 1, 1).Save(package);
                    chest.Set(ZDOVars.s_items, package.GetArray());
                }
                Console.WriteLine($"{w[1]}: сундук {chest.m_uid} — {(w[0] == "open" ? "открыт" : "пуст и закрыт")}");
                break;
            case "destroy":
                ZDO gone = Nearest(Ground(F(1), F(2)), 10f, z => true);
                if (gone == null) { Console.WriteLine("там ничего нет"); break; }
                ZDOMan.instance.DestroyZDO(gone);
                Console.WriteLine($"убран {ZNetScene.instance.GetPrefab(gone.GetPrefab())?.name} {gone.m_uid}");
                break;
            case "say":
                ZRoutedRpc.instance.m_id = Peer(w[1]).m_uid;
                try { Terminal.Run(line.Substring(line.IndexOf(w[1], 3, StringComparison.Ordinal) + w[1].Length)); }
                finally { ZRoutedRpc.instance.m_id = ZRoutedRpc.instance.GetServerPeerID(); }
                break;
            case "quit":
                Save();
                return false;
            default:
                Console.WriteLine("команды: join, move, key, location, piece, sign, open, take, destroy, say, wait, quit");
                break;
        }
        return true;
    }

    private static long PlayerId(string name) => (name.GetStableHashCode() & 0x7fffffffL) + 1;
    private static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
    private static ZNetPeer Peer(string name) =>
        ZNet.instance.m_peers.Find(p => p.m_playerName == name) ?? throw new ArgumentException("нет игрока " + name);
    private static ZDO Character(string name) => ZDOMan.instance.GetZDO(Peer(name).m_characterID);

    private static string Who(long uid) =>
        uid == ZRoutedRpc.Everybody ? "всем" : ZNet.instance.GetPeer(uid)?.m_playerName ?? "сервер";

    private static ZDO Place(string prefab, float x, float z) =>
        ZDOMan.instance.CreateNewZDO(Ground(x, z), prefab.GetStableHashCode());

    private static ZDO Nearest(Vector3 at, float within, Func<ZDO, bool> which) =>
        ZDOMan.instance.Objects.Where(z => which(z) && Utils.DistanceXZ(z.GetPosition(), at) <= within)
            .OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at)).FirstOrDefault();

    /// <summary>The world save: world time, global keys, locations and objects; players' characters leave with them.</summary>
    private void Save()
    {
        foreach (ZNetPeer p in ZNet.instance.m_peers) ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(p.m_characterID));
        Directory.CreateDirectory(Path.GetDirectoryName(_save));
        using var w = new BinaryWriter(File.Create(_save));
        w.Write(ZNet.instance.m_netTime);
        w.Write(string.Join("\n", ZoneSystem.instance.m_globalKeys));
        List<ZoneSystem.LocationInstance> locations = ZoneSystem.instance.m_locationInstances.Values.ToList();
        w.Write(locations.Count);
        foreach (ZoneSystem.LocationInstance l in locations)
        {
            w.Write(l.m_location.m_prefab.Name); w.Write(l.m_position.x); w.Write(l.m_position.y); w.Write(l.m_position.z);
        }
        ZDOMan.instance.Save(w);
        Console.WriteLine("мир сохранён: " + _save);
    }

    private void Load()
    {
        using var r = new BinaryReader(File.OpenRead(_save));
        _worldTime = r.ReadDouble();
        ZoneSystem.instance.m_globalKeys.AddRange(r.ReadString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        for (int n = r.ReadInt32(); n > 0; n--)
            ZoneSystem.instance.AddLocation(r.ReadString(), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        ZDOMan.instance.Load(r);
    }
}
