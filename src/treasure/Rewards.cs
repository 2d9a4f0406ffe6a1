/*
 * Gives a separate reward on a find by drawing random item names from the tier's RewardPool and
 * handing each one to the Event Rewards queue, found once by reflection. Give checks the tier and
 * the pool, resolves the queue method, enqueues RewardCount items and reports whether any was
 * accepted.
 */
using System;
using System.Reflection;

namespace Treasure;

// ─────────────────────────────────── отдельная награда при находке
// Награда идёт через очередь Event Rewards (ExternalRewards.Enqueue): игрок сам
// берёт её, когда сможет. Если Event Rewards нет — награда не выдаётся, в лог
// пишется ошибка. Вещи берутся из пула RewardPool своего уровня.
internal static class Rewards
{
    private static readonly System.Random Rng = new System.Random();
    private static MethodInfo _enqueue;
    /// <summary>
    /// Set on the first lookup, so a missing queue method stays null for the rest of the process.
    /// </summary>
    private static bool _checked;

    public static bool Give(int tier, double startedAt, long playerId)
    {
        if (tier < 1 || tier > Core.Biomes.MaxTier)
            return false;

        // A space is also a separator, so an item name with a space splits into two entries.
        string[] pool = Plugin.RewardPool[tier].Value.Split(new[] { ',', ';', ' ' },
            StringSplitOptions.RemoveEmptyEntries);
        if (pool.Length == 0)
        {
            Plugin.Log.LogWarning($"Клад: награда игроку {playerId} не выдана — RewardPool уровня {tier} пуст.");
            return false;
        }

        var api = Api();
        if (api == null)
        {
            Plugin.Log.LogError($"Клад: награда игроку {playerId} не выдана — нет Event Rewards (ExternalRewards.Enqueue).");
            return false;
        }

        bool any = false;
        // A configured count below 1 still gives one item.
        int count = Math.Max(1, Plugin.RewardCount[tier].Value);
        for (int i = 1; i <= count; i++)
        {
            string item = pool[Rng.Next(pool.Length)];
            // Each item gets its own marker: startedAt 1234.9 gives "treasure:1234", then
            // "treasure:1234/2", "treasure:1234/3".
            string marker = $"treasure:{(long)startedAt}" + (i > 1 ? $"/{i}" : "");
            // Null from the queue means accepted; a string is its error text.
            string error = (string)api.Invoke(null, new object[] { playerId, item, marker });
            if (error != null)
                Plugin.Log.LogError($"Клад: награда {item} игроку {playerId} не выдана: {error}.");
            else
            {
                any = true;
                Plugin.Log.LogInfo($"Клад: игроку {playerId} поставлена награда {item} ({marker}).");
            }
        }
        // True when at least one item was queued, even if others failed.
        return any;
    }

    private static MethodInfo Api()
    {
        if (!_checked)
        {
            _checked = true;
            Type t = HarmonyLib.AccessTools.TypeByName("EventRewards.ExternalRewards");
            _enqueue = t == null ? null : HarmonyLib.AccessTools.Method(t, "Enqueue",
                new Type[] { typeof(long), typeof(string), typeof(string) }, null);
        }
        return _enqueue;
    }
}
