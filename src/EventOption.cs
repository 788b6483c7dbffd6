/*
 * Describes one timed chaos event and the match-setup settings that tune it. Each event owns a
 * block of 16 rule keys computed from its id, and each setting sits at a fixed offset in that
 * block. Read fetches the current value of a registered offset, clamped to its range. DrawTickets
 * combines the draw weight with the optional cup settings into a ticket count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// One row per timed event, with its match rules.
internal sealed class EventOption
{
    /// <summary>
    /// Ids below FirstLate map into a block starting at Common and later ids into a block starting
    /// at Late; each id takes Group consecutive keys.
    /// </summary>
    private const int Common = 20736, Late = 24576, Group = 16, FirstLate = 42;
    private const int Timer = 1, Percent = 15;
    private const int FirstRare = 22, LastRare = 26;
    internal const int CupDistance = 10;
    internal const int CupBonus = 11;
    internal const int RequireNearCup = 12;

    internal readonly ChaosEvent Id;
    internal readonly string Name, Description;
    internal readonly bool FullOnly;
    internal readonly int Seconds;
    internal MatchSetupRules.Rule Key(int offset = 0)
    {
        // Example: id 3 with offset 15 gives 20736 + 48 + 15 = 20799; id 42 with offset 1 gives
        // 24576 + 0 + 1 = 24577.
        return (MatchSetupRules.Rule)(((int)Id < FirstLate
            ? Common + (int)Id * Group
            : Late + ((int)Id - FirstLate) * Group) + offset);
    }

    internal MatchSetupRules.Rule WeightKey { get { return Key(Percent); } }

    internal readonly System.Collections.Generic.List<ChaosSetting> Settings =
        new System.Collections.Generic.List<ChaosSetting>();

    internal string PublicName
    {
        // ZombieCarts shows the FreeCarts name, found by using the FreeCarts id as an index into
        // the catalog.
        get { return Id == ChaosEvent.ZombieCarts ? EventCatalog.All[(int)ChaosEvent.FreeCarts].Name : Name; }
    }

    internal EventOption(ChaosEvent id, string name, string description,
        int seconds, bool full = false, int maxSeconds = 120)
    {
        Id = id;
        Name = name;
        Description = description;
        Seconds = seconds;
        FullOnly = full;
        if (seconds > 0) Add(Timer, "Duration", seconds, 1, maxSeconds, "{0} s");
        // UsesDraws reads Id, which is already assigned above. Rare events other than Recall get a
        // draw-count duration at the Timer offset.
        if (UsesDraws) Add(Timer, "Duration (draws)", 3, 1, 20, "{0}");
        // Every option registers a draw weight, so Weight can always be read.
        Add(Percent, "Draw weight", 100, 0, 500, "{0:0}%");
    }

    /// <summary>
    /// Returns the option itself so registrations can be chained.
    /// </summary>
    internal EventOption Add(int offset, string label, int initial, int min,
        int max, string format)
    {
        Settings.Add(new ChaosSetting((ChaosKey)Key(offset), label,
            initial, min, max, format, false));
        return this;
    }

    internal bool HasCupOdds { get; private set; }

    internal EventOption WithCupOdds(bool requireNearCup = false)
    {
        HasCupOdds = true;
        Add(CupDistance, "Player distance from cup", 75, 1, 300, "{0} m");
        Add(CupBonus, "Extra draw weight near cup", 100, 0, 900, "+{0:0}%");
        return Add(RequireNearCup, "Require a player near the cup",
            requireNearCup ? 1 : 0, 0, 1, null);
    }

    internal int DrawTickets(float nearestSquared)
    {
        int share = Weight;
        // Example: a weight of 100 with a 100% cup bonus gives 20000 tickets near the cup and
        // 10000 away, or 0 away when a nearby player is required.
        if (!HasCupOdds || share == 0) return share * 100;
        return GolferNearCup(nearestSquared) ? share * (100 + Read(CupBonus))
            : Read(RequireNearCup) != 0 ? 0 : share * 100;
    }

    internal bool GolferNearCup(float nearestSquared)
    {
        int radius = Read(CupDistance);
        // Squared distances are compared, so no square root is needed; a radius of 75 gives a
        // limit of 5625.
        return nearestSquared <= (float)radius * radius;
    }

    internal int Read(int offset)
    {
        MatchSetupRules.Rule key = Key(offset);
        foreach (ChaosSetting setting in Settings)
        {
            if (setting.Key != (ChaosKey)key) continue;
            float value = MatchSetupRules.GetValue(key);
            // A stored value that is not finite falls back to the default before clamping and
            // rounding.
            if (float.IsNaN(value) || float.IsInfinity(value)) value = setting.Default;
            return Mathf.RoundToInt(Mathf.Clamp(value, setting.Min, setting.Max));
        }
        // Reading an offset the option never registered throws, for example the cup offsets before
        // WithCupOdds has run.
        throw new ArgumentOutOfRangeException("offset");
    }

    /// <summary>
    /// Only an event marked FullOnly is disallowed, and only while HostOnly is set.
    /// </summary>
    internal bool Allowed { get { return !FullOnly || !ChaosRules.HostOnly; } }

    internal bool Rare
    {
        // Ids 22 to 26 inclusive are rare.
        get { return (int)Id >= FirstRare && (int)Id <= LastRare; }
    }

    internal int Weight
    {
        get { return Read(Percent); }
    }

    internal bool UsesDraws
    {
        get { return Rare && Id != ChaosEvent.Recall; }
    }

    /// <summary>
    /// An event with no duration and no draw count counts as one-shot.
    /// </summary>
    internal bool OneShot { get { return Seconds == 0 && !UsesDraws; } }
}
