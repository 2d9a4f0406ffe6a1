/*
 * Sets up the treasure settings, registers the treasure admin commands and drives Hoard on the
 * server. Awake only binds configuration and registers with AdminChannel. On the first Update
 * where this process is the server and the world systems exist, Update parses the loot and
 * landmark text and calls Hoard.Load. After that, once a second, it runs the command-file check
 * and then Hoard.Tick, and any exception is logged so that the next second tries again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Treasure.Core;
using UnityEngine;

namespace Treasure
{
    /// <summary>
    /// Клад — один на мир, раз в неделю. Прячется на суше одного из открытых биомов, сундук закопан в грунт;
    /// загадка и «холодно-горячо» — по ориентиру мира (сооружение, гробница, руины, ...). Найден — награды Event
    /// Rewards по уровню, запись в летописи, кто нашёл — в чате; не найден — пропал, новый через неделю.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin id; it is the same string Hoard uses for its config folder and command-file name.
        /// </summary>
        public const string Guid = "elralix.Treasure";
        public const string Name = "Treasure";
        public const string Version = "0.1.6";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> IntervalDays;
        internal static ConfigEntry<float> LifetimeDays;
        internal static ConfigEntry<float> FirstDelayHours;
        internal static ConfigEntry<string> ChestPrefab;
        internal static ConfigEntry<float> ChestDepth;
        internal static ConfigEntry<int> MaxBiomeTier;
        internal static ConfigEntry<float> LandmarkRadius;
        internal static ConfigEntry<float> PlayerClearance;
        internal static ConfigEntry<float> SearchRadius;
        internal static ConfigEntry<float> WarmRadius;
        internal static ConfigEntry<float> HotRadius;
        internal static ConfigEntry<float> CloseRadius;
        internal static ConfigEntry<float> HeatCooldownSeconds;
        internal static ConfigEntry<string> LootText;
        internal static ConfigEntry<string> LandmarksText;
        /// <summary>Пулы наград нашедшему по уровням биома.</summary>
        internal static readonly ConfigEntry<string>[] RewardPool = new ConfigEntry<string>[Biomes.MaxTier + 1];
        internal static readonly ConfigEntry<int>[] RewardCount = new ConfigEntry<int>[Biomes.MaxTier + 1];

        /// <summary>
        /// Parsed from LootText on first start; empty until then.
        /// </summary>
        internal static List<LootLine> LootLines = new List<LootLine>();
        /// <summary>
        /// Landmark pairs parsed from LandmarksText on first start; empty until then.
        /// </summary>
        internal static List<KeyValuePair<string, string>> LandmarkTable = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Time.time before which Update skips the work, giving one pass per second.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Set before parsing and Load, so the start-up step runs at most once per process even if
        /// it throws.
        /// </summary>
        private bool _started;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Клады.");
            IntervalDays = Config.Bind("General", "IntervalDays", 7f, "Через сколько дней (работы сервера) после находки или пропажи прячется новый клад.");
            LifetimeDays = Config.Bind("General", "LifetimeDays", 7f, "Сколько дней клад ждёт; не найден — пропадает.");
            FirstDelayHours = Config.Bind("General", "FirstDelayHours", 1f, "Через сколько часов после первого запуска мода прячется первый клад.");
            ChestPrefab = Config.Bind("General", "ChestPrefab", "TreasureChest_meadows_buried", "Сундук клада (префаб с Container; закопанный клад игры виден Вишбону).");
            ChestDepth = Config.Bind("General", "ChestDepth", 0.3f, "Насколько сундук ниже поверхности земли, м.");
            MaxBiomeTier = Config.Bind("General", "MaxBiomeTier", 7, "Самый поздний биом для клада (1 Луга … 7 Пепельные земли); выбирается из открытых, поздние чаще.");
            LandmarkRadius = Config.Bind("General", "LandmarkRadius", 600f, "Ориентир для загадки ищется в этом радиусе от клада, м; нет — «от центра мира».");
            PlayerClearance = Config.Bind("General", "PlayerClearance", 300f, "Клад не прячется ближе этого к игрокам, м.");
            SearchRadius = Config.Bind("General", "SearchRadius", 0f, "0 — клад прячется по всему миру; больше 0 — не дальше этого от случайного игрока в игре, м (для проверок).");
            WarmRadius = Config.Bind("Heat", "WarmRadius", 300f, "«Тепло», м.");
            HotRadius = Config.Bind("Heat", "HotRadius", 100f, "«Горячо», м.");
            CloseRadius = Config.Bind("Heat", "CloseRadius", 30f, "«Совсем рядом», м.");
            HeatCooldownSeconds = Config.Bind("Heat", "CooldownSeconds", 30f, "Не чаще раза в столько секунд на игрока (если не стало ближе).");
            // Each entry takes the form tier:item:min:max; tier 0 lines go into every chest.
            LootText = Config.Bind("Loot", "Items", Loot.Default, "уровень:Предмет:от:до через запятую; уровень 0 — в любом кладе, N — в кладе биома уровня N.");
            LandmarksText = Config.Bind("Riddle", "Landmarks", Landmarks.Default, "ПрефиксЛокации=название в родительном падеже («от склепа») через запятую.");
            // Each tier gets its own Tier1…TierN section with a reward pool and a reward count.
            for (int tier = 1; tier <= Biomes.MaxTier; tier++)
            {
                RewardPool[tier] = Config.Bind("Tier" + tier, "RewardPool", "", "Награды Event Rewards нашедшему клад этого уровня (уровень — самый поздний открытый биом) через запятую.");
                RewardCount[tier] = Config.Bind("Tier" + tier, "RewardCount", 2, "Наград нашедшему.");
            }
            // Hoard.Verbs and Hoard.Handle serve the console channel, and CheckCommand sends the
            // file command to the same Handle.
            Elralix.Admin.AdminChannel.Register("treasure", Hoard.Verbs, Hoard.Handle, Log);
            Log.LogInfo("Treasure " + Version + " загружен.");
        }

        private void Update()
        {
            // Polled every frame, before the gate below, so admin replies go out even when the
            // module is off or the world is not ready.
            Elralix.Admin.AdminChannel.Tick();
            // The work is skipped on clients, while disabled, and until all the world systems
            // Hoard uses exist.
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null || ObjectDB.instance == null || WorldGenerator.instance == null
                || Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            try
            {
                if (!_started)
                {
                    _started = true;
                    List<string> issues = new List<string>();
                    // Parse problems are collected and logged as warnings, and whatever did parse
                    // is still used.
                    LootLines = Loot.Parse(LootText.Value, issues);
                    LandmarkTable = Landmarks.Parse(LandmarksText.Value, issues);
                    issues.ForEach(i => Log.LogWarning("Клад: настройки — " + i));
                    Hoard.Load();
                }
                // A command file is handled before Tick, so its effect shows in the same pass.
                Hoard.CheckCommand();
                Hoard.Tick();
            }
            catch (Exception e) { Log.LogError("Клад: ошибка: " + e); }
        }
    }
}
