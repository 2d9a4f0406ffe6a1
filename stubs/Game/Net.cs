// Stand-in of the game's network layer that the plug-in calls: the server with its peers and admin
// list, routed RPCs and the game console. All machines live in one process: ZRoutedRpc.m_id says
// which of them runs the code at the moment (the server, or the client of one player).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Splatform
{
    public sealed class PlatformUserID
    {
        private readonly string _id;
        public PlatformUserID(string id) { _id = id; }
        public override string ToString() => _id;
    }
}

public sealed class UserInfo
{
    public string Name;
    public Splatform.PlatformUserID UserId;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public Splatform.PlatformUserID m_userID;
}

public sealed class ZNet
{
    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Platform ids of the admins.</summary>
    public readonly List<string> m_adminList = new List<string>();
    /// <summary>World time in seconds, as saved with the world.</summary>
    public double m_netTime;
    private readonly string _world;

    public ZNet(string world) { _world = world; }
    public bool IsServer() => true;
    public string GetWorldName() => _world;
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public bool IsAdmin(string platformId) => m_adminList.Contains(platformId);
}

public sealed class ZRoutedRpc
{
    /// <summary>Target of an RPC for every peer.</summary>
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    /// <summary>The machine that runs the code now: the server's id or a player's peer id.</summary>
    public long m_id;
    private readonly long _server;
    private readonly Dictionary<string, Action<long, object[]>> _handlers = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long serverId) { _server = m_id = serverId; }
    public long GetServerPeerID() => _server;

    public void Register<T>(string name, Action<long, T> handler) => _handlers[name] = (sender, args) => handler(sender, (T)args[0]);
    public void Register(string name, Action<long, object[]> handler) => _handlers[name] = handler;

    /// <summary>Runs the method's handler as the target machine, with the caller as the sender.</summary>
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        if (!_handlers.TryGetValue(method, out Action<long, object[]> handler)) return;
        long sender = m_id;
        m_id = target;
        try { handler(sender, args); }
        finally { m_id = sender; }
    }
}

/// <summary>The game console: commands typed by a player, and the lines printed to that console.</summary>
public static class Terminal
{
    public sealed class Command
    {
        public string Description;
        public Action<string> Run;
        public List<string> Completions;
    }

    public static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>();
    /// <summary>Shows a printed line; the host sets it.</summary>
    public static Action<string> Output = Console.WriteLine;

    public static void AddCommand(string name, string description, Action<string> run, List<string> completions) =>
        Commands[name] = new Command { Description = description, Run = run, Completions = completions };

    /// <summary>Runs a typed line: its first word names the command, the rest is handed to it.</summary>
    public static void Run(string line)
    {
        string[] parts = line.Trim().Split(new[] { ' ' }, 2);
        if (Commands.TryGetValue(parts[0], out Command c)) c.Run(parts.Length > 1 ? parts[1] : "");
        else Print("неизвестная команда: " + parts[0]);
    }

    public static void Print(string text) => Output(text);
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = 17;
            foreach (char c in s) h = h * 31 + c;
            return h;
        }
    }
}
