// Stand-in for the game: MatchSetupRules (the synced match rules and their menu rows) and MatchSetupMenu.ServerValues (a saved lobby).
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public class MatchSetupRules : SingletonNetworkBehaviour<MatchSetupRules>
{
    public enum Rule
    {
        MoveSpeed = 3,
        CartSpeed = 4,
        SwingPower = 5,
        HitOtherPlayersBalls = 6,
        Mines = 7,
        LuckyBoxRewardsAltered = 8,
        PLAYER_COLLISION = 9,
        StartWithCarts = 10,
        CartSpawnFrequency = 11,
        AmountIncrease_1 = 12,
        AmountIncrease_2 = 13,
        AmountIncrease_3 = 14,
        ShootFromTee = 15,
        ZombieCartMapLimitation = 16,
        AmountMultiplier = 17,
        WindStrength = 18,
        CupSize = 19,
        Wind = 20,
        BallSizeMin = 21,
        HoleQuality = 22,
        BallSpin = 23,
        DistanceChaosBallRandomAmountOfPeople = 24,
    }

    public enum Preset { Default, Classic, Custom }

    [Serializable]
    public struct ItemPoolId : IEquatable<ItemPoolId>
    {
        public int pool;
        public ItemType item;

        public static ItemPoolId Get(int pool, ItemType item) => new ItemPoolId { pool = pool, item = item };
        public bool Equals(ItemPoolId other) => pool == other.pool && item == other.item;
        public override bool Equals(object obj) => obj is ItemPoolId other && Equals(other);
        public override int GetHashCode() => pool * 397 ^ (int)item;
    }

    static readonly Dictionary<Rule, float> stockDefaults = new Dictionary<Rule, float>
    {
        { Rule.MoveSpeed, 1f }, { Rule.CartSpeed, 1f }, { Rule.SwingPower, 1f }, { Rule.HitOtherPlayersBalls, 0f },
        { Rule.Mines, 1f }, { Rule.PLAYER_COLLISION, 1f }, { Rule.CartSpawnFrequency, 1f }, { Rule.AmountMultiplier, 1f },
        { Rule.Wind, 1f }, { Rule.WindStrength, 1f }, { Rule.CupSize, 1f }, { Rule.BallSizeMin, 1f }, { Rule.ShootFromTee, 1f },
    };

    readonly SyncDictionary<Rule, float> rules = new SyncDictionary<Rule, float>();
    readonly SyncDictionary<ItemPoolId, float> spawnChances = new SyncDictionary<ItemPoolId, float>();
    readonly Dictionary<Rule, SliderOption> sliderLookup = new Dictionary<Rule, SliderOption>();
    readonly Dictionary<Rule, DropdownOption> onOffDropdownLookup = new Dictionary<Rule, DropdownOption>();
    bool isPresetSuppressed;
    bool isRefreshing;
    Preset preset;

    public SliderOption sliderOptionTemplate;
    public DropdownOption dropdownOptionTemplate;
    public Transform rulesContainer;
    public ItemPool[] defaultItemPools = new ItemPool[0];

    public static float GetValue(Rule rule)
    {
        if (HasInstance && Instance.rules.TryGetValue(rule, out float value)) return value;
        return GetDefaultValue(rule);
    }

    public static bool GetValueAsBool(Rule rule) => GetValue(rule) != 0f;

    static float GetDefaultValue(Rule rule) => stockDefaults.TryGetValue(rule, out float value) ? value : 0f;

    public static float GetSpawnChanceWeight(int pool, ItemPool.ItemSpawnChance chance) =>
        HasInstance && Instance.spawnChances.TryGetValue(ItemPoolId.Get(pool, chance.item), out float weight) ? weight : chance.spawnChanceWeight;

    public void SetValue(Rule rule, float value)
    {
        rules[rule] = value;
        if (!isPresetSuppressed && preset != Preset.Custom) preset = Preset.Custom;
    }

    public void SetPreset(Preset value)
    {
        preset = value;
        if (value != Preset.Custom && isServer) ResetRules();
    }

    void ResetRules()
    {
        bool suppressed = isPresetSuppressed;
        isPresetSuppressed = true;
        rules.Clear();
        foreach (KeyValuePair<Rule, float> stock in stockDefaults) rules[stock.Key] = stock.Value;
        RefreshRows();
        isPresetSuppressed = suppressed;
    }

    public void Initialize()
    {
        if (isServer && rules.Count == 0) ResetRules();
        rules.OnChange += OnRuleChanged;
        if (rulesContainer == null)
        {
            GameObject scroll = new GameObject("Rules", typeof(RectTransform), typeof(ScrollRect));
            scroll.transform.SetParent(transform, false);
            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup));
            content.transform.SetParent(scroll.transform, false);
            scroll.GetComponent<ScrollRect>().content = (RectTransform)content.transform;
            rulesContainer = content.transform;
        }
        InitSlider(Row(sliderOptionTemplate, "Player Speed"), Rule.MoveSpeed, "{0}%", Round, 0.5f, 2f, 100f);
        InitSlider(Row(sliderOptionTemplate, "Cart Speed"), Rule.CartSpeed, "{0}%", Round, 0.5f, 3f, 100f);
        InitSlider(Row(sliderOptionTemplate, "Swing Power"), Rule.SwingPower, "{0}%", Round, 0.5f, 2f, 100f);
        InitDropdownOnOff(Row(dropdownOptionTemplate, "Hit Other Players' Balls"), Rule.HitOtherPlayersBalls, null);
    }

    static float Round(float value) => Mathf.Round(value * 10f) / 10f;

    T Row<T>(T template, string label) where T : Component
    {
        T row = template != null ? Instantiate(template, rulesContainer, false) : new GameObject(label, typeof(RectTransform)).AddComponent<T>();
        row.transform.SetParent(rulesContainer, false);
        row.name = label;
        return row;
    }

    void InitSlider(SliderOption sliderOption, Rule rule, string format, Func<float, float> roundingFunction,
        float minValue = 0f, float maxValue = float.MaxValue, float valueMultiplier = 1f)
    {
        sliderLookup[rule] = sliderOption;
        sliderOption.SetLimits(minValue, maxValue == float.MaxValue ? sliderOption.Slider.maxValue : maxValue);
        sliderOption.Slider.interactable = isServer;
        void ShowText() => sliderOption.SetValueText(string.Format(format, Mathf.Round(sliderOption.value * valueMultiplier * 100f) / 100f));
        sliderOption.Slider.onValueChanged.AddListener(value =>
        {
            float rounded = roundingFunction != null ? roundingFunction(value) : value;
            ShowText();
            if (isServer && !isRefreshing && (!rules.TryGetValue(rule, out float old) || old != rounded)) SetValue(rule, rounded);
        });
        sliderOption.SetValue(GetValue(rule));
        ShowText();
    }

    void InitDropdownOnOff(DropdownOption dropdownOption, Rule rule, Action<bool> onChanged)
    {
        onOffDropdownLookup[rule] = dropdownOption;
        dropdownOption.Interactable = isServer;
        dropdownOption.Dropdown.onValueChanged.AddListener(index =>
        {
            float value = index == 0 ? 1f : 0f;
            if (isServer && !isRefreshing && (!rules.TryGetValue(rule, out float old) || old != value)) SetValue(rule, value);
            onChanged?.Invoke(value != 0f);
        });
        dropdownOption.SetValue(GetValueAsBool(rule) ? 0 : 1);
    }

    void OnRuleChanged(SyncIDictionary<Rule, float>.Operation op, Rule rule, float value) => RefreshRow(rule);

    void RefreshRows()
    {
        foreach (Rule rule in sliderLookup.Keys) RefreshRow(rule);
        foreach (Rule rule in onOffDropdownLookup.Keys) RefreshRow(rule);
    }

    // A refresh shows the synced value; the rows' listeners write only a user's change.
    void RefreshRow(Rule rule)
    {
        bool suppressed = isPresetSuppressed, refreshing = isRefreshing;
        isPresetSuppressed = isRefreshing = true;
        if (sliderLookup.TryGetValue(rule, out SliderOption slider) && slider != null && slider.value != GetValue(rule)) slider.SetValue(GetValue(rule));
        if (onOffDropdownLookup.TryGetValue(rule, out DropdownOption dropdown) && dropdown != null) dropdown.SetValue(GetValueAsBool(rule) ? 0 : 1);
        isPresetSuppressed = suppressed;
        isRefreshing = refreshing;
    }

    public void Serialize(MatchSetupMenu.ServerValues values)
    {
        values.rulePreset = preset;
        values.ruleKeys = new List<Rule>(rules.Keys);
        values.ruleValues = new List<float>();
        foreach (Rule key in values.ruleKeys) values.ruleValues.Add(rules[key]);
        values.spawnChanceHash = GetAllItemPoolsHash();
        values.spawnChanceKeys = new List<ItemPoolId>();
        values.spawnChanceValues = new List<float>();
        for (int pool = 0; pool < defaultItemPools.Length; pool++)
            foreach (ItemPool.ItemSpawnChance chance in GetDefaultItemPool(pool).SpawnChances)
            {
                values.spawnChanceKeys.Add(ItemPoolId.Get(pool, chance.item));
                values.spawnChanceValues.Add(GetSpawnChanceWeight(pool, chance));
            }
    }

    public void Deserialize(MatchSetupMenu.ServerValues values)
    {
        bool suppressed = isPresetSuppressed;
        isPresetSuppressed = true;
        preset = values.rulePreset;
        rules.Clear();
        if (values.ruleKeys != null && values.ruleValues != null)
            for (int i = 0; i < values.ruleKeys.Count && i < values.ruleValues.Count; i++) rules[values.ruleKeys[i]] = values.ruleValues[i];
        spawnChances.Clear();
        if (values.spawnChanceHash == GetAllItemPoolsHash() && values.spawnChanceKeys != null && values.spawnChanceValues != null)
            for (int i = 0; i < values.spawnChanceKeys.Count && i < values.spawnChanceValues.Count; i++)
                spawnChances[values.spawnChanceKeys[i]] = values.spawnChanceValues[i];
        RefreshRows();
        isPresetSuppressed = suppressed;
    }

    ItemPool GetDefaultItemPool(int index) => index >= 0 && index < defaultItemPools.Length ? defaultItemPools[index] : null;

    int GetAllItemPoolsHash()
    {
        int hash = 17;
        for (int pool = 0; pool < defaultItemPools.Length; pool++)
            foreach (ItemPool.ItemSpawnChance chance in defaultItemPools[pool].SpawnChances)
                hash = unchecked(hash * 31 + pool * 7919 + (int)chance.item * 131 + (int)(chance.spawnChanceWeight * 1000f));
        return hash;
    }
}

public class MatchSetupMenu : MonoBehaviour
{
    [Serializable]
    public class ServerValues
    {
        public MatchSetupRules.Preset rulePreset;
        public List<MatchSetupRules.Rule> ruleKeys = new List<MatchSetupRules.Rule>();
        public List<float> ruleValues = new List<float>();
        public int spawnChanceHash;
        public List<MatchSetupRules.ItemPoolId> spawnChanceKeys = new List<MatchSetupRules.ItemPoolId>();
        public List<float> spawnChanceValues = new List<float>();
    }
}
