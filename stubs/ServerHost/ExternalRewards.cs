// Stand-in of the Event Rewards plug-in's queue of rewards, which the treasure plug-in finds by name:
// a reward is queued for the player and printed; an item that the game doesn't have is refused.
using System;
using System.Collections.Generic;

namespace EventRewards
{
    public static class ExternalRewards
    {
        public static readonly List<(long Player, string Item, string Marker)> Queue = new List<(long, string, string)>();

        /// <summary>Null when queued, else the error.</summary>
        public static string Enqueue(long playerId, string item, string marker)
        {
            if (ObjectDB.instance.GetItemPrefab(item) == null) return "нет предмета «" + item + "»";
            Queue.Add((playerId, item, marker));
            Console.WriteLine($"награда: игроку {playerId} — {item} ({marker})");
            return null;
        }
    }
}
