/*
 * Drives the treasure plug-in end to end through Host. Each test builds a fresh server folder and
 * may seed the config file (via Cfg) or the state file first. It then sends console lines through
 * Do and Tick and checks the printed output, the state file read back through State, and the
 * objects in the world. Host.Hide is the shared setup: it places two locations, opens the second
 * biome key, joins admin Ann at 4000,4000 and has her run the hide command. A restart is quit
 * followed by Start on the same folder, so what one run saves is what the next one loads. Tests
 * run one at a time because Host swaps the process-wide Console.Out.
 */
using System;
using System.IO;
using System.Linq;
using EventRewards;
using Treasure;
using Treasure.Core;
using UnityEngine;
using Xunit;

/// <summary>The plug-in's jobs, run through the server host as a user would.</summary>
public class JobTests
{
    /// <summary>
    /// Builds one INI section with one key, ending in a newline so that several calls can be joined
    /// into one config text; Cfg("General", "FirstDelayHours", "2") gives
    /// "[General]\nFirstDelayHours = 2\n".
    /// </summary>
    private static string Cfg(string section, string key, string value) => $"[{section}]\n{key} = {value}\n";

    [Fact]
    public void Load_WritesEverySettingAndRegistersTheAdminCommand()
    {
        // No cfg is passed, so every section checked below must have been written by the plug-in
        // itself on load.
        using var h = new Host();
        // The load banner is matched literally, version number included.
        Assert.Contains("Treasure 0.1.6 загружен.", h.Output);
        string cfg = File.ReadAllText(Path.Combine(h.Dir, "BepInEx", "config", "elralix.Treasure.cfg"));
        // Expects General, Heat, Loot and Riddle plus Tier1 through Tier8.
        foreach (string section in new[] { "General", "Heat", "Loot", "Riddle" }.Concat(Enumerable.Range(1, 8).Select(t => "Tier" + t)))
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("treasure", Terminal.Commands.Keys);
    }

    [Fact]
    public void Start_ParsesTablesAndSchedulesTheFirstTreasure()
    {
        // The tier-9 loot line is reported and dropped while the tier-0 line is kept, which leaves
        // exactly one parsed loot line.
        using var h = new Host(Cfg("Loot", "Items", "9:Coins:1:2, 0:Ruby:1:2") + Cfg("General", "FirstDelayHours", "2"));
        Assert.Contains("Клад: настройки — строка «9:Coins:1:2» не разобрана", h.Output);
        // FirstDelayHours 2 puts NextAt 7200 s after the moment of start; by the time this runs
        // World.Now has moved on, so up to 60 s less is accepted.
        Assert.InRange(h.State.NextAt - World.Now, 2 * 3600 - 60, 2 * 3600);
        Assert.False(h.State.Active);
        Assert.Single(Plugin.LootLines);
    }

    [Fact]
    public void Start_MovesWorldTimeDeadlinesAndRebuildsOldRiddles()
    {
        // A small next value such as 5000 counts as world time and is converted as realNow + (5000
        // − game seconds), so the gap is 5000 minus the game's elapsed seconds, with 10 s of
        // slack.
        using (var h = new Host(state: "next\t5000\n"))
            Assert.InRange(h.State.NextAt - World.Now, 5000 - ZNet.instance.GetTimeSeconds() - 10, 5000);
        // A riddle with no distance from the centre counts as old and is rebuilt from pos 100,100:
        // √(100² + 100²) ≈ 141 m rounds to 0,1 km, and x and z both positive give north-east.
        using (var h = new Host(state: "next\t0\nchest\t5:7\npos\t100 40 100\ntier\t1\nhidden\t100\nexpires\t5000\nriddle\tЛуга: рядом\nsig\t0:0\n"))
        {
            Assert.Contains("сроки переведены на реальное время", h.Output);
            Assert.Contains("загадка дополнена — «Луга: рядом» → «Луга: 0,1 км к северо-востоку от центра».", h.Output);
        }
    }

