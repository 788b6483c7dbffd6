/*
 * Makes every playing golfer look and behave as if smoke-bomb invisible while the ghost-golfers
 * chaos event runs. Tick runs at most every 0.1 seconds of unscaled time. It adds players to the
 * hidden set, drops those no longer playing, and refreshes each changed player's effects. Clear
 * reverts everyone when the game, mod or event stops. Patches reroute the game's invisibility
 * checks and suppress hidden players' name tags.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

/// <summary>Golfers turn invisible like the game's smoke bomb power-up.</summary>
internal static class GhostGolfers
{
    private static readonly HashSet<PlayerInfo> hidden = [];
    private static readonly List<PlayerInfo> removed = [];
    /// <summary>
    /// Zero lets the next active tick scan at once.
    /// </summary>
    private static double nextScan;

    private static void Refresh(PlayerInfo p)
    {
        if (p == null)
            return;

        // Re-running the vfx update makes the patched checks re-evaluate this player.
        p.Vfx.UpdateInvisibilityVfxType();
        p.PlayerId.InformIsSmokeBombInvisibilityActiveChanged();
    }

    internal static void Tick()
    {
        if (!SingletonBehaviour<GameManager>.HasInstance
            || !FenviTec.ModActive
            || !ChaosEvents.Active(ChaosEvent.GhostGolfers))
        {
            if (hidden.Count > 0)
                Clear();
            return;
        }

        if (Time.unscaledTimeAsDouble < nextScan)
            return;

        nextScan = Time.unscaledTimeAsDouble + 0.1;
        foreach (var player in EventWorld.Players())
        {
            if (hidden.Add(player))
                Refresh(player);
        }
        // Leavers are collected first because the set can't change while it is enumerated.
        foreach (var player in hidden)
        {
            if (!EventWorld.Playing(player))
                removed.Add(player);
        }
        foreach (var player in removed)
        {
            hidden.Remove(player);
            Refresh(player);
        }
        removed.Clear();
    }

    internal static void Clear()
    {
        // Hidden is emptied before Refresh runs, so each player's appearance reverts to the normal
        // smoke-bomb rule.
        removed.AddRange(hidden);
        hidden.Clear();
        nextScan = 0.0;
        foreach (var player in removed)
            Refresh(player);
        removed.Clear();
    }

    private static bool Invisible(PlayerInfo p) => hidden.Contains(p) || p.IsSmokeBombInvisibilityActive;

    /// <summary>
    /// A hidden golfer is detected only by themselves, so each player still sees their own
    /// character.
    /// </summary>
    private static bool Detect(PlayerInfo viewer, PlayerInfo subject) =>
        (hidden.Contains(subject) && viewer == subject) || (!hidden.Contains(subject) && viewer.CanDetectSmokeBombInvisiblePlayer(subject));

    [HarmonyPatch(typeof(PlayerVfx), nameof(PlayerVfx.UpdateInvisibilityVfxType))]
    private static class Appearance
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var smoke = AccessTools.PropertyGetter(typeof(PlayerInfo), nameof(PlayerInfo.IsSmokeBombInvisibilityActive));
            var detect = AccessTools.Method(typeof(PlayerInfo), nameof(PlayerInfo.CanDetectSmokeBombInvisiblePlayer));
            foreach (var instruction in code)
            {
                if (instruction.Calls(smoke) || instruction.Calls(detect))
                {
                    instruction.operand = AccessTools.Method(typeof(GhostGolfers),
                        instruction.Calls(smoke) ? nameof(Invisible) : nameof(Detect));
                    // The stack already holds the instance then its arguments, matching the static
                    // methods' parameter order, so Call replaces the instance call.
                    instruction.opcode = OpCodes.Call;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch]
    private static class NameTag
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            Expansion.LocalFunction(typeof(PlayerId), nameof(PlayerId.UpdateNameTagEnabled), "ShouldBeEnabled");

        private static void Postfix(PlayerId __instance, ref bool __result)
        {
            // Only true results change, so tags hidden for other reasons stay hidden.
            if (__result && hidden.Count > 0 && hidden.Contains(__instance.PlayerInfo))
                __result = false;
        }
    }
}
