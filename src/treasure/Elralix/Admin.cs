using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace Elralix.Admin;

// ─────────────────────────────── админ-команды: консоль клиента → сервер → ответ в консоль
public sealed class AdminCommand
{
    /// <summary>Первое слово строки в нижнем регистре; пусто для пустой строки.</summary>
    public string Verb = "";

    public static AdminCommand Parse(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        return new AdminCommand { Verb = words.Length == 0 ? "" : words[0].ToLowerInvariant() };
    }
}

public static class AdminProtocol
{
    public const string Refused = "отказано: вы не администратор сервера";

    public static string Unknown(string verb, IEnumerable<string> verbs) =>
        (verb == "" ? "нужна команда" : "неизвестная команда «" + verb + "»") + "; есть: " + string.Join(", ", verbs);
}

/// <summary>
/// Модуль регистрирует консольную команду «модуль глагол …». На клиенте строка уходит на сервер
/// routed RPC; сервер выполняет её только для администратора и отвечает RPC в консоль клиента.
/// </summary>
public static class AdminChannel
{
    private sealed class Module
    {
        public Func<string, string, string, string> Handler;
        public ManualLogSource Log;
    }

    private static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>();
    private static ZRoutedRpc _rpc;

    public static void Register(string module, string[] verbs, Func<string, string, string, string> handler, ManualLogSource log)
    {
        Modules[module] = new Module { Handler = handler, Log = log };
        Terminal.AddCommand(module, module + " " + string.Join("|", verbs), line =>
        {
            if (ZRoutedRpc.instance == null) Terminal.Print(module + ": нет связи с сервером");
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Request(module), line);
        }, verbs.ToList());
        // A new module after the RPCs were registered needs them on the current instance too.
        _rpc = null;
    }

    /// <summary>Каждый мир приносит новый ZRoutedRpc.instance — на нём RPC регистрируются заново.</summary>
    public static void Tick()
    {
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _rpc) return;
        _rpc = ZRoutedRpc.instance;
        foreach (KeyValuePair<string, Module> kv in Modules)
        {
            string module = kv.Key;
            _rpc.Register<string>(Request(module), (sender, line) => Serve(module, kv.Value, sender, line));
            _rpc.Register<string>(Request(module) + ".answer", (sender, text) => Terminal.Print(module + ": " + text));
        }
    }

    private static string Request(string module) => "elralix.Admin." + module;

    private static void Serve(string module, Module m, long sender, string line)
    {
        ZNetPeer peer = ZNet.instance?.GetPeer(sender);
        string id = peer?.m_userID?.ToString() ?? "";
        string answer;
        if (peer == null || !ZNet.instance.IsAdmin(id))
        {
            answer = AdminProtocol.Refused;
            m.Log.LogWarning($"{module}: команда «{line}» от {peer?.m_playerName ?? sender.ToString()} ({id}) отклонена.");
        }
        else
        {
            m.Log.LogInfo($"{module}: {peer.m_playerName} ({id}): «{line}».");
            try { answer = m.Handler(line, peer.m_playerName, id); }
            catch (Exception e) { answer = "ошибка: " + e.Message; m.Log.LogError($"{module}: {e}"); }
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Request(module) + ".answer", answer);
    }
}