    [Fact]
    public void Start_ListsLocationsWithoutAName()
    {
        using var h = new Host();
        // Crypt2 matches the Crypt landmark prefix and Foo1 matches nothing, so after quit and
        // Start only Foo1 is listed as unnamed.
        h.Do("location Foo1 500 500", "location Crypt2 900 300", "quit");
        h.Start();
        Assert.Contains("локации мира без названия (1): Foo1.", h.Output);
    }

    [Fact]
    public void Hide_BuriesAChestOnDryLandFarFromPlayersAndAnnouncesIt()
    {
        using var h = new Host();
        TreasureState s = h.Hide();
        string said = h.Output;
        Assert.True(s.Active);
        // Only the first boss key is open, so the tier drawn must be one of the first two biomes.
        Assert.Contains(Biomes.Names[s.Tier], new[] { "Meadows", "BlackForest" });
        Assert.True(World.DryLand((float)s.X, (float)s.Z, out float surface));
        // The chest sits 0.3 below the surface height that DryLand reports for its x and z,
        // compared to three decimals.
        Assert.Equal(surface - 0.3, s.Y, 3);
        // Ann stands at 4000,4000, and the chest must be at least 300 m from her on the ground
        // plane.
        Assert.True(Math.Sqrt((s.X - 4000) * (s.X - 4000) + (s.Z - 4000) * (s.Z - 4000)) >= 300);
        ZDO chest = ZDOMan.instance.GetZDO(new ZDOID(s.ChestUser, s.ChestId));
        // The chest carries HiddenAt as a whole number under World.TagKey; restart lookups fall
        // back on this tag when the stored id fails.
        Assert.Equal(((long)s.HiddenAt).ToString(), chest.GetString(World.TagKey, ""));
        Assert.NotNull(World.Items(chest));
        Assert.Contains($"консоль Ann: treasure: спрятан ({Biomes.Names[s.Tier]}), сундук в", said);
        Assert.Contains("экран всем: Спрятан новый клад!", said);
        Assert.Contains("чат Клад: Загадка клада: " + Riddle.ForChat(s.Riddle), said);
        Assert.Contains(" от центра", s.Riddle);
    }

    [Fact]
    public void Hide_IsScheduledByItself()
    {
        // With FirstDelayHours 0, the first tick after start still leaves nothing hidden.
        using var h = new Host(Cfg("General", "FirstDelayHours", "0"));
        h.Tick();
        Assert.False(h.State.Active);
        // A next value of 1 is world time, so it converts to a moment already past, and the tick
        // in Start hides a treasure with no command given.
        File.WriteAllText(h.StatePath, "next\t1\n");
        h.Start();
        Assert.True(h.State.Active);
    }

    [Fact]
    public void HotCold_TellsNearPlayersByLevelAndCooldown()
    {
        using var h = new Host();
        TreasureState s = h.Hide();
        // Shifts only x by d and formats both numbers with the invariant culture, so the console
        // line always uses dots.
        string At(double d) => $"{(s.X + d).ToString(System.Globalization.CultureInfo.InvariantCulture)} {s.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        // Hot joins 250 m west of the chest; Far is thousands of metres away and must never hear
        // anything.
        h.Do("join Hot " + At(-250), "join Far 4000 -4000");
        // The Far move's output holds no message for Hot, because Hot's level has not changed
        // since the warm notice on joining.
        string said = h.Do("move Far 4000 -4001");
        Assert.Contains("экран Hot: Клад: тепло…", h.Output);
        Assert.DoesNotContain("экран Far", h.Output);
        Assert.DoesNotContain("экран Hot", said);
        // Each move into a closer band is told at once: 80 m gives hot, 20 m gives very near.
        Assert.Contains("экран Hot: Клад: горячо!", h.Do("move Hot " + At(-80)));
        Assert.Contains("экран Hot: Клад: совсем рядом!", h.Do("move Hot " + At(-20)));
    }

