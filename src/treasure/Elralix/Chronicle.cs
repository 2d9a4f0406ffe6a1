using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Elralix.Chronicle;

// ─────────────────────────────── летопись мира: одна строка на событие
public sealed class ChroniclePlayer
{
    public long Id;
    public string Name;
    public ChroniclePlayer(long id, string name) { Id = id; Name = name; }
}

public sealed class ChronicleEntry
{
    public double Time;
    public string Date = "", Kind = "", Id = "", Result = "";
    public List<ChroniclePlayer> Players = new List<ChroniclePlayer>();
}

public static class ChronicleFile
{
    /// <summary>Файл летописи мира в папке конфигов; недопустимые в имени файла знаки убираются.</summary>
    public static string PathFor(string configPath, string worldName) =>
        Path.Combine(configPath, "elralix.Chronicle",
            string.Concat(worldName.Split(Path.GetInvalidFileNameChars())) + ".chronicle");

    /// <summary>
    /// Fields are tab-separated, players as id:name joined by ';'. Tabs and newlines inside values
    /// become spaces, so one entry stays one line.
    /// </summary>
    public static void Append(string path, ChronicleEntry entry)
    {
        string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ');
        string players = string.Join(";", entry.Players.Select(p =>
            p.Id.ToString(CultureInfo.InvariantCulture) + ":" + Clean(p.Name).Replace(';', ' ')));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, string.Join("\t", entry.Time.ToString("R", CultureInfo.InvariantCulture),
            Clean(entry.Date), Clean(entry.Kind), Clean(entry.Id), Clean(entry.Result), players) + "\n");
    }
}
