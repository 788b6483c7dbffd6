/*
 * Gives each match rule a value for a mod preset. Normal returns the embedded JSON value, or the
 * game's own default for rules the table lacks. Other presets return fixed pairs for a few rules
 * and rescale timed event rules from the normal value. The static constructor fills the lookup
 * sets from ChaosRules.Groups and EventCatalog.All, so they are complete before Value or
 * PreservesCart is first used. PreservesCart only tests membership in the cart-related set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;

/// <summary>Rule values for the mod presets; normal values come from the embedded rule file.</summary>
internal static class ModPresets
{
    /// <summary>
    /// Keyed by the rule's integer value, because the JSON object keys are parsed into ints.
    /// </summary>
    private static readonly Dictionary<int, float> normal = LoadNormal();
    /// <summary>
    /// Bound to MatchSetupRules.GetDefaultValue with no instance, so it is called as a static
    /// method; Value uses it for rules missing from the JSON table.
    /// </summary>
    private static readonly Func<MatchSetupRules.Rule, float> fallback =
        AccessTools.MethodDelegate<Func<MatchSetupRules.Rule, float>>(
            AccessTools.Method(typeof(MatchSetupRules), "GetDefaultValue"), null, true);
    /// <summary>
    /// Maps a timed event's rule to the setting whose Min and Max clamp the rescaled value.
    /// </summary>
    private static readonly Dictionary<MatchSetupRules.Rule, ChaosSetting> durations =
        new Dictionary<MatchSetupRules.Rule, ChaosSetting>();
    private static readonly HashSet<MatchSetupRules.Rule> deadlines = new HashSet<MatchSetupRules.Rule>();
    private static readonly HashSet<MatchSetupRules.Rule> cartRules = new HashSet<MatchSetupRules.Rule>
    {
        MatchSetupRules.Rule.CartSpawnFrequency,
        MatchSetupRules.Rule.AmountIncrease_1,
        MatchSetupRules.Rule.AmountIncrease_2,
        MatchSetupRules.Rule.AmountIncrease_3,
        (MatchSetupRules.Rule)ChaosKey.DespawnLobbyWaterCarts
    };

    static ModPresets()
    {
        // Driver settings from DriverHunt onward and Camera settings from FlashCarts onward count
        // as cart rules, selected by numeric ChaosKey value.
        foreach (ChaosGroup group in ChaosRules.Groups)
            foreach (ChaosSetting setting in group.Settings)
                if (group.Toggle.Key == ChaosKey.Driver && setting.Key >= ChaosKey.DriverHunt ||
                    group.Toggle.Key == ChaosKey.Camera && setting.Key >= ChaosKey.FlashCarts)
                    cartRules.Add((MatchSetupRules.Rule)setting.Key);
        foreach (EventOption option in EventCatalog.All)
        {
            switch (option.Id)
            {
            case ChaosEvent.CrazyCarts:
            case ChaosEvent.ZombieCarts:
            case ChaosEvent.FreeCarts:
            case ChaosEvent.Ride:
            case ChaosEvent.CartRain:
            case ChaosEvent.RandomCartSize:
                // The event's base key and every one of its setting keys join the cart set.
                cartRules.Add(option.Key(0));
                foreach (ChaosSetting setting in option.Settings)
                    cartRules.Add((MatchSetupRules.Rule)setting.Key);
                // Skips the duration check below, so these cart events never get a rescaled
                // cadence.
                continue;
            case ChaosEvent.Bumper:
                cartRules.Add(option.Key(4));
                break;
            case ChaosEvent.Potato:
            case ChaosEvent.ShootOrDie:
                deadlines.Add(option.Key(1));
                break;
            }
            // Single throws unless exactly one setting shares the rule's number, and Add throws if
            // two events share a key.
            if (option.Seconds > 0 || option.UsesDraws)
                durations.Add(option.Key(1), option.Settings.Single(s => (int)s.Key == (int)option.Key(1)));
        }
    }

    internal static bool PreservesCart(MatchSetupRules.Rule rule)
    {
        return cartRules.Contains(rule);
    }

    private static Dictionary<int, float> LoadNormal()
    {
        using (Stream stream = typeof(ModPresets).Assembly.GetManifestResourceStream("CrazyBattleGolf.NormalModRules.json"))
        using (StreamReader reader = new StreamReader(stream))
            return JsonConvert.DeserializeObject<Dictionary<int, float>>(reader.ReadToEnd());
    }

    internal static float Value(ModPreset preset, MatchSetupRules.Rule rule)
    {
        float normalValue = normal.TryGetValue((int)rule, out normalValue) ? normalValue : fallback(rule);
        if (preset == ModPreset.Normal)
            return normalValue;
        // Any preset other than Normal and Light takes the second, heavier value.
        bool light = preset == ModPreset.Light;
        switch (rule)
        {
        case MatchSetupRules.Rule.ShootFromTee:
            return light ? 1.1f : 1.6f;
        case MatchSetupRules.Rule.ZombieCartMapLimitation:
            return light ? 45 : 10;
        case MatchSetupRules.Rule.AmountMultiplier:
            return light ? 3 : 25;
        case MatchSetupRules.Rule.WindStrength:
            return light ? 10 : 100;
        case MatchSetupRules.Rule.CupSize:
            return light ? 3 : 16;
        case MatchSetupRules.Rule.BallSizeMin:
            return light ? 1.5f : 4;
        case MatchSetupRules.Rule.HoleQuality:
            return light ? 6 : 24;
        case MatchSetupRules.Rule.BallSpin:
            return light ? 8 : 30;
        case MatchSetupRules.Rule.DistanceChaosBallRandomAmountOfPeople:
            return light ? 1 : 2;
        default:
            ChaosSetting duration;
            if (durations.TryGetValue(rule, out duration))
            {
                // Deadline events repeat faster on the heavier preset; the other
                // timed events repeat faster on the light preset.
                bool shortenRepeats = deadlines.Contains(rule) ? !light : light;
                // For a normal value of 10, shortening gives 6.5, which rounds away from zero to
                // 7; lengthening gives 15.
                float cadence = (float)Math.Round(normalValue * (shortenRepeats ? .65 : 1.5),
                    MidpointRounding.AwayFromZero);
                // The rounded cadence is then held within the setting's Min and Max.
                return Math.Max(duration.Min, Math.Min(duration.Max, cadence));
            }
            return normalValue;
        }
    }
}