    [Fact]
    public void Find_GivesRewardsWritesTheChronicleAndSchedulesTheNext()
    {
        // The Tier2 pool names two items; the find must queue two rewards, marked
        // treasure:HiddenAt and treasure:HiddenAt/2.
        using var h = new Host(Cfg("Tier2", "RewardPool", "Ruby, Coins"));
        TreasureState s = h.Hide();
        // Ann's player id is read from the character ZDO of the only peer, so the rewards can be
        // matched to her.
        long ann = ZDOMan.instance.GetZDO(ZNet.instance.GetPeers()[0].m_characterID).GetLong(ZDOVars.s_playerID);
        ExternalRewards.Queue.Clear();
        // Interpolation uses the current culture, so decimal commas are turned into dots before
        // the console parses the coordinates.
        string said = h.Do($"move Ann {s.X} {s.Z}".Replace(',', '.'), "open Ann");
        Assert.Equal(new[] { $"treasure:{(long)s.HiddenAt}", $"treasure:{(long)s.HiddenAt}/2" }, ExternalRewards.Queue.Select(r => r.Marker));
        Assert.All(ExternalRewards.Queue, r => Assert.Equal(ann, r.Player));
        Assert.Contains("экран всем: Клад найден: Ann!", said);
        Assert.Contains("чат Клад: Клад найден: Ann!", said);
        // The find is also written to a chronicle file in its own config folder, as a
        // tab-separated treasure victory line with the id and name.
        string chronicle = File.ReadAllText(Path.Combine(h.Dir, "BepInEx", "config", "elralix.Chronicle", "W.chronicle"));
        Assert.Contains($"\ttreasure\t{Biomes.Names[s.Tier]}\tvictory\t{ann}:Ann", chronicle);
        Assert.False(h.State.Active);
        Assert.StartsWith("Найден: Ann · ", h.State.Last);
        // After a find the next treasure is due 7 days (604800 s) later, with 60 s of slack.
        Assert.InRange(h.State.NextAt - World.Now, 7 * 86400 - 60, 7 * 86400);
    }

    [Fact]
    public void Find_ByEmptyingTheChest_WithNoRewardTellsTheFinder()
    {
        // Gold is not a known item (compare the Rewards rule test), so no reward can be given, yet
        // the find still counts.
        using var h = new Host(Cfg("Tier2", "RewardPool", "Gold"));
        TreasureState s = h.Hide();
        // Emptying the chest with take counts as finding it, just as opening does.
        string said = h.Do($"move Ann {s.X} {s.Z}".Replace(',', '.'), "take Ann");
        Assert.Contains("экран Ann: Клад ваш! Награду выдать не удалось — сообщите администратору.", said);
        Assert.Contains("награда Gold игроку", said);
        Assert.Contains("Клад найден: Ann!", said);
    }

