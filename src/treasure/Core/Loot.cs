using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Treasure.Core;

// ─────────────────────────────── строки добычи: уровень:Предмет:от:до
public sealed class LootLine
{
    public int Tier;
    public string Item = "";
    public int Min;
    public int Max;
}

public static class Loot
{
    // Добыча по умолчанию: уровень 0 — в каждом кладе, остальные — по уровню.
    public const string Default =
        "0:Coins:200:400, 0:Ruby:2:4, 0:AmberPearl:2:5, 0:Amber:3:6, 1:DeerHide:10:20, 2:Copper:20:40, 2:Tin:20:30, 3:Iron:20:40, 3:SilverNecklace:1:2, 4:Silver:20:40, 4:SilverNecklace:2:3, 5:BlackMetal:20:40, 5:SilverNecklace:2:4, 6:Eitr:10:20, 6:SilverNecklace:3:5, 7:FlametalNew:10:20, 7:SilverNecklace:3:5";

    /// <summary>Разбор таблицы добычи: через запятую, точку с запятой или перевод
    /// строки, каждая строка — уровень:Предмет:от:до (не разобранная уходит в errors).</summary>
    public static List<LootLine> Parse(string text, List<string> errors)
    {
        var lines = new List<LootLine>();
        foreach (string raw in (text ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string item = raw.Trim();
            if (item.Length == 0) continue;
            string[] parts = item.Split(':').Select(s => s.Trim()).ToArray();
            // Tier must be 0..MaxTier, and min must be ≥1 with max ≥ min.
            if (parts.Length != 4 ||
                !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier) || tier < 0 || tier > Biomes.MaxTier ||
                parts[1] == "" ||
                !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int min) ||
                !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int max) || min < 1 || max < min)
            {
                errors.Add($"строка «{item}» не разобрана (нужно уровень:Предмет:от:до)");
                continue;
            }
            // The item name is not checked here. Unknown items are skipped when the chest is
            // filled.
            lines.Add(new LootLine { Tier = tier, Item = parts[1], Min = min, Max = max });
        }
        return lines;
    }

    /// <summary>Добыча клада нужного уровня: общие строки (0) и свои, количество
    /// из диапазона каждый раз заново.</summary>
    public static List<KeyValuePair<string, int>> Roll(List<LootLine> lines, int tier, Random rng)
    {
        return lines.Where(l => l.Tier == 0 || l.Tier == tier)
            .Select(l => new KeyValuePair<string, int>(l.Item, rng.Next(l.Min, l.Max + 1))).ToList();
    }
}
