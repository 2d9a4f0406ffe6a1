/*
 * Runs a single buried-treasure cycle per world on the server, and every change to that cycle is
 * written back to one per-world state file. Load must run first: it fixes the file path and state,
 * converts deadlines stored in world time, schedules the first hide and rebuilds riddles that
 * Riddle.IsOld flags. After that, Tick is polled. With nothing hidden, it calls TryHide once
 * NextAt has passed; with a chest hidden, it finds the chest, detects a find, expires the chest or
 * sends proximity hints. Admin commands reach Handle and reuse the same Chest, TryHide and
 * scheduling steps, while a find, an expiry or a loss all finish in End.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Elralix.Admin;
using Elralix.Clock;
using Elralix.Chronicle;
using Treasure.Core;
using BepInEx;
using UnityEngine;

namespace Treasure
{
    /// <summary>
    /// Один клад на мир: прячется, ждётся, ищется. Состояние — конфиг-файл мира; сундук клада — ZDO
    /// с Container, закапывается (просадка в землю).
    /// </summary>
    internal static class Hoard
    {
        /// <summary>
        /// Single generator shared by the tier pick, the candidate points, the test-mode player
        /// pick and the loot roll.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>Радиус мира, м.</summary>
        private const float WorldRadius = 9800f;

        /// <summary>
        /// Set by Load; Save writes here, so Load has to run before any Save.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Null until Load runs, and Handle and Status check for that. End, Command and TryHide
        /// replace the whole object instead of editing it, carrying over only NextAt and/or Last.
        /// </summary>
        private static TreasureState _state;
        /// <summary>
        /// Time.time of the next sign refresh; setting it to 0 makes the next Tick refresh the sign
        /// at once.
        /// </summary>
        private static float _nextSign;
        /// <summary>
        /// Keeps the missing-sign message to one log line per run.
        /// </summary>
        private static bool _signMissingReported;
        /// <summary>
        /// Reason for the latest postponement. It is logged only when it changes, and it is quoted
        /// in the Command reply when a hide fails. A successful hide clears it.
        /// </summary>
        private static string _lastWait = "";
        /// <summary>
        /// Last heat level told to each player id, so that ShouldTell can compare against it; End
        /// clears it.
        /// </summary>
        private static readonly Dictionary<long, int> LastLevel = new Dictionary<long, int>();
        /// <summary>
        /// World.Now time of the last hint sent to each player id, used for the cooldown; End
        /// clears it.
        /// </summary>
        private static readonly Dictionary<long, double> LastTold = new Dictionary<long, double>();

        public static void Load()
        {
            // State files live in their own folder under the config path, and that folder is
            // created if it is missing.
            string dir = Path.Combine(Paths.ConfigPath, "elralix.Treasure");
            Directory.CreateDirectory(dir);
            // Removes invalid file-name characters from the world name, so "My:World" becomes
            // "MyWorld.treasure".
            string safe = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _path = Path.Combine(dir, safe + ".treasure");
            // Without a file, the cycle starts from a fresh state, which counts as never
            // scheduled.
            _state = File.Exists(_path) ? TreasureState.Parse(File.ReadAllText(_path)) : new TreasureState();
            // Сроки, записанные во времени мира, переводятся на реальное время.
            if (RealClock.IsWorldTime(_state.NextAt) || RealClock.IsWorldTime(_state.ExpiresAt))
            {
                // Both clocks are read once, so that both deadlines are converted with the same
                // pair of readings.
                double wasWorld = ZNet.instance.GetTimeSeconds(), wasClock = RealClock.Now;
                _state.NextAt = RealClock.FromWorld(_state.NextAt, wasWorld, wasClock);
                _state.ExpiresAt = RealClock.FromWorld(_state.ExpiresAt, wasWorld, wasClock);
                Save();
                Plugin.Log.LogInfo("Клад: сроки переведены на реальное время.");
            }
            // A NextAt of zero or less means nothing was ever scheduled. The first hide then waits
            // FirstDelayHours, with a floor of 0.01 h (36 s), so the default of 1 gives now +
            // 3600.
            double now = World.Now;
            if (_state.NextAt <= 0)
            {
                _state.NextAt = now + Math.Max(0.01, Plugin.FirstDelayHours.Value) * 3600;
                Save();
            }
            if (_state.Active && Riddle.IsOld(_state.Riddle))
            {
                // Загадка, сложенная прежней версией, складывается заново по ориентиру у сундука.
                Vector3 chest = new Vector3((float)_state.X, (float)_state.Y, (float)_state.Z);
                // The old text is kept only for the log line below.
                string oldRiddle = _state.Riddle;
                string lm; Vector3 at;
                // If no landmark lies within LandmarkRadius of the chest, the riddle is built
                // without one.
                _state.Riddle = World.Landmark(chest, Plugin.LandmarkRadius.Value, Plugin.LandmarkTable, out lm, out at)
                    ? Riddle.Text(_state.Tier, lm, at.x, at.z, chest.x, chest.z)
                    : Riddle.Text(_state.Tier, null, 0, 0, chest.x, chest.z);
                Save();
                Plugin.Log.LogInfo("Клад: загадка дополнена — «" + oldRiddle + "» → «" + _state.Riddle + "».");
            }
            // Only the first 60 unnamed locations are logged, so that the line stays bounded.
            List<string> unnamed = World.UnnamedLocations(Plugin.LandmarkTable);
            Plugin.Log.LogInfo(string.Format("Клад: ориентиров в таблице {0}, строк добычи {1}; ",
                Plugin.LandmarkTable.Count, Plugin.LootLines.Count) + string.Format("локации мира без названия ({0}): {1}.",
                unnamed.Count, string.Join(", ", unnamed.Take(60))));
            // Time left is shown in days while a chest is hidden, and in hours until the next hide
            // otherwise.
            Plugin.Log.LogInfo(_state.Active
                ? string.Format("Клад: спрятан ({0}), «{1}», осталось {2:0.#} дн.",
                    Biomes.Names[_state.Tier], _state.Riddle, (_state.ExpiresAt - now) / 86400)
                : string.Format("Клад: следующий через {0:0.#} ч.", (_state.NextAt - now) / 3600));
        }

        private static void Save()
        {
            // Rewrites the whole file each time.
            File.WriteAllText(_path, _state.Serialize());
        }

        public static void Tick()
        {
            // A single time reading is used for every check in this tick.
            double now = World.Now;
            // The sign is refreshed every 10 s of Time.time, whether or not a chest is hidden.
            if (Time.time >= _nextSign)
            {
                _nextSign = Time.time + 10;
                UpdateSign(now);
            }
            if (!_state.Active)
            {
                // If TryHide fails, it pushes NextAt forward through Wait, so retries are spaced
                // out rather than made every tick.
                if (now >= _state.NextAt) TryHide(now);
                return;
            }
            // Chest can also find the chest again by its position and re-save its id.
            ZDO chestZdo = Chest();
            if (chestZdo == null)
            {
                // Сундук исчез, а мы не трогали — что-то из админской стороны. Сбрасываем цикл.
                Plugin.Log.LogWarning("Клад: сундука клада больше нет в мире (убран не модом) — клад пропал.");
                // A lost chest ends the cycle just as an expiry does, and the next hide is
                // scheduled IntervalDays ahead.
                End(now, "Клад пропал. Новый — через неделю.", "Клад пропал · " + Today());
                return;
            }
            // The chest counts as touched when it is marked in use or when its item bytes no
            // longer hash to the Sig saved at hiding. It counts as found only if World.Finder
            // names a player; otherwise the tick goes on to the expiry check.
            if (chestZdo.GetInt(ZDOVars.s_inUse) == 1 || Signature(World.Items(chestZdo)) != _state.Sig)
            {
                long playerId; string name; long peer;
                if (World.Finder(chestZdo, out playerId, out name, out peer))
                {
                    Found(now, playerId, name, peer);
                    return;
                }
            }
            // Expiry is checked after the find check, so a chest opened in its last tick still
            // counts as found.
            if (now >= _state.ExpiresAt)
            {
                World.Destroy(chestZdo);
                Plugin.Log.LogInfo("Клад: срок вышел, клад не найден — сундук убран.");
                End(now, "Клад так и не нашли — он пропал.", "Не найден · " + Today());
                return;
            }
            // Hints measure distance to the stored chest position, which lies ChestDepth below the
            // surface.
            Heat(now, new Vector3((float)_state.X, (float)_state.Y, (float)_state.Z));
        }

        private static string Tag(double hiddenAt)
        {
            // The chest label is the hide time cut to whole seconds as an invariant string, so
            // 12345.9 becomes "12345". It is written into the chest when it is created and
            // compared whenever the chest is looked up.
            return ((long)hiddenAt).ToString(CultureInfo.InvariantCulture);
        }

        private static ZDO Chest()
        {
            // The stored id is accepted only if that object still carries this hide's label.
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(_state.ChestUser, _state.ChestId));
            if (z != null && z.GetString(World.TagKey, "") == Tag(_state.HiddenAt)) return z;
            Vector3 p = new Vector3((float)_state.X, (float)_state.Y, (float)_state.Z);
            // As a fallback, the code looks for a labelled chest within 1 m of the stored point,
            // then for any chest of the configured prefab at that point. A match has its id
            // stored, gets the label if it lacks one, and is saved.
            z = World.Tagged(p, 1, World.TagKey, Tag(_state.HiddenAt)).FirstOrDefault() ?? World.ChestAt(p, Plugin.ChestPrefab.Value);
            if (z != null)
            {
                _state.ChestUser = z.m_uid.UserID;
                _state.ChestId = z.m_uid.ID;
                if (z.GetString(World.TagKey, "") == "") z.Set(World.TagKey, Tag(_state.HiddenAt));
                Save();
                Plugin.Log.LogInfo(string.Format("Клад: сундук найден на месте после перезапуска ({0}).", z.m_uid));
            }
            return z;
        }

        /// <summary>Файл-команда: строка из файла идёт через тот же разбор, что команды консоли с сервера.</summary>
        public static void CheckCommand()
        {
            // The file is deleted right after reading, so each command line runs once. If the read
            // or the delete throws, the command is not run.
            string file = Path.Combine(Paths.ConfigPath, "elralix.Treasure.command");
            if (!File.Exists(file)) return;
            string line;
            try { line = File.ReadAllText(file).Trim(); File.Delete(file); }
            catch (Exception e) { Plugin.Log.LogWarning("Клад: файл команды не прочитан: " + e.Message); return; }
            Plugin.Log.LogInfo("Клад: команда «" + line + "».");
            // Newlines in the reply are flattened to "; " so that it fits on one log line.
            Plugin.Log.LogInfo("Клад: " + Handle(line, "файл команд", "").Replace("\n", "; "));
        }

        /// <summary>Глаголы команд клада.</summary>
        internal static readonly string[] Verbs = { "status", "help", "hide", "rehide", "remove" };

        /// <summary>Справка по командам клада.</summary>
        private const string HelpText = "status — спрятан ли клад, где сундук, загадка, когда следующий\n"
            + "hide — спрятать клад сейчас, если его нет\n"
            + "rehide — убрать текущий клад и сразу спрятать новый\n"
            + "remove — тихо убрать клад; следующий через IntervalDays";

        /// <summary>Разбор команды клада; ответ — строка для администратора (см. <see cref="AdminChannel"/>).</summary>
        public static string Handle(string line, string admin, string adminId)
        {
            // help and status always answer. The three changing verbs are refused while the module
            // is disabled, and they still need a loaded state.
            AdminCommand cmd = AdminCommand.Parse(line);
            switch (cmd.Verb)
            {
                case "help":
                    return HelpText;
                case "status":
                    return Status();
                case "hide":
                case "rehide":
                case "remove":
                    if (!Plugin.Enabled.Value) return "модуль выключен в настройках (Enabled = false)";
                    break;
                default:
                    return AdminProtocol.Unknown(cmd.Verb, Verbs);
            }
            if (_state == null) return "клад ещё не запущен: мир загружается";
            return Command(cmd.Verb);
        }

        private static string Status()
        {
            // A disabled module still reports the state, with a prefix added.
            string off = Plugin.Enabled.Value ? "" : "выключен в настройках; ";
            if (_state == null) return Plugin.Enabled.Value ? "клад ещё не запущен: мир загружается" : "модуль выключен в настройках (Enabled = false)";
            double now = World.Now;
            if (_state.Active)
            {
                Vector3 p = new Vector3((float)_state.X, (float)_state.Y, (float)_state.Z);
                // Remaining days are clamped at zero, so an overdue expiry shows as 0.
                return string.Format("{0}спрятан ({1}), сундук в {2}, пропадёт через {3:0.#} дн.\n", off,
                    Biomes.Names[_state.Tier], Round(p), Math.Max(0, (_state.ExpiresAt - now) / 86400))
                    + "загадка: " + _state.Riddle;
            }
            string s = string.Format("{0}не спрятан; следующий через {1:0.#} ч", off,
                Math.Max(0, (_state.NextAt - now) / 3600));
            // An empty Last means no cycle has ended yet.
            return _state.Last == "" ? s : s + "\nпрошлый: " + _state.Last;
        }

        private static string Command(string verb)
        {
            double now = World.Now;
            // hide never replaces a live chest; only rehide does.
            if (verb == "hide" && _state.Active) return "клад уже спрятан — для нового используйте rehide";
            string was = "";
            // rehide and remove both destroy the chest and reset the state, keeping Last and
            // putting NextAt IntervalDays ahead. remove stops there, while rehide goes on to hide
            // at once.
            if (verb == "rehide" || verb == "remove")
            {
                if (_state.Active)
                {
                    ZDO z = Chest();
                    if (z != null) World.Destroy(z);
                    was = z != null ? "сундук удалён" : "сундука не было";
                    Plugin.Log.LogInfo("Клад: прежний клад убран по команде (" + was + ").");
                }
                else was = "клада не было";
                // Итог прошлого клада сохраняется.
                _state = new TreasureState
                {
                    NextAt = now + Math.Max(0.01, Plugin.IntervalDays.Value) * 86400,
                    Last = _state.Last
                };
                Save();
                // Makes the next Tick redraw the sign with the new state.
                _nextSign = 0;
                if (verb == "remove")
                    return string.Format("клад убран ({0}); следующий через {1:0.##} дн.", was, Plugin.IntervalDays.Value);
            }
            // For rehide this is the schedule just set; for hide it is the existing schedule.
            double scheduled = _state.NextAt;
            TryHide(now);
            if (!_state.Active)
            {
                // Не вышло — расписание прежнее.
                _state.NextAt = scheduled;
                Save();
                return "клад не спрятан: " + _lastWait + "; следующий — по расписанию"
                    + (was != "" ? " (прежний: " + was + ")" : "");
            }
            Vector3 pos = new Vector3((float)_state.X, (float)_state.Y, (float)_state.Z);
            return "спрятан (" + Biomes.Names[_state.Tier] + "), сундук в " + Round(pos) + "\nзагадка: " + _state.Riddle;
        }

        private static void Heat(double now, Vector3 pos)
        {
            // Players with id 0 are skipped, because the per-player maps are keyed by id.
            foreach (World.PlayerInfo p in World.Players().Where(p => p.PlayerId != 0))
            {
                // The level comes from horizontal distance only, compared against the Warm, Hot
                // and Close radii.
                int level = Core.Heat.Level(World.DistanceXZ(p.Pos, pos),
                    Plugin.WarmRadius.Value, Plugin.HotRadius.Value, Plugin.CloseRadius.Value);
                // A player with no entry yet reads as level 0 and last time 0.
                int was; LastLevel.TryGetValue(p.PlayerId, out was);
                double last; LastTold.TryGetValue(p.PlayerId, out last);
                // ShouldTell weighs the new level, the previous level, the time of the last hint
                // and the cooldown.
                if (Core.Heat.ShouldTell(level, was, now, last, Plugin.HeatCooldownSeconds.Value))
                {
                    World.Message(p.Peer.m_uid, Core.Heat.Texts[level]);
                    LastTold[p.PlayerId] = now;
                }
                // The level is stored even when no message was sent, so the next comparison uses
                // the current level.
                LastLevel[p.PlayerId] = level;
            }
        }

        private static void Found(double now, long playerId, string name, long peerUid)
        {
            // The reward tier is the latest biome opened by the world's global keys, not the tier
            // of the chest.
            int tier = Biomes.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            bool ok = Rewards.Give(tier, _state.HiddenAt, playerId);
            Plugin.Log.LogInfo(string.Format("Клад: найден — {0} ({1}), уровень наград {2}{3}.",
                name, playerId, tier, ok ? ", награды поставлены" : ", наград нет"));
            // Only the finder is told privately when rewards fail; the public announcement goes
            // out regardless.
            if (!ok) World.Message(peerUid, "Клад ваш! Награду выдать не удалось — сообщите администратору.");
            WriteChronicle(now, playerId, name);
            End(now, "Клад найден: " + name + "!", "Найден: " + name + " · " + Today());
        }

        private static void End(double now, string message, string last)
        {
            // Announces both on screen and in chat.
            World.MessageAll(message);
            World.Chat(message);
            _state = new TreasureState
            {
                NextAt = now + Math.Max(0.01, Plugin.IntervalDays.Value) * 86400,
                Last = last
            };
            // Hint history is dropped so that the next chest starts every player at level 0.
            LastLevel.Clear();
            LastTold.Clear();
            Save();
            // Makes the next Tick redraw the sign.
            _nextSign = 0;
            Plugin.Log.LogInfo(string.Format("Клад: следующий через {0:0.##} дн.", Plugin.IntervalDays.Value));
        }

        /// <summary>
        /// Табличка Чертога славы: либо загадка, либо «новый клад скоро / через N дн.» (прошлый — строчкой выше).
        /// </summary>
        private static void UpdateSign(double now)
        {
            ZDO sign = World.HintSign();
            if (sign == null)
            {
                if (!_signMissingReported)
                {
                    _signMissingReported = true;
                    Plugin.Log.LogInfo("Клад: табличка Чертога славы (Portal Hall 0.2.0+, роль treasure.sign) не найдена — загадка только в чате.");
                }
                return;
            }
            string text;
            if (_state.Active) text = Riddle.ForSign(_state.Riddle);
            else
            {
                // Обратный отсчёт по тем же часам, что и расписание клада (World.Now).
                double left = Math.Max(0, (_state.NextAt - now) / 86400);
                string next = left < 1 ? "Новый клад — скоро" : string.Format("Новый клад — через {0:0} дн.", Math.Ceiling(left));
                // The last result is shown above the countdown when there is one.
                text = _state.Last != "" ? _state.Last + "\n" + next : next;
            }
            World.SetSign(sign, text);
        }

        private static void Wait(double now, double seconds, string why)
        {
            // Reschedules the next attempt to now + seconds; only a reason different from the last
            // one is logged.
            _state.NextAt = now + seconds;
            if (why != _lastWait)
            {
                _lastWait = why;
                Plugin.Log.LogInfo("Клад: откладывается — " + why + ".");
            }
        }

        private static void TryHide(double now)
        {
            // The tier is picked from the open biomes, capped by MaxBiomeTier.
            int open = Biomes.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            int tier = Biomes.PickTier(open, Plugin.MaxBiomeTier.Value, Rng);

            List<World.PlayerInfo> players = World.Players();
            Vector3 anchor = Vector3.zero; string landmark = null; Vector3 landmarkPos = Vector3.zero;
            bool placed = false;
            Vector3 center = Vector3.zero;
            float radius = WorldRadius;
            // In test mode the search circle is centred on a random player in the game, and with
            // no players the attempt is retried in 60 s.
            if (Plugin.SearchRadius.Value > 0)
            {
                // Испытательный режим: прятать вблизи от игрока.
                if (players.Count == 0) { Wait(now, 60, "нет игроков (SearchRadius > 0)"); return; }
                center = players[Rng.Next(players.Count)].Pos;
                radius = Plugin.SearchRadius.Value;
            }
            // Makes up to 4000 random points, stopping at the first that passes every filter.
            for (int attempt = 0; attempt < 4000 && !placed; attempt++)
            {
                // Равновероятно по площади круга, с центра мира или от игрока.
                double r = radius * Math.Sqrt(Rng.NextDouble());
                double ang = Rng.NextDouble() * 2 * Math.PI;
                Vector3 p = new Vector3(center.x + (float)(r * Math.Cos(ang)), 0f, center.z + (float)(r * Math.Sin(ang)));
                int pt = Biomes.TierOf(World.BiomeAt(p));
                // Test mode accepts any tier from 1 up to min(open, MaxBiomeTier); normal mode
                // requires the exact tier picked.
                if (Plugin.SearchRadius.Value > 0
                    ? pt < 1 || pt > Math.Min(open, Plugin.MaxBiomeTier.Value)
                    : pt != tier) continue;
                float surface;
                // Points must be dry land, and the surface height found there becomes y.
                if (!World.DryLand(p.x, p.z, out surface)) continue;
                p.y = surface;

                // Rejects points closer than PlayerClearance to any player, and points that
                // World.NearPlayerThings or World.NearTrial flags.
                if (players.Any(o => World.DistanceXZ(o.Pos, p) < Plugin.PlayerClearance.Value)) continue;
                if (World.NearPlayerThings(p) || World.NearTrial(p)) continue;
                // For the first 3000 attempts a landmark within LandmarkRadius is required;
                // attempts 3000–3999 accept points without one.
                if (!World.Landmark(p, Plugin.LandmarkRadius.Value, Plugin.LandmarkTable, out landmark, out landmarkPos)
                    && attempt < 3000) continue; // после 3000 попыток — прятать и без ориентира

                anchor = p;
                // In test mode the tier actually used is the tier of the chosen point.
                tier = pt;
                placed = true;
            }
            if (!placed)
            {
                // If no place is found, the next try comes in 600 s.
                Wait(now, 600, "не нашлось места в биоме " + Biomes.Names[tier]);
                return;
            }

            // Содержимое кладётся при создании сундука.
            List<KeyValuePair<string, int>> contents = Loot.Roll(Plugin.LootLines, tier, Rng);
            // The chest sits ChestDepth below the surface, and a negative setting is clamped to 0.
            Vector3 chest = anchor + Vector3.down * Mathf.Max(0f, Plugin.ChestDepth.Value);
            // The chest is labelled with this hide time, which Chest later matches through
            // Tag(HiddenAt).
            ZDO chestZdo = World.CreateChest(Plugin.ChestPrefab.Value, chest, contents, Tag(now), out int placedCount);
            if (chestZdo == null)
            {
                // If CreateChest returns null, the next try waits an hour.
                Wait(now, 3600, "префаб " + Plugin.ChestPrefab.Value + " не сундук");
                return;
            }
            // The riddle points to the surface point above the chest, not to the buried chest
            // position.
            string riddle = landmark != null
                ? Riddle.Text(tier, landmark, landmarkPos.x, landmarkPos.z, anchor.x, anchor.z)
                : Riddle.Text(tier, null, 0f, 0f, anchor.x, anchor.z);

            // The signature of the items, taken straight after creation, is the baseline that Tick
            // compares against to detect a find. The expiry is LifetimeDays ahead, with a floor of
            // 0.01 day.
            _state = new TreasureState
            {
                NextAt = _state.NextAt,
                Active = true,
                ChestUser = chestZdo.m_uid.UserID,
                ChestId = chestZdo.m_uid.ID,
                X = chest.x, Y = chest.y, Z = chest.z,
                Tier = tier,
                HiddenAt = now,
                ExpiresAt = now + Math.Max(0.01, Plugin.LifetimeDays.Value) * 86400,
                Riddle = riddle,
                Sig = Signature(World.Items(chestZdo)),
                Last = _state.Last
            };
            // Clears the wait reason so that a later failure is logged again.
            _lastWait = "";
            Save();
            _nextSign = 0;
            Plugin.Log.LogInfo(string.Format("Клад: спрятан в {0} ({1}), предметов {2} ({3}); ",
                Round(chest), Biomes.Names[tier], placedCount,
                string.Join(", ", contents.Select(l => l.Key + "×" + l.Value)))
                + "загадка «" + riddle + "»" + (landmark != null
                    ? string.Format(", ориентир в {0} ({1:0} м).", Round(landmarkPos), World.DistanceXZ(landmarkPos, anchor))
                    : "."));
            World.MessageAll("Спрятан новый клад! Загадка — в чате и в Чертоге славы.");
            World.Chat("Загадка клада: " + Riddle.ForChat(riddle) + ".");
        }

        /// <summary>Клад найден: запись в летопись.</summary>
        private static void WriteChronicle(double now, long playerId, string name)
        {
            // Failures here only produce a warning, so Found still goes on to End.
            try
            {
                // Time is world seconds, while Date is the UTC calendar day.
                ChronicleEntry entry = new ChronicleEntry
                {
                    Time = ZNet.instance.GetTimeSeconds(),
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "treasure", Id = Biomes.Names[_state.Tier], Result = "victory",
                    Players = new List<ChroniclePlayer> { new ChroniclePlayer(playerId, name) }
                };
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Клад: летопись не записана: " + e.Message); }
        }

        /// <summary>
        /// FNV-1a по байтам предметов сундука; строка — длина и хэш.
        /// </summary>
        private static string Signature(byte[] bytes)
        {
            // A null item array hashes to the fixed string "0:0".
            if (bytes == null) return "0:0";
            unchecked
            {
                // 32-bit FNV-1a offset basis (0x811c9dc5) and prime; unchecked lets the
                // multiplication wrap modulo 2^32. An empty array gives "0:811c9dc5".
                uint h = 2166136261;
                foreach (byte b in bytes) h = (h ^ b) * 16777619;
                return bytes.Length.ToString(CultureInfo.InvariantCulture) + ":" + h.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Day and month, used in the Last line shown on the sign and in status.
        /// </summary>
        private static string Today()
        {
            // Локальные сутки сервера.
            return DateTime.Now.ToString("dd.MM", CultureInfo.InvariantCulture);
        }

        private static string Round(Vector3 p)
        {
            // Coordinates rounded to whole metres for log and admin output.
            return string.Format("({0:0}, {1:0}, {2:0})", p.x, p.y, p.z);
        }
    }
}