    [Fact]
    public void Expire_RemovesTheChestAndSchedulesTheNext()
    {
        using var h = new Host();
        TreasureState s = h.Hide();
        h.Do("quit");
        // Rewrites expires to a value the restart treats as already past, so the first tick after
        // Start ends the treasure.
        File.WriteAllText(h.StatePath, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(h.StatePath), "expires\t.*", "expires\t1000000000"));
        h.Start();
        Assert.Contains("экран всем: Клад так и не нашли — он пропал.", h.Output);
        // Expiry deletes the chest object itself, not just the state.
        Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(s.ChestUser, s.ChestId)));
        Assert.StartsWith("Не найден · ", h.State.Last);
    }

    [Fact]
    public void Vanished_ChestEndsTheTreasure()
    {
        using var h = new Host();
        TreasureState s = h.Hide();
        // Destroys the chest from outside the plug-in; the next tick sees it gone and ends the
        // treasure.
        string said = h.Do($"destroy {s.X} {s.Z}".Replace(',', '.'));
        Assert.Contains("экран всем: Клад пропал. Новый — через неделю.", said);
        Assert.False(h.State.Active);
    }

    [Fact]
    public void Restart_FindsTheChestByIdThenByTag()
    {
        using var h = new Host();
        TreasureState s = h.Hide();
        h.Do("quit");
        h.Start();
        Assert.Contains("Клад: спрятан (", h.Output);
        // After a plain restart the chest is found by its stored id, and a newly joined admin gets
        // the hidden status.
        Assert.Contains("спрятан (", h.Do("join Ann 0 0 admin", "say Ann treasure status"));
        h.Do("quit");
        // Points the stored id at 1:999, which matches no object, so the next start must find the
        // chest by its tag and save the real id again.
        File.WriteAllText(h.StatePath, File.ReadAllText(h.StatePath).Replace($"chest\t{s.ChestUser}:{s.ChestId}", "chest\t1:999"));
        h.Start();
        Assert.Contains("сундук найден на месте после перезапуска", h.Output);
        Assert.Equal(s.ChestId, h.State.ChestId);
    }

    [Fact]
    public void HallSign_ShowsTheRiddleThenTheResultAndCountdown()
    {
        using var h = new Host();
        TreasureState s = h.Hide();
        // Places the hall sign; its text is read only after ten more ticks.
        h.Do("sign");
        h.Tick(10);
        Assert.Contains("табличка:\n<color=white>" + Riddle.ForSign(s.Riddle) + "</color>", h.Output);
        // After remove the sign switches from the riddle to a countdown of 7 days.
        string said = h.Do("say Ann treasure remove");
        Assert.Contains("табличка:\n<color=white>Новый клад — через 7 дн.</color>", said);
    }

    [Fact]
    public void Admin_AnswersAdminsOnlyAndRefusesChangesWhileDisabled()
    {
        // The module is disabled, yet help and the unknown-verb reply still answer; only hide is
        // refused, and Bob is refused as a non-admin.
        using var h = new Host(Cfg("General", "Enabled", "false"));
        string said = h.Do("join Ann 0 0 admin", "join Bob 50 50", "say Ann treasure help", "say Ann treasure dig",
            "say Bob treasure status", "say Ann treasure hide", "say Ann treasure status");
        Assert.Contains("консоль Ann: treasure: status — спрятан ли клад", said);
        // An unknown verb gets a reply that lists the five known verbs.
        Assert.Contains("консоль Ann: treasure: неизвестная команда «dig»; есть: status, help, hide, rehide, remove", said);
        Assert.Contains("консоль Bob: treasure: отказано", said);
        Assert.Contains("консоль Ann: treasure: модуль выключен в настройках (Enabled = false)", said);
    }

    [Fact]
    public void Admin_StatusHideRehideRemoveWhileHidden()
    {
        using var h = new Host();
        TreasureState s = h.Hide();
        // A second hide while a treasure is active is refused and points to rehide.
        Assert.Contains("клад уже спрятан — для нового используйте rehide", h.Do("say Ann treasure hide"));
        h.Do("say Ann treasure rehide");
        Assert.True(h.State.Active);
        // Rehide leaves a treasure active but deletes the old chest object.
        Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(s.ChestUser, s.ChestId)));
        Assert.Contains("клад убран (сундук удалён); следующий через 7 дн.", h.Do("say Ann treasure remove"));
        // The status reports the 7-day wait as 168 hours.
        Assert.Contains("не спрятан; следующий через 168 ч", h.Do("say Ann treasure status"));
    }

    [Fact]
    public void Admin_HideFailsWhenNoPlaceIsFound_KeepingTheSchedule()
    {
        // A SearchRadius of 100 around 963,1700, the water point that DryLand rejects in the rule
        // tests, finds no place, and the schedule must stay as it was.
        using var h = new Host(Cfg("General", "SearchRadius", "100"));
        double next = h.State.NextAt;
        string said = h.Do("join Ann 963 1700 admin", "say Ann treasure hide");
        Assert.Contains("клад не спрятан: не нашлось места в биоме", said);
        Assert.Equal(next, h.State.NextAt, 3);
    }

    [Fact]
    public void CommandFile_IsAnsweredInTheLogAndDeleted()
    {
        using var h = new Host();
        // The command file sits next to the config file; Do with no lines only ticks, and during
        // that tick the file is answered in the log and deleted.
        string file = Path.Combine(h.Dir, "BepInEx", "config", "elralix.Treasure.command");
        File.WriteAllText(file, "status\n");
        string said = h.Do();
        Assert.Contains("Клад: команда «status».", said);
        Assert.Contains("Клад: не спрятан; следующий через", said);
        Assert.False(File.Exists(file));
    }
}
