// Stand-in for HarmonyX (BepInEx's Harmony build): the two members the plug-in calls that Lib.Harmony 2.4.3 lacks.
using System;
using HarmonyLib;

// In the global namespace, not HarmonyLib: HarmonyX has these as instance members, so src calls them from files
// that only name HarmonyLib.Harmony in full (EventWorld.cs, RailBall.cs have no `using HarmonyLib;`).
public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches) =>
        useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
}
