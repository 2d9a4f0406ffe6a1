/*
 * Checks the rules under the plug-in's jobs. The pure rules are called directly: loot and landmark
 * parsing, riddle wording, biome tiers, heat levels, the state file format, the real clock and
 * admin verb parsing. The World queries need a running Host, so those tests make locations and
 * ZDOs by hand and then query them. Parsers take an error list, and the tests count its entries to
 * check that each bad line is reported once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elralix.Admin;
using Elralix.Clock;
using EventRewards;
using Treasure;
using Treasure.Core;
using UnityEngine;
using Xunit;

/// <summary>The rules that the plug-in's jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Loot_ParseRejectsBadLinesAndRollKeepsCommonAndOwnTier()
    {
        var errors = new List<string>();
        // Lines split on semicolons, commas and newlines. Only Coins (tier 0) and 3:Iron:4:4 pass.
        // Six are rejected: tier 9, the 5:3 range, three fields, a non-numeric tier, an empty item
        // and a zero lower bound. Equal bounds, as in 4:4, are allowed.
        List<LootLine> lines = Loot.Parse("0:Coins:1:2; 9:Ruby:1:2\n2:Tin:5:3, 1:Amber:1, x:Iron:1:2, 1::1:2, 2:Copper:0:1, 3:Iron:4:4", errors);
        Assert.Equal(new[] { "Coins", "Iron" }, lines.Select(l => l.Item));
        Assert.Equal(6, errors.Count);
        // Rolling tier 3 from the default table with seed 1 draws the common tier-0 lines together
        // with that tier's own lines, in table order.
        var rolled = Loot.Roll(Loot.Parse(Loot.Default, errors), 3, new System.Random(1));
        Assert.Equal(new[] { "Coins", "Ruby", "AmberPearl", "Amber", "Iron", "SilverNecklace" }, rolled.Select(r => r.Key));
        // The fifth roll is Iron, whose amount falls between 20 and 40.
        Assert.InRange(rolled[4].Value, 20, 40);
    }

    [Fact]
    public void Landmarks_ParseRejectsBadLinesAndTheLongestPrefixNames()
    {
        var errors = new List<string>();
        // Three entries are rejected: =x has no key, Ruin= has no name, and Ruin has no equals
        // sign.
        var table = Landmarks.Parse("Crypt=склепа, SunkenCrypt=затопленного склепа; =x\nRuin=, Ruin", errors);
        Assert.Equal(3, errors.Count);
        // Matching ignores case and takes the longest prefix, so sunkencrypt4 gets the SunkenCrypt
        // name; Ruin1 matches no kept entry and gets null.
        Assert.Equal("затопленного склепа", Landmarks.NameOf(table, "sunkencrypt4"));
        Assert.Equal("склепа", Landmarks.NameOf(table, "Crypt2"));
        Assert.Null(Landmarks.NameOf(table, "Ruin1"));
    }

    [Fact]
    public void Riddle_DistancesDirectionsAndForms()
    {
        // Small distances round to tens with a floor of 10 (4 → 10, 64 → 60); larger ones round to
        // fifties, with halves going up (174 → 150, 175 → 200).
        Assert.Equal(new[] { 10, 60, 150, 200 }, new[] { 4.0, 64, 174, 175 }.Select(Riddle.RoundDistance));
        // Direction takes the from x,z and then the to x,z, with positive z as north; a small
        // sideways offset still gives a pure east.
        Assert.Equal("к востоку", Riddle.Direction(0, 0, 100, -10));
        Assert.Equal("к юго-западу", Riddle.Direction(0, 0, -100, -100));
        Assert.Equal("к северу", Riddle.Direction(50, 50, 50, 60));
        // The treasure at 1000,3000 is √(1000² + 3000²) ≈ 3162 m from the centre, shown as 3,2 km
        // north; the landmark at 1000,0 lies 3000 m due south of it.
        string text = Riddle.Text(2, "склепа", 1000, 0, 1000, 3000);
        Assert.Equal("Чёрный лес: 3,2 км к северу от центра | 3000 м к северу от склепа", text);
        // For the sign, the " | " between the two parts becomes a line break.
        Assert.Equal("Чёрный лес: 3,2 км к северу от центра\n3000 м к северу от склепа", Riddle.ForSign(text));
        // A null landmark leaves out the second part; a zero offset gives 0,0 km and falls back to
        // east.
        Assert.Equal("Луга: 0,0 км к востоку от центра", Riddle.Text(1, null, 0, 0, 0, 0));
        Assert.False(Riddle.IsOld(text));
        // A riddle without the centre-distance part counts as old.
        Assert.True(Riddle.IsOld("Луга: у склепа"));
    }

    [Fact]
    public void Biomes_TiersFromKeysAndWeightedPick()
    {
        // Biome names match without regard to case; Ocean has tier 0.
        Assert.Equal(3, Biomes.TierOf("swamp"));
        Assert.Equal(0, Biomes.TierOf("Ocean"));
        // The open tier follows the highest boss key held: no keys give 1, and the final boss key
        // alone gives 8.
        Assert.Equal(1, Biomes.OpenTier(new HashSet<string>()));
        Assert.Equal(3, Biomes.OpenTier(new HashSet<string> { "defeated_gdking", "defeated_eikthyr" }));
        Assert.Equal(8, Biomes.OpenTier(new HashSet<string> { "defeated_fader" }));
        var rng = new System.Random(7);
        // With arguments 5 and 3, tier 3 comes up in about half of 6000 seeded draws; with 0 the
        // result is tier 1.
        int[] picks = Enumerable.Range(0, 6000).Select(_ => Biomes.PickTier(5, 3, rng)).ToArray();
        Assert.InRange(picks.Count(t => t == 3), 2700, 3300);
        Assert.Equal(1, Biomes.PickTier(0, 7, rng));
    }

    [Fact]
    public void Heat_LevelsAndWhenToTell()
    {
        // The thresholds are inclusive: up to 30 gives 3, up to 100 gives 2, up to 300 gives 1,
        // and beyond gives 0.
        Assert.Equal(new[] { 3, 2, 1, 0 }, new[] { 30.0, 100, 300, 301 }.Select(d => Heat.Level(d, 300, 100, 30)));
        // A rise is told at once, even 10 s in; the same level is not; a drop is told after 35 s
        // against a limit of 30; level 0 is not told.
        Assert.True(Heat.ShouldTell(2, 1, 10, 5, 30));
        Assert.False(Heat.ShouldTell(2, 2, 10, 5, 30));
        Assert.True(Heat.ShouldTell(1, 2, 35, 5, 30));
        Assert.False(Heat.ShouldTell(0, 0, 100, 0, 30));
    }

    [Fact]
    public void TreasureState_RoundTripsAndSkipsBadLines()
    {
        var s = new TreasureState { NextAt = 1.5, Active = true, ChestUser = -4, ChestId = 9, X = 0.1, Y = -2, Z = 3e5, Tier = 6,
            HiddenAt = 7, ExpiresAt = 8, Riddle = "a\tb\nc", Sig = "3:ab", Last = "x" };
        // Round trip with CRLF line ends: the tab and newline inside the riddle come back as
        // spaces, and negative and large numbers survive.
        TreasureState r = TreasureState.Parse(s.Serialize().Replace("\n", "\r\n"));
        Assert.Equal((r.NextAt, r.Active, r.ChestUser, r.ChestId, r.X, r.Z, r.Tier, r.Riddle, r.Last), (1.5, true, -4L, 9u, 0.1, 3e5, 6, "a b c", "x"));
        // Every line is malformed (chest without a colon, non-numeric values, an empty key, pos
        // with two numbers), so all are skipped and the defaults remain.
        TreasureState bad = TreasureState.Parse("chest\t1\nnext\tx\ntier\tq\n\tz\npos\t1 2");
        Assert.False(bad.Active);
        Assert.Equal((0.0, 0, 0.0), (bad.NextAt, bad.Tier, bad.X));
        // An inactive state writes no chest line.
        Assert.DoesNotContain("chest", new TreasureState { Active = false }.Serialize());
    }

    [Fact]
    public void RealClock_MovesOnlyWorldTime()
    {
        // Now is Unix seconds, within 2 s of the system clock.
        Assert.InRange(RealClock.Now - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -2, 2);
        Assert.True(RealClock.IsWorldTime(5000));
        Assert.False(RealClock.IsWorldTime(0));
        Assert.False(RealClock.IsWorldTime(RealClock.Now));
        // FromWorld shifts a world-time value onto the real clock: 1_700_000_000 + (5000 − 1000) =
        // 1_700_004_000. Zero and values that are already real stay unchanged.
        Assert.Equal(1_700_004_000, RealClock.FromWorld(5000, 1000, 1_700_000_000));
        Assert.Equal(0, RealClock.FromWorld(0, 1000, 1_700_000_000));
        Assert.Equal(1_800_000_000, RealClock.FromWorld(1_800_000_000, 1000, 1_700_000_000));
    }

    [Fact]
    public void AdminCommand_VerbIsTheFirstWordInLowerCase()
    {
        // The verb is the first word after leading spaces are skipped, in lower case; empty input
        // gives an empty verb.
        Assert.Equal("hide", AdminCommand.Parse("  HIDE now").Verb);
        Assert.Equal("", AdminCommand.Parse("").Verb);
        Assert.Contains("нужна команда", Hoard.Handle("", "a", "b"));
    }

    [Fact]
    public void World_DryLandRefusesWaterAndShores()
    {
        // A Host is needed so that WorldGenerator.instance exists.
        using var h = new Host();
        Assert.False(World.DryLand(963, 1700, out _));
        Assert.True(World.DryLand(0, 0, out float height));
        Assert.Equal(WorldGenerator.instance.GetHeight(0, 0), height);
        // Scans east along z = 1700 from x = 263 for the first height of 32 or more; a point only
        // 3 m past it is still refused as shore.
        float x = Enumerable.Range(0, 2000).Select(i => 963f - 700 + i).First(v => WorldGenerator.instance.GetHeight(v, 1700) >= 32);
        Assert.False(World.DryLand(x + 3, 1700, out _));
    }

    [Fact]
    public void World_NearPlayerThingsInTheZoneAndItsNeighbours()
    {
        using var h = new Host();
        // Registers three prefabs with their components so the query can tell a grave, an item
        // stand and a creature apart.
        ZNetScene.instance.Add("Player_tombstone").AddComponent<TombStone>();
        ZNetScene.instance.Add("itemstand").AddComponent<ItemStand>();
        ZNetScene.instance.Add("Wolf").AddComponent<Character>();
        ZDO Put(string prefab, float x) => ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, 2000), prefab.GetStableHashCode());
        bool Near(float x) => World.NearPlayerThings(new Vector3(x, 0, 2000));
        Put("woodwall", 2000);
        ZDO stand = Put("itemstand", 2010), wolf = Put("Wolf", 2020);
        // An unowned wall, an empty item stand and an untamed wolf do not count as player things.
        Assert.False(Near(1950));
        Put("woodwall", 2100).Set(ZDOVars.s_creator, 5L);
        Assert.True(Near(2000));
        // A creator-stamped wall at 2100 counts for a query at 2000 but not at 1950, which is too
        // many zones away.
        Assert.False(Near(1950));
        stand.Set(ZDOVars.s_item, 3);
        // An item stand counts once it holds an item and stops counting once destroyed; a wolf
        // counts once tamed.
        Assert.True(Near(1950));
        ZDOMan.instance.DestroyZDO(stand);
        Assert.False(Near(1950));
        wolf.Set(ZDOVars.s_tamed, true);
        Assert.True(Near(1950));
        Put("Player_tombstone", -2000);
        Assert.True(Near(-2000));
        h.Start();
        // After a restart the same tombstone no longer counts, while a new creator-stamped wall at
        // that spot does.
        Assert.False(Near(-2000));
        Put("woodwall", -2000).Set(ZDOVars.s_creator, 5L);
        Assert.True(Near(-2000));
    }

    [Fact]
    public void World_NearTrialWithinSixZonesOfASlot()
    {
        using var h = new Host();
        Assert.False(World.NearTrial(new Vector3(640, 0, 640)));
        Directory.CreateDirectory(Path.Combine(h.Dir, "BepInEx", "config", "elralix.MinePortal"));
        // Slot lines give zone coordinates; the malformed lines "bad" and "b 10 x" are skipped,
        // which leaves one slot at zone 10,10.
        File.WriteAllLines(Path.Combine(h.Dir, "BepInEx", "config", "elralix.MinePortal", "W.slots.txt"), new[] { "a 10 10", "bad", "b 10 x" });
        // Zone 16,4 is six zones from the slot on each axis and counts; zone 17,10 is seven away
        // on x and does not.
        Assert.True(World.NearTrial(new Vector3(16 * 64, 0, 4 * 64)));
        Assert.False(World.NearTrial(new Vector3(17 * 64, 0, 10 * 64)));
    }

    [Fact]
    public void World_LandmarkIsTheNearestNamedBeyondTwentyMetres()
    {
        using var h = new Host();
        // Ruin1 lies about 11 m from the origin, Crypt4 100 m, StoneHenge1 300 m, and Foo has no
        // name in the default table.
        h.Do("location Crypt4 100 0", "location StoneHenge1 0 300", "location Foo 0 -50", "location Ruin1 10 5");
        var table = Landmarks.Parse(Landmarks.Default, new List<string>());
        // Ruin1 is named but closer than 20 m, so the nearest usable landmark is Crypt4 at x =
        // 100.
        Assert.True(World.Landmark(Vector3.zero, 600, table, out string name, out Vector3 at));
        Assert.Equal(("склепа", 100f), (name, at.x));
        // With a radius of 90 even Crypt4 is out of reach.
        Assert.False(World.Landmark(Vector3.zero, 90, table, out _, out _));
        Assert.Equal(new List<string> { "Foo" }, World.UnnamedLocations(table));
    }

    [Fact]
    public void World_FinderIsTheOwnerElseTheNearestWithinTenMetres()
    {
        using var h = new Host();
        h.Do("join Ann 100 100", "join Bob 105 100", "join Cid 300 300");
        // The chest is 3 m from Ann, 2 m from Bob and about 280 m from Cid.
        ZDO chest = ZDOMan.instance.CreateNewZDO(new Vector3(103, WorldGenerator.instance.GetHeight(103, 100), 100), 1);
        // With no owner, the nearest player wins, so Bob.
        Assert.True(World.Finder(chest, out _, out string name, out _));
        Assert.Equal("Bob", name);
        chest.SetOwner(ZNet.instance.GetPeers()[2].m_uid);
        // An owner overrides distance: Cid is the finder although he is far away, and his peer id
        // is returned.
        Assert.True(World.Finder(chest, out _, out name, out long peer));
        Assert.Equal(("Cid", ZNet.instance.GetPeers()[2].m_uid), (name, peer));
        chest.SetOwner(0);
        chest.SetPosition(new Vector3(500, 0, 500));
        // With no owner and no player within 10 m of 500,500, there is no finder.
        Assert.False(World.Finder(chest, out _, out _, out _));
    }

    [Fact]
    public void Rewards_PoolCountAndErrors()
    {
        // Tier1 has a duplicated Ruby pool and a count of 0, Tier2 an empty pool, Tier3 the
        // unknown item Gold with a count of 3, and Tier4 a space-separated pool with a count of 3.
        using var h = new Host("[Tier1]\nRewardPool = Ruby;Ruby\nRewardCount = 0\n[Tier2]\nRewardPool = ,\n[Tier3]\nRewardPool = Gold\nRewardCount = 3\n[Tier4]\nRewardPool = Ruby Coins\nRewardCount = 3\n");
        ExternalRewards.Queue.Clear();
        Assert.True(Rewards.Give(1, 77, 5));
        // The arguments are tier, marker number and player; Tier1 gives one Ruby to player 5,
        // marked treasure:77.
        Assert.Equal(new[] { (5L, "Ruby", "treasure:77") }, ExternalRewards.Queue);
        Assert.False(Rewards.Give(2, 77, 5));
        Assert.Contains("RewardPool уровня 2 пуст", h.Output);
        Assert.False(Rewards.Give(0, 77, 5));
        // Tiers 0 and 9 lie outside the table and give nothing.
        Assert.False(Rewards.Give(9, 77, 5));
        Assert.False(Rewards.Give(3, 77, 5));
        // Each of the three Gold rewards fails on its own, so the missing-item line appears three
        // times.
        Assert.Equal(3, h.Output.Split("не выдана: нет предмета «Gold»").Length - 1);
        Assert.True(Rewards.Give(4, 78, 6));
        // Skip(1) passes over the earlier Tier1 reward; three rewards carry markers with the
        // suffixes /2 and /3.
        Assert.Equal(new[] { "treasure:78", "treasure:78/2", "treasure:78/3" }, ExternalRewards.Queue.Skip(1).Select(r => r.Marker));
    }
}
