/*
 * Parses a config table of Prefix=name entries into an ordered list of pairs and looks up a
 * location prefab's display name by the longest matching prefix; Default holds the built-in table
 * in the same text format. Parse output is the table that NameOf takes, and problems are appended
 * to the caller's errors list rather than thrown.
 */
using System;
using System.Collections.Generic;

namespace Treasure.Core;

// ─────────────────────────────── локации: понятные имена из таблицы конфига
public static class Landmarks
{
    // Имена по умолчанию: префикс префаба = название в родительном падеже.
    public const string Default =
        "StartTemple=древнего святилища, Eikthyrnir=алтаря Эйктюра, GDKing=алтаря Древнего, Bonemass=алтаря Массы костей, " +
        "Dragonqueen=алтаря Модер, GoblinKing=алтаря Яглута, Mistlands_DvergrBossEntrance=логова Королевы, FaderLocation=алтаря Фадера, " +
        "Vendor_BlackForest=лавки Халдора, Hildir_camp=лагеря Хильдир, BogWitch=хижины ведьмы, SunkenCrypt=затопленного склепа, " +
        "Crypt=склепа, TrollCave=пещеры тролля, StoneTowerRuins=каменной башни, StoneHenge=каменного круга, ShipWreck=обломков корабля, " +
        "WoodHouse=заброшенного дома, WoodFarm=заброшенной фермы, WoodVillage=заброшенной деревни, MountainCave=горной пещеры, DrakeNest=гнезда дрейков, " +
        "AbandonedLogCabin=бревенчатой хижины, GoblinCamp=лагеря фулингов, TarPit=смоляной ямы, Mistlands_DvergrTownEntrance=поселения двергов, " +
        "Mistlands_Giant=останков великана, Mistlands_Harbour=гавани двергов, Runestone=рунного камня, Dolmen=дольмена, CharredFortress=крепости обугленных, " +
        "MorgenHole=норы моргена, Ruin=руин, BearCave=берлоги, AshlandRuins=пепельных руин, CharredRuins=обугленных руин, CharredTowerRuins=обугленной башни, " +
        "FortressRuins=руин крепости, GoblinHut=хижины фулингов, Greydwarf_camp=стоянки карликов, Grave=могилы, MountainGrave=горной могилы, " +
        "MountainWell=горного колодца, Hildir_cave=пещеры Хильдир, Hildir_crypt=склепа Хильдир, Hildir_plainsfortress=крепости Хильдир, " +
        "InfestedTree=заражённого дерева, LumberCamp=лесопилки, Mistlands_Excavation=раскопок двергов, Mistlands_GuardTower=башни двергов, " +
        "Mistlands_Lighthouse=маяка двергов, Mistlands_Statue=статуи двергов, Mistlands_Swords=мечей великана, Mistlands_Viaduct=виадука двергов, " +
        "Mistlands_RockSpire=скального шпиля, IcePond=ледяного пруда, StoneCircle=каменного круга, StoneHouse=каменного дома, StoneTower=каменной башни, " +
        "SwampHut=болотной хижины, SulfurArch=серной арки, PlaceofMystery=таинственного места, Mistlands_RoadPost=дорожного столба, " +
        "DrakeLorestone=камня дрейков";

    /// <summary>Разбор таблицы имён: через запятую, точку с запятой или перевод
    /// строки, каждая строка — Префикс=название (не разобранная уходит в errors).</summary>
    public static List<KeyValuePair<string, string>> Parse(string text, List<string> errors)
    {
        // A list rather than a dictionary keeps duplicate prefixes; NameOf then takes the longest
        // key, and among keys of equal length the first one stays, since only a strictly longer
        // key replaces it.
        var table = new List<KeyValuePair<string, string>>();
        // Null text gives an empty table. Windows line endings leave a trailing '\r' on each
        // piece, which Trim removes.
        foreach (string raw in (text ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string item = raw.Trim();
            // Pieces made only of whitespace are skipped without an error.
            if (item.Length == 0) continue;
            int eq = item.IndexOf('=');
            // eq of -1 (no '=') or 0 rejects a missing prefix, and '=' as the last character
            // rejects a missing name: "=x" and "Crypt=" both go to errors. Only the first '='
            // splits, so later ones stay in the name.
            if (eq <= 0 || eq == item.Length - 1)
            {
                errors.Add($"строка «{item}» не разобрана (нужно Префикс=название)");
                continue;
            }
            table.Add(new KeyValuePair<string, string>(item.Substring(0, eq).Trim(),
                item.Substring(eq + 1).Trim()));
        }
        return table;
    }

    /// <summary>Имя префаба по началу его названия, без учёта регистра.
    /// Побеждает самый длинный подходящий ключ.</summary>
    public static string NameOf(List<KeyValuePair<string, string>> table, string prefab)
    {
        // Null is the result when no key matches.
        string best = null;
        int len = 0;
        // Prefab "StoneTowerRuins05" matches both StoneTower (10 characters) and StoneTowerRuins
        // (15), so StoneTowerRuins wins.
        foreach (KeyValuePair<string, string> kv in table)
            if (prefab.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase) && kv.Key.Length > len)
            { best = kv.Value; len = kv.Key.Length; }
        return best;
    }
}
