using System.Collections.Generic;

namespace Treasure.Core;

// ─────────────────────────────── уровни и биомы (чистая логика, без игры)
public static class Biomes
{
    // Названия биомов в игре, по порядку уровней.
    public static readonly string[] Names =
    {
        "", "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth",
    };

    // Русские названия для загадок.
    public static readonly string[] Russian =
    {
        "", "Луга", "Чёрный лес", "Болото", "Горы", "Равнины", "Туманные земли", "Пепельные земли", "Дальний Север",
    };

    // Ключ мира за босса, после которого открывается следующий уровень.
    public static readonly string[] OpeningKeys =
    {
        null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
        "defeated_goblinking", "defeated_queen", "defeated_fader",
    };

    /// <summary>
    /// This matches the last index of Names and Russian.
    /// </summary>
    public const int MaxTier = 8;

    /// <summary>Уровень биома или 0, если биом не найден.</summary>
    public static int TierOf(string biome)
    {
        for (int i = 1; i <= MaxTier; i++)
            if (string.Equals(Names[i], biome, System.StringComparison.OrdinalIgnoreCase))
                return i;
        return 0;
    }

    /// <summary>Открытый уровень по ключам убитых боссов.</summary>
    public static int OpenTier(ICollection<string> worldKeys)
    {
        // Tier 1 is always open. Tier i opens once the key at OpeningKeys[i-1] is present.
        int open = 1;
        for (int i = 2; i <= MaxTier; i++)
            if (worldKeys.Contains(OpeningKeys[i - 1]))
                open = i;
        return open;
    }

    /// <summary>Случайный уровень до меньшего из open и maxTier: вес уровня t
    /// равен t, так что чем выше — тем чаще.</summary>
    public static int PickTier(int open, int maxTier, System.Random rng)
    {
        // The cap is clamped to at least 1, so zero or negative inputs still yield tier 1.
        int cap = System.Math.Max(1, System.Math.Min(open, maxTier));
        // The weights are 1..cap. For cap 3 the total is 6, so tier 1 has a 1/6 chance, tier 2 has
        // 2/6 and tier 3 has 3/6.
        int triangle = cap * (cap + 1) / 2;
        int roll = rng.Next(triangle);
        for (int t = 1; t <= cap; t++)
        {
            roll -= t;
            if (roll < 0) return t;
        }
        return cap;
    }
}
