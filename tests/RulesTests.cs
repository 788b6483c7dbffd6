/*
 * Checks the match-setup rule store the mod extends: defaults read through the private
 * GetDefaultValue, rounding and clamping of stored chaos values, the numbered rule block each
 * event owns, preset values, and how saves are written, loaded and migrated. Every test first
 * calls T1Match.Host, which reloads the plugin, clears static event and chat state and spawns a
 * fresh MatchSetupRules on a started host, so values set by one test cannot leak into the next.
 * T1Match.Stored reads the rule SyncDictionary back, and T1Match.Pairs turns a save into a sorted
 * key-to-value map for comparison.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;
using R = MatchSetupRules.Rule;

public class RulesTests
{
    /// <summary>
    /// Invokes the private static GetDefaultValue by reflection with a null target, casting the int
    /// to the rule enum first; the boxed result must be a float for the unboxing cast to succeed.
    /// </summary>
    static float Default(int rule) => (float)AccessTools.Method(typeof(MatchSetupRules), "GetDefaultValue").Invoke(null, new object[] { (R)rule });

    /// <summary>
    /// Each expected default is compared to four decimal places on a freshly hosted rules object,
    /// so no earlier test's stored values are seen.
    /// </summary>
    [Theory]
    [InlineData(20481, 30f)] [InlineData(20485, 100f)] [InlineData(20487, 10f)] [InlineData(20482, 1f)]
    [InlineData(24578, 200f)] [InlineData(20736, 1f)] [InlineData(20799, 100f)] [InlineData(25216, 1f)]
    [InlineData(18243, 2.5f)] [InlineData(18244, 10f)] [InlineData(18247, 2f)] [InlineData(18249, 1f)]
    [InlineData(18705, 33f)] [InlineData(18435, 1f)] [InlineData(18442, 1f)] [InlineData(18561, 20f)]
    [InlineData(21186, 0f)] [InlineData(21408, 0f)] [InlineData(21409, 0f)]
    public void ModRulesGetTheirDefaults(int rule, float expected)
    {
        T1Match.Host(menu: false);
        Assert.Equal(expected, Default(rule), 4);
    }

    /// <summary>
    /// Rules 3 and 4 default to 1.2 and 7.1 while rule 18249 is 1, and both fall back to 1 when it
    /// is 0.
    /// </summary>
    [Theory]
    [InlineData(true, 3, 1.2f)] [InlineData(true, 4, 7.1f)] [InlineData(false, 3, 1f)] [InlineData(false, 4, 1f)]
    public void StockSpeedDefaultsFollowTheMasterSwitch(bool master, int rule, float expected)
    {
        var rules = T1Match.Host(menu: false);
        rules.SetValue((R)18249, master ? 1f : 0f);
        Assert.Equal(expected, Default(rule), 4);
    }

    /// <summary>
    /// ChaosRules.Value reads the same stored rule under a ChaosKey whose number equals the rule
    /// number. For 18436, 137.6 rounds to 138, 99999 is cut to 5000, and NaN or infinity give 100;
    /// 18648 keeps one decimal (1.26 to 1.3), 18450 keeps two, and 18435 and 18452 are raised to
    /// 0.001 and 0.25.
    /// </summary>
    [Theory]
    [InlineData(18436, 137.6f, 138f)] [InlineData(18436, 99999f, 5000f)] [InlineData(18436, float.NaN, 100f)]
    [InlineData(18436, float.PositiveInfinity, 100f)] [InlineData(18450, 2.37f, 2.37f)] [InlineData(18648, 1.26f, 1.3f)]
    [InlineData(18435, 0.0001f, 0.001f)] [InlineData(18452, 0.1f, 0.25f)]
    public void ChaosValuesAreRoundedAndClamped(int key, float stored, float expected)
    {
        var rules = T1Match.Host(menu: false);
        rules.SetValue((R)key, stored);
        Assert.Equal(expected, ChaosRules.Value((ChaosKey)key), 4);
    }

    /// <summary>
    /// Settings of the first catalog event are addressed by offset from its block: at offset 15,
    /// 137.6 reads as 138, 900 as 500, NaN as 100 and -5 as 0; offset 2 lifts 0 to 1 and offset 1
    /// caps 121 at 120. Reading offset 7 must throw.
    /// </summary>
    [Theory]
    [InlineData(15, 137.6f, 138)] [InlineData(15, 900f, 500)] [InlineData(15, float.NaN, 100)] [InlineData(15, -5f, 0)]
    [InlineData(2, 0f, 1)] [InlineData(1, 121f, 120)]
    public void EventOptionsReadClampedWholeNumbers(int offset, float stored, int expected)
    {
        var rules = T1Match.Host(menu: false);
        var speed = EventCatalog.All[0];
        rules.SetValue(speed.Key(offset), stored);
        Assert.Equal(expected, speed.Read(offset));
        Assert.Throws<ArgumentOutOfRangeException>(() => speed.Read(7));
    }

    [Fact]
    public void EveryEventOwnsItsNumberedRuleBlock()
    {
        // The catalog holds 83 events, each at the index equal to its ChaosEvent value.
        Assert.Equal(83, EventCatalog.All.Length);
        var keys = new HashSet<int>();
        for (int i = 0; i < EventCatalog.All.Length; i++)
        {
            var option = EventCatalog.All[i];
            // The first 42 events sit in 16-key blocks from 20736 (event 41 at 21392), and the
            // rest restart at 24576 (event 82 at 25216); offset 0 of a block is the event's own
            // key.
            int block = i < 42 ? 20736 + 16 * i : 24576 + 16 * (i - 42);
            Assert.Equal((ChaosEvent)i, option.Id);
            Assert.Equal((R)block, option.Key(0));
            foreach (var setting in option.Settings)
            {
                // Each setting must fall at offsets 1 to 15 of its own block, and the shared set
                // fails on any key reused across events.
                Assert.InRange((int)setting.Key - block, 1, 15);
                Assert.True(keys.Add((int)setting.Key));
            }
        }
    }

    /// <summary>
    /// Presets 0, 1 and 2 give these values, including for low-numbered stock rules such as 15, 19
    /// and 24.
    /// </summary>
    [Theory]
    [InlineData(0, 20865, 10f)] [InlineData(2, 20865, 23f)] [InlineData(1, 20865, 15f)]
    [InlineData(0, 21169, 90f)] [InlineData(2, 21169, 39f)] [InlineData(2, 21121, 5f)]
    [InlineData(0, 20785, 30f)] [InlineData(0, 15, 1.1f)] [InlineData(2, 19, 16f)]
    [InlineData(2, 24, 2f)] [InlineData(1, 18243, 2.5f)] [InlineData(1, 20481, 30f)]
    public void PresetValues(int preset, int rule, float expected)
    {
        T1Match.Host(menu: false);
        Assert.Equal(expected, ModPresets.Value((ModPreset)preset, (R)rule), 4);
    }

    /// <summary>
    /// A master of -1 leaves rule 18249 as the fresh host set it, which the expected 1 shows.
    /// Resetting to the stock Default preset removes 20481 from the store but keeps 18249 at
    /// whatever it held.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f)] [InlineData(1f, 1f)] [InlineData(-1f, 1f)]
    public void StockPresetResetKeepsTheMasterSwitch(float master, float expected)
    {
        var rules = T1Match.Host(menu: false);
        if (master >= 0f) rules.SetValue((R)18249, master);
        rules.SetValue((R)20481, 45f);
        rules.SetPreset(MatchSetupRules.Preset.Default);
        Assert.Equal(expected, T1Match.Stored[(R)18249]);
        Assert.False(T1Match.Stored.ContainsKey((R)20481));
    }

    /// <summary>
    /// The keys set to 7 are all left out of the save. The save holds exactly these five sorted
    /// keys: 18581 is written as 2 though set to 1, and 18650, 18651 and 18729 appear with 1
    /// although this test never sets them.
    /// </summary>
    [Fact]
    public void SavesDropRunTimeKeysAndCarryTheFormatMarker()
    {
        var rules = T1Match.Host(menu: false);
        foreach (int key in new[] { 21504, 21506, 21526, 21632, 21763, 21744, 21746 }) rules.SetValue((R)key, 7f);
        rules.SetValue((R)20481, 45f);
        rules.SetValue((R)18581, 1f);
        var save = new MatchSetupMenu.ServerValues();
        rules.Serialize(save);
        var saved = T1Match.Pairs(save);
        Assert.Equal(new[] { 18581, 18650, 18651, 18729, 20481 }, saved.Keys);
        Assert.Equal(new[] { 2f, 1f, 1f, 1f, 45f }, saved.Values);
    }

    [Fact]
    public void AFreshSaveLoadsTheBundledDefaults()
    {
        var rules = T1Match.Host(menu: false);
        // A save holding only rule 5 is treated as fresh: rule 5 is not kept, and 18249, 20481 and
        // 18581 come out as 1, 30 and 2.
        rules.Deserialize(new MatchSetupMenu.ServerValues { ruleKeys = { (R)5 }, ruleValues = { 2f } });
        var stored = T1Match.Stored;
        Assert.False(stored.ContainsKey((R)5));
        Assert.Equal(1f, stored[(R)18249]);
        Assert.Equal(30f, stored[(R)20481]);
        Assert.Equal(2f, stored[(R)18581]);
    }

    [Fact]
    public void OldSavesAreMigratedOnLoad()
    {
        var rules = T1Match.Host(menu: false);
        // The save below lacks 18249, so this 0 must survive the load.
        rules.SetValue((R)18249, 0f);
        var save = new MatchSetupMenu.ServerValues();
        foreach (var (key, value) in new[] { (18722, 2.5f), (18647, 0f), ((int)ChaosKey.RocketCount, 9f), ((int)ChaosKey.PelletSpread, 12f), (18581, 1f) })
        { save.ruleKeys.Add((R)key); save.ruleValues.Add(value); }
        // Loading moves 18722's 2.5 to 18729, copies 18647's 0 to both 18650 and 18651, turns a
        // rocket count of 9 into 20 while pellet spread keeps 12, fills 18705 with 33 and raises
        // 18581 from 1 to 2.
        rules.Deserialize(save);
        var stored = T1Match.Stored;
        Assert.Equal(2.5f, stored[(R)18729]);
        Assert.Equal(33f, stored[(R)18705]);
        Assert.Equal(0f, stored[(R)18650]);
        Assert.Equal(0f, stored[(R)18651]);
        Assert.Equal(20f, stored[(R)ChaosKey.RocketCount]);
        Assert.Equal(12f, stored[(R)ChaosKey.PelletSpread]);
        Assert.Equal(2f, stored[(R)18581]);
        Assert.Equal(0f, stored[(R)18249]);
    }

    [Fact]
    public void StockBarragePairBecomesTheModDefaults()
    {
        var rules = T1Match.Host(menu: false);
        // A save holding 18578 at 5 and 18579 at 8 loads as 14 and 45, with 18581 at 2.
        var save = new MatchSetupMenu.ServerValues { ruleKeys = { (R)18249, (R)18578, (R)18579 }, ruleValues = { 1f, 5f, 8f } };
        rules.Deserialize(save);
        Assert.Equal(14f, T1Match.Stored[(R)18578]);
        Assert.Equal(45f, T1Match.Stored[(R)18579]);
        Assert.Equal(2f, T1Match.Stored[(R)18581]);
    }
}

/// <summary>
/// Builds hosted matches for the tests and reads the rule store back.
/// </summary>
internal static class T1Match
{
    /// <summary>
    /// Reads the store of whichever MatchSetupRules is the current singleton, so it follows the
    /// most recent Host call.
    /// </summary>
    internal static SyncDictionary<R, float> Stored => FenviTec.StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance);

    internal static MatchSetupRules Host(bool menu = true)
    {
        // Static state from earlier tests, namely event state, match draws and chat messages, is
        // cleared before any object is created.
        Plugin.Load();
        ChaosEvents.Reset();
        ChaosEvents.ClearMatchDraws();
        TextChatUi.Messages.Clear();
        new GameObject("NetworkManager").AddComponent<BNetworkManager>();
        var rules = new GameObject("MatchSetupRules").AddComponent<MatchSetupRules>();
        MirrorHost.StartHost();
        // The rules object is spawned only after the host has started, because NetworkServer.Spawn
        // needs an active server.
        NetworkServer.Spawn(rules.gameObject);
        // With menu false, Initialize is skipped and the store keeps what the host start gave it.
        if (menu) rules.Initialize();
        return rules;
    }

    internal static PlayerInfo Round(bool course = true)
    {
        // Adds a game manager, chat manager and one local golfer with id 1 at the origin; course
        // false leaves out the CourseManager object.
        Host(menu: false);
        new GameObject("GameManager").AddComponent<GameManager>();
        NetworkServer.Spawn(new GameObject("TextChatManager").AddComponent<TextChatManager>().gameObject);
        // The static player states are emptied before a new CourseManager is spawned, so none from
        // a previous test remain.
        CourseManager.PlayerStates.Clear();
        if (course) NetworkServer.Spawn(new GameObject("CourseManager").AddComponent<CourseManager>().gameObject);
        var player = HostedMatch.Golfer("Player", Vector3.zero, 1);
        // The golfer becomes the local connection's player before the course registers it.
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, player.gameObject);
        CourseManager.ServerAddPlayer(player);
        return player;
    }

    internal static void OnlyEvent(int id)
    {
        // Sets each event's block key to 1 for the matching id and to 0 for every other event.
        foreach (var option in EventCatalog.All)
            SingletonNetworkBehaviour<MatchSetupRules>.Instance.SetValue(option.Key(0), (int)option.Id == id ? 1f : 0f);
    }

    internal static SortedDictionary<int, float> Pairs(MatchSetupMenu.ServerValues save)
    {
        // A SortedDictionary gives ascending keys for comparison with arrays; a key repeated in
        // the save keeps its last value.
        var pairs = new SortedDictionary<int, float>();
        for (int i = 0; i < save.ruleKeys.Count; i++) pairs[(int)save.ruleKeys[i]] = save.ruleValues[i];
        return pairs;
    }
}
