/*
 * Tests for the event engine: draw timing, weighting, announcements, restoring and saving rules,
 * the chat test command, and the HUD, pause-menu and comeback-chance displays. T1Match sets up a
 * round and keeps the stored rule values that Stored reads by raw key, with a missing key reading
 * 0. Tests drive time with EngineLoop and Plugin.Run, then check chat text, drawn GUI labels or
 * stored rules.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using R = MatchSetupRules.Rule;

public class EventEngineTests
{
    static MatchSetupRules Rules => SingletonNetworkBehaviour<MatchSetupRules>.Instance;
    /// <summary>
    /// Returns 0 for a key that was never stored, so tests can assert counts and flags without
    /// checking that the key exists.
    /// </summary>
    static float Stored(int key) => T1Match.Stored.TryGetValue((R)key, out float v) ? v : 0f;

    [Theory]
    [InlineData(30f, 15f)] [InlineData(200f, 90f)] [InlineData(2f, 2.5f)]
    public void FirstDrawOfAHoleComesAtHalfTheClampedInterval(float interval, float wait)
    {
        T1Match.Round();
        Rules.SetValue((R)20480, 1f);
        Rules.SetValue((R)20481, interval);
        EngineLoop.Step();
        // Rule 21504 holds the time of the next draw. The wait is half the interval clamped to
        // 5..180: 30 gives 15, 200 is clamped to 180 and gives 90, and 2 is raised to 5 and gives
        // 2.5.
        Assert.Equal(wait, Stored(21504) - (float)NetworkTime.time, 2);
    }

    [Fact]
    public void TimedDrawStartsAnnouncesAndRestoresPlayerSpeed()
    {
        T1Match.Round();
        T1Match.OnlyEvent(0);
        Rules.SetValue((R)3, 1f);
        Rules.SetValue((R)20480, 1f);
        Plugin.Run(15.1f);
        // OnlyEvent(0) makes Player Speed the only draw. Its rolled rule 3 value is between 0.2
        // and 4, and the chat percent is that value times 100 rounded. For example, 1.5 shows as
        // 150%.
        float speed = Stored(3);
        Assert.InRange(speed, 0.2f, 4f);
        Assert.True(ChaosEvents.Active(ChaosEvent.Speed));
        string chat = string.Join("\n", TextChatUi.Messages);
        Assert.Contains("[CHAOS] Next event in 10s.", chat);
        Assert.Contains($"[CHAOS] Player Speed · {Mathf.RoundToInt(speed * 100)}% for 10s.", chat);
        Plugin.Run(10.2f);
        Assert.False(ChaosEvents.Active(ChaosEvent.Speed));
        // After the 10 s effect ends, rule 3 returns to the value set before the draw.
        Assert.Equal(1f, Stored(3));
        Assert.Contains("[CHAOS] Player Speed ended.", TextChatUi.Messages.Last());
    }

    /// <summary>
    /// Each label is followed by a newline, so checks that append a newline match up to the end of
    /// a label.
    /// </summary>
    static string Labels => string.Join("\n", GUIDriver.Frame.Where(d => d.Kind == "Label").Select(d => d.Text)) + "\n";

    [Theory]
    [InlineData(100f, 10f, 1f)] [InlineData(100f, 0f, 2f)] [InlineData(0f, 0f, 0f)]
    public void DrawsSkipUnweightedAndRecentEffects(float weight, float repeatGap, float draws)
    {
        T1Match.Round();
        T1Match.OnlyEvent(0);
        Rules.SetValue(EventCatalog.All[0].WeightKey, weight);
        Rules.SetValue((R)20487, repeatGap);
        Rules.SetValue((R)20480, 1f);
        Plugin.Run(46f);
        // Rule 21746 counts draws in 46 s: one when repeats are barred for 10, two when the gap is
        // 0, and none with weight 0.
        Assert.Equal(draws, Stored(21746));
    }

    [Theory]
    [InlineData(false, 1f)] [InlineData(true, 0.7f)]
    public void SwitchingAnEffectOffEndsItAndRestoresItsRule(bool hostEdits, float expected)
    {
        T1Match.Round();
        T1Match.OnlyEvent(0);
        Rules.SetValue((R)3, 1f);
        Rules.SetValue((R)20480, 1f);
        Plugin.Run(15.1f);
        Assert.True(ChaosEvents.Active(ChaosEvent.Speed));
        // If the host changes rule 3 during the effect, switching the event off keeps the host's
        // 0.7. Otherwise rule 3 is restored to the earlier 1.
        if (hostEdits) Rules.SetValue((R)3, 0.7f);
        Rules.SetValue(EventCatalog.All[0].Key(0), 0f);
        EngineLoop.Step();
        Assert.False(ChaosEvents.Active(ChaosEvent.Speed));
        Assert.Equal(expected, Stored(3));
    }

    [Theory]
    [InlineData(1.25f)] [InlineData(-1f)]
    public void SavesDuringAnEffectKeepThePreEventValue(float before)
    {
        T1Match.Round();
        T1Match.OnlyEvent(0);
        // A negative value means rule 3 had no stored value before the effect.
        if (before >= 0f) Rules.SetValue((R)3, before); else T1Match.Stored.Remove((R)3);
        Rules.SetValue((R)20480, 1f);
        Plugin.Run(15.1f);
        Assert.True(T1Match.Stored.ContainsKey((R)21520));
        var save = new MatchSetupMenu.ServerValues();
        Rules.Serialize(save);
        var saved = T1Match.Pairs(save);
        // Saving during an effect must leave out keys 21504 to 21799 and 26112. It must write the
        // pre-event rule 3 value, or leave rule 3 out if it had none.
        Assert.DoesNotContain(saved.Keys, k => k >= 21504 && k < 21800 || k == 26112);
        if (before >= 0f) Assert.Equal(before, saved[3]); else Assert.False(saved.ContainsKey(3));
    }

    [Theory]
    [InlineData("lobby", "moon gravity", "Testing Moon Gravity.")]
    [InlineData("lobby", "Doge Ball", "Waiting for the lobby scoreboard.")]
    [InlineData("lobby", "recall", "Recall needs 3 previous effects and at least one available to replay.")]
    [InlineData("lobby", "lost and found", "Use an item first.")]
    [InlineData("lobby", "nothing", "Use !chaos test followed by an event name from Chaos Events.")]
    [InlineData("modOff", "moon gravity", "Enable Crazy Battle Golf first.")]
    [InlineData("cheatOff", "moon gravity", "Enable F7/F8 Cheat to test during a round.")]
    [InlineData("between", "moon gravity", "Wait for an active round.")]
    public void ChatCommandTestsAnEffectOrSaysWhy(string scene, string name, string reply)
    {
        // Only the cheat-off and between-rounds cases load a course. The lobby and mod-off cases
        // stay without one.
        T1Match.Round(course: scene != "lobby" && scene != "modOff");
        if (scene == "modOff") Rules.SetValue((R)18249, 0f);
        if (scene == "cheatOff") Rules.SetValue((R)18444, 0f);
        if (scene == "between") SingletonNetworkBehaviour<CourseManager>.Instance.NetworkmatchState = MatchState.None;
        TextChatManager.SendChatMessage("!chaos test " + name);
        Assert.Equal(reply, TextChatUi.Messages.First());
        // The reply is the first message, and it is the only message without the [CHAOS] tag.
        Assert.Single(TextChatUi.Messages, m => !m.Contains("[CHAOS]"));
        if (reply.StartsWith("Testing")) Assert.Equal(1f, Stored(21506));
    }

    [Fact]
    public void LobbyTestShowsTheHudAndTheRevealCard()
    {
        T1Match.Round(course: false);
        TextChatManager.SendChatMessage("!chaos test moon gravity");
        EngineLoop.Step();
        string drawn = Labels;
        foreach (string text in new[] { "LOBBY EVENT TEST", "EFFECTS", "Moon Gravity  50%", "10s", "CHAOS EFFECT", "Gravity has changed.  ·  50%" })
            Assert.Contains(text + "\n", drawn);
        Plugin.Run(10.1f);
        Assert.DoesNotContain("Moon Gravity", Labels);
    }

    [Fact]
    public void PauseMenuPanelTestsTheSelectedEffectDuringARound()
    {
        T1Match.Round();
        PauseMenu.IsPaused = true;
        try
        {
            EngineLoop.Step();
            GUIDriver.Press("Test Chaos effect");
            EngineLoop.Step();
            // Test now stays disabled until an effect is picked from the list.
            Assert.Contains(GUIDriver.Frame, d => d.Text == "Test now" && !d.Enabled);
            GUIDriver.Press("Moon Gravity");
            EngineLoop.Step();
            GUIDriver.Press("Test now");
            EngineLoop.Step();
            Assert.Contains("Testing Moon Gravity.", TextChatUi.Messages);
            Assert.True(ChaosEvents.Active(ChaosEvent.Moon));
        }
        finally { PauseMenu.IsPaused = false; }
    }

    [Theory]
    [InlineData(20, 0, 100f, 0f, "66%")] [InlineData(20, 10, 200f, 40f, "49.5%")] [InlineData(20, 0, 100f, 40f, "49.5%")]
    [InlineData(20, 0, 300f, 0f, "100%")] [InlineData(0, 0, 100f, 0f, "33%")]
    public void HudShowsTheComebackAdjustedEnhancedChance(int leader, int own, float bonus, float gap, string shown)
    {
        T1Match.Round();
        var states = CourseManager.PlayerStates;
        // Replaces our golfer's state with a score of own and adds a second connected golfer with
        // the leader's score.
        states[0] = new CourseManager.PlayerState { playerGuid = 1, courseScore = own, isConnected = true };
        states.Add(new CourseManager.PlayerState { playerGuid = 2, joinIndex = 1, courseScore = leader, isConnected = true });
        Rules.SetValue((R)20485, bonus);
        Rules.SetValue((R)20486, gap);
        Rules.SetValue((R)20480, 1f);
        EngineLoop.Run(2);
        // With no lead the chance shows 33%. A 20-point lead with bonus 100 shows 66%, bonus 300
        // shows the 100% cap, and gap 40 shows 49.5%.
        Assert.Contains("NEXT EFFECT\n15s\nEnhanced item chance\n" + shown + "\n", Labels);
    }
}
