/*
 * Tests the mod rules section injected into the match setup screen. Row finds a control by object
 * name, including inactive ones. Master flips the "Enable Crazy Battle Golf" dropdown, where index
 * 0 means on. T1Match.Stored reads the stored rule values, keyed by integers cast to R.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using R = MatchSetupRules.Rule;

public class MenuTests
{
    /// <summary>
    /// Inactive children are included, so rows in a hidden category are still found. Single throws
    /// if the name is missing or repeated.
    /// </summary>
    static T Row<T>(MatchSetupRules rules, string name) where T : Component =>
        rules.GetComponentsInChildren<T>(true).Single(o => o.name == name);

    static void Master(MatchSetupRules rules, bool on) =>
        rules.GetComponentsInChildren<DropdownOption>(true).First(o => o.name == "Enable Crazy Battle Golf").SetValue(on ? 0 : 1);

    [Fact]
    public void ModSectionIsInjectedWithItsMasterSwitch()
    {
        var rules = T1Match.Host();
        var categories = rules.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Categories");
        var swing = Row<SliderOption>(rules, "Swing Power");
        var texts = rules.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToList();
        Assert.Contains("MATCH SETUP   /   MOD RULES", texts);
        Assert.Contains("All players need the same mod version", texts);
        Assert.True(categories.gameObject.activeSelf);
        Assert.True(swing.transform.IsChildOf(categories));

        Master(rules, false);
        // Turning the master switch off stores 0 and hides the categories. It also moves the stock
        // Swing Power row back into the plain rules container.
        Assert.Equal(0f, T1Match.Stored[(R)18249]);
        Assert.False(categories.gameObject.activeSelf);
        Assert.Equal(rules.rulesContainer, swing.transform.parent);
    }

    [Theory]
    [InlineData(false, 10f)]
    [InlineData(true, 1.5f)]
    public void StockSliderRangeWidensWithTheMod(bool editWhileOff, float expected)
    {
        var rules = T1Match.Host();
        var swing = Row<SliderOption>(rules, "Swing Power");
        Assert.Equal(50f, swing.Slider.maxValue);
        swing.SetValue(10f);
        Assert.Equal(10f, T1Match.Stored[(R)5]);

        Master(rules, false);
        // With the mod off, the slider maximum drops from 50 to 2, and the stored 10 is clamped to
        // 2.
        Assert.Equal(2f, swing.Slider.maxValue);
        Assert.Equal(2f, T1Match.Stored[(R)5]);
        if (editWhileOff) swing.SetValue(1.5f);

        Master(rules, true);
        Assert.Equal(50f, swing.Slider.maxValue);
        // Turning the mod back on restores the 10 that was clamped away, unless the value was
        // edited while off, in which case the edit of 1.5 stays.
        Assert.Equal(expected, T1Match.Stored[(R)5]);
    }

    [Theory]
    [InlineData("250", 2.5f)] [InlineData("150,5 %", 1.5f)] [InlineData("99999", 50f)]
    [InlineData("abc", 1f)] [InlineData("1e3", 1f)]
    public void HostTypesAnExactSliderValue(string typed, float expected)
    {
        var rules = T1Match.Host();
        var swing = Row<SliderOption>(rules, "Swing Power");
        var editor = swing.label.GetComponent<RuleValueEditor>();
        editor.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
        var input = swing.GetComponentInChildren<TMP_InputField>();
        // The editor shows the stored 1 as the percent text "100". The rows show "250" storing
        // 2.5, "150,5 %" storing 1.5, "99999" clamping to the maximum of 50, and "abc" or "1e3"
        // leaving 1 in place.
        Assert.Equal("100", input.text);
        input.text = typed;
        input.DeactivateInputField();
        Assert.Equal(expected, T1Match.Stored[(R)5], 4);
        // Closing the field removes the editor.
        Assert.Null(swing.GetComponentInChildren<TMP_InputField>());
    }

    [Theory]
    [InlineData("Light", 10f, 90f)]
    [InlineData("Heavy", 23f, 39f)]
    public void PresetButtonsRescaleEventsButKeepProtectedRules(string preset, float wind, float potato)
    {
        var rules = T1Match.Host();
        // These four rules are set to 7 before a preset is applied, to check that presets leave
        // them alone.
        foreach (int key in new[] { 18243, 18444, 20785, 18443 }) rules.SetValue((R)key, 7f);
        Row<Button>(rules, preset).onClick.Invoke();
        var stored = T1Match.Stored;
        Assert.Equal(wind, stored[(R)20865]);
        Assert.Equal(potato, stored[(R)21169]);
        // The master switch stays on through a preset.
        Assert.Equal(1f, stored[(R)18249]);
        foreach (int key in new[] { 18243, 18444, 20785, 18443 }) Assert.Equal(7f, stored[(R)key]);
    }

    [Fact]
    public void PresetButtonHighlightFollowsTheAppliedPreset()
    {
        var rules = T1Match.Host();
        foreach (string preset in new[] { "Light", "Heavy", "Normal" })
        {
            // After each click, only the clicked preset is Green and the others are Soft.
            Row<Button>(rules, preset).onClick.Invoke();
            foreach (string other in new[] { "Light", "Normal", "Heavy" })
                Assert.Equal(other == preset ? MatchCardStyle.Green : MatchCardStyle.Soft, Row<Button>(rules, other).GetComponent<Image>().color);
        }
    }

    [Fact]
    public void AnEventSpeedBelowTheSliderRangeStaysAndIsRestoredAfterwards()
    {
        Plugin.Match();
        Events.Option(ChaosEvent.Speed, 2, 40);
        Events.Option(ChaosEvent.Speed, 3, 40);
        Events.Start(ChaosEvent.Speed);
        // The event's 40 sets a move speed of 0.4, below the slider's range, and the value is
        // kept. After 11 s it is back to 1.
        Assert.Equal(0.4f, MatchSetupRules.GetValue(R.MoveSpeed));
        Plugin.Run(11f);
        Assert.Equal(1f, MatchSetupRules.GetValue(R.MoveSpeed));
    }

    [Fact]
    public void ASaveWithoutTheMasterSwitchKeepsItOff()
    {
        var m = Plugin.Match();
        Master(m.Rules, false);
        var save = new MatchSetupMenu.ServerValues();
        m.Rules.Serialize(save);
        // The master key is removed from the save, to check that loading it keeps the switch off
        // rather than falling back to on.
        int i = save.ruleKeys.IndexOf((R)18249);
        save.ruleKeys.RemoveAt(i);
        save.ruleValues.RemoveAt(i);
        m.Rules.Deserialize(save);
        Assert.Equal(0f, T1Match.Stored[(R)18249]);
    }
}
