using System;
using System.Linq;
using Mirror;
using UnityEngine;

/// <summary>
/// A three-second warning before each relocation event. The deadline is stored as a network time, so every
/// client counts down the same seconds.
/// </summary>
internal static class TeleportWarning
{
    /// <summary>Seconds of warning before the relocation is applied.</summary>
    internal const int Seconds = 3;

    private const MatchSetupRules.Rule WarnLostGolfers = (MatchSetupRules.Rule)26124;
    private const MatchSetupRules.Rule WarnTeleport = (MatchSetupRules.Rule)26125;
    private const MatchSetupRules.Rule WarnSwap = (MatchSetupRules.Rule)26126;

    /// <summary>
    /// Any other event maps to 0, which Handles reads as no warning.
    /// </summary>
    private static MatchSetupRules.Rule Key(ChaosEvent id) =>
        id == ChaosEvent.Teleport ? WarnTeleport
      : id == ChaosEvent.Swap ? WarnSwap
      : id == ChaosEvent.LostGolfers ? WarnLostGolfers
      : 0;

    /// <summary>Whether the event warns at all — every relocation does.</summary>
    internal static bool Handles(ChaosEvent id) => Key(id) != 0;

    /// <summary>Its absolute value is the deadline; a negative sign marks an unannounced warning.</summary>
    internal static double CardDeadline(ChaosEvent id) => ChaosEvents.Read(Key(id));
    /// <summary>
    /// The sign only marks announcement; the deadline is its magnitude.
    /// </summary>
    internal static double Due(ChaosEvent id) => Math.Abs(CardDeadline(id));

    /// <summary>The warning's own clock starts: the network time every client reads the seconds from.</summary>
    internal static void Begin(ChaosEvent id, bool announce)
    {
        // Deadlines are network times, so every client counts down the same three seconds.
        float deadline = (float)(NetworkTime.time + Seconds);
        // The value is negated when the warning is not announced.
        Expansion.Write(Key(id), announce ? deadline : -deadline);
    }

    /// <summary>Drops the warning.</summary>
    internal static void Cancel(ChaosEvent id) { if (Handles(id)) Expansion.Remove(Key(id)); }

    /// <summary>The relocation itself, applied at the deadline: everyone at once.</summary>
    internal static void Execute(ChaosEvent id)
    {
        // Swap takes every player at once, with a single start time.
        if (id == ChaosEvent.Swap) { TradingPlaces.Start(EventWorld.Players().ToList(), Expansion.Now); return; }
        if (id == ChaosEvent.LostGolfers) { CourseHazards.GetLost(); return; }
        // Only players whose own ball is visible and who are not respawning or drowning are moved.
        foreach (var p in EventWorld.Players())
            if (p.AsGolfer?.OwnBall != null && !p.AsGolfer.OwnBall.IsHidden && !p.Movement.IsRespawningOrDrowning)
                ExpansionNetwork.TeleportToBall(p);
    }

    /// <summary>The events that warn before relocating.</summary>
    internal static readonly ChaosEvent[] Effects = { ChaosEvent.LostGolfers, ChaosEvent.Teleport, ChaosEvent.Swap };
}

/// <summary>
/// A title scanline: the label drawn again, clipped to a bright vertical band. The clip moves over whole
/// pixels only, so fractional positions never smear the label against its base.
/// </summary>
internal static class TextSheen
{
    internal static void Draw(Rect area, GUIContent text, GUIStyle style,
                              float center, float radius, Color light)
    {
        // A band wholly outside the area draws nothing.
        if (center + radius <= area.xMin || center - radius >= area.xMax) return;
        Color saved = GUI.color;
        try
        {
            // Four passes, each narrower and brighter than the last.
            for (int i = 0; i < 4; i++)
            {
                // The half-widths are radius times 1, 0.77, 0.54 and 0.31.
                float half = radius * (1f - i * .23f);
                // Rounded edges keep the clip on whole pixels.
                float lo = Mathf.Max(area.xMin, Mathf.Round(center - half));
                float hi = Mathf.Min(area.xMax, Mathf.Round(center + half));
                if (hi <= lo) continue;
                // The group clips the label to the band; coordinates inside are relative to it.
                GUI.BeginGroup(new Rect(lo, area.y, hi - lo, area.height));
                try
                {
                    // Alpha runs 0.22, 0.34, 0.46 and 0.58 times the light's alpha.
                    GUI.color = new Color(light.r, light.g, light.b, light.a * (.22f + .12f * i));
                    // The offset cancels the group's origin, so the copy lines up with the base
                    // label.
                    GUI.Label(new Rect(area.x - lo, 0f, area.width, area.height), text, style);
                }
                finally { GUI.EndGroup(); }
            }
        }
        finally { GUI.color = saved; }
    }
}
