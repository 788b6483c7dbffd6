/*
 * Adds event logic on top of the match rules: rule keys built from plain numbers hold per-event
 * state in the synced rule store. Begin and End fire when a chaos event starts or stops, roll its
 * random settings from its sliders through Read and Range, and write them as rules. Label turns
 * those stored values into display text. ServerTick and ClientTick fan out to the effect classes
 * every frame, and Reset undoes local time scale and effect state.
 */
using System;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class Expansion {
    internal const MatchSetupRules.Rule Bonus = (MatchSetupRules.Rule)20485;
    internal const MatchSetupRules.Rule Gap = (MatchSetupRules.Rule)20486;
    /// <summary>
    /// Secret through ClockRate form the runtime key range that RuntimeKey checks.
    /// </summary>
    internal const MatchSetupRules.Rule Secret = (MatchSetupRules.Rule)26112, Blind = (MatchSetupRules.Rule)26113, Reverse = (MatchSetupRules.Rule)26114, Shape = (MatchSetupRules.Rule)26115;
    internal const MatchSetupRules.Rule CupX = (MatchSetupRules.Rule)26116, CupY = (MatchSetupRules.Rule)26117, CupZ = (MatchSetupRules.Rule)26118, CupMoved = (MatchSetupRules.Rule)26119, BlurPercent = (MatchSetupRules.Rule)26120, CupIdLow = (MatchSetupRules.Rule)26121, CupIdHigh = (MatchSetupRules.Rule)26122, RolledHoleSize = (MatchSetupRules.Rule)26123, ClockReal = (MatchSetupRules.Rule)26128, ClockGame = (MatchSetupRules.Rule)26129, ClockRate = (MatchSetupRules.Rule)26130;
    /// <summary>
    /// Time scale last set by the warp, or 0 when none is in effect; WarpTick and RestoreTime use 0
    /// as the sign to capture or stop restoring oldScale.
    /// </summary>
    static float applied;
    static float oldScale = 1f;
    /// <summary>
    /// Secret stores the event id plus one, so 0 or a missing key means no hidden event; for
    /// example, 5 yields event 4.
    /// </summary>
    internal static ChaosEvent? Hidden { get { int n = (int)ChaosEvents.Read(Secret); return n > 0 ? (ChaosEvent?)(n - 1) : null; } }
    internal static void Write(MatchSetupRules.Rule k, float v) { FenviTec.StoredRules.Invoke(SingletonNetworkBehaviour<MatchSetupRules>.Instance)[k] = v; }
    /// <summary>
    /// Removes the key only on the server and only while the rules object exists; in every other
    /// case it does nothing.
    /// </summary>
    internal static void Remove(MatchSetupRules.Rule k) { if (SingletonNetworkBehaviour<MatchSetupRules>.HasInstance && NetworkServer.active) FenviTec.StoredRules.Invoke(SingletonNetworkBehaviour<MatchSetupRules>.Instance).Remove(k); }
    internal static bool RuntimeKey(MatchSetupRules.Rule k) { return k >= Secret && k <= ClockRate; }
    /// <summary>
    /// The upper bound is exclusive of ClockReal, so the three clock keys stay and the game clock
    /// keeps running across this clear.
    /// </summary>
    internal static void ClearRuntime() { for (int i = (int)Secret; i < (int)ClockReal; i++) Remove((MatchSetupRules.Rule)i); }
    internal static int Read(ChaosEvent id, int i) { return EventCatalog.All[(int)id].Read(i); }
    /// <summary>
    /// Slider pairs may be stored in either order: a=80 and b=50 give Random.Range(50, 81), a whole
    /// number from 50 to 80 inclusive.
    /// </summary>
    internal static int Range(ChaosEvent id, int i) { int a = Read(id, i), b = Read(id, i + 1); return UnityEngine.Random.Range(Math.Min(a, b), Math.Max(a, b) + 1); }

    // Unbalanced or equal sliders give the full band; balanced ones keep the
    // roll on one side of 100%, slower or faster.
    static (int, int) WarpSpeedBand(int a, int b, bool balanced, bool faster) {
        int low = Math.Min(a, b), high = Math.Max(a, b);
        if (!balanced || low == high) return (low, high);
        // For example, 50 and 150 balanced give 50–99 when slower and 101–150 when faster; 50 and
        // 100 always give 50–99, since that band never reaches above 100.
        if (high <= 100 || (low < 100 && !faster)) return (low, Math.Min(99, high));
        return (Math.Max(101, low), high);
    }

    // Game time goes on from the last stored point at the stored rate, so a
    // new rate does not make the clock jump.
    internal static double Now {
        // With anchors real=10 and game=10, rate 200, and network time 13, this gives 10 +
        // 3*200/100 = 16. A rate of 0 (unset) falls back to raw network time.
        get { double real = NetworkTime.time; float rate = ChaosEvents.Read(ClockRate); return rate > 0 ? ChaosEvents.Read(ClockGame) + (real - ChaosEvents.Read(ClockReal)) * rate / 100 : real; }
    }
    /// <summary>
    /// Now is read before the anchors are overwritten, since it depends on them; the new segment
    /// starts from the current game time.
    /// </summary>
    static void Rate(int rate) { double now = Now; Write(ClockReal, (float)NetworkTime.time); Write(ClockGame, (float)now); Write(ClockRate, rate); }
    static bool steering(ChaosEvent e) { return e == ChaosEvent.Drone || e == ChaosEvent.Seek || e == ChaosEvent.ComingHome; }
    internal static bool Conflict(ChaosEvent a, ChaosEvent b) {
        // The check is symmetric: an event always conflicts with itself, and any two of the
        // steering events conflict with each other.
        return a == b || (steering(a) && steering(b))
            || a == ChaosEvent.GettingHot && b == ChaosEvent.IceAge || b == ChaosEvent.GettingHot && a == ChaosEvent.IceAge
            || a == ChaosEvent.JustFinish && (b == ChaosEvent.BackToSpawn || b == ChaosEvent.Protection)
            || b == ChaosEvent.JustFinish && (a == ChaosEvent.BackToSpawn || a == ChaosEvent.Protection)
            || a == ChaosEvent.Size && b == ChaosEvent.RandomPlayerSize || b == ChaosEvent.Size && a == ChaosEvent.RandomPlayerSize
            || a == ChaosEvent.Scammer && b == ChaosEvent.Communist || b == ChaosEvent.Scammer && a == ChaosEvent.Communist;
    }
    internal static System.Reflection.MethodInfo LocalFunction(System.Type owner, string enclosing, string function) {
        // Picks out a local function by its generated name prefix. Single throws unless exactly
        // one declared method matches.
        string prefix = "<" + enclosing + ">g__" + function + "|";
        return owner.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
            .Single(method => method.Name.StartsWith(prefix, StringComparison.Ordinal));
    }
    internal static void Install(Harmony h) {
        Type[] containers = { typeof(MatchScores), typeof(GolferEffects), typeof(BallEffects), typeof(DecoyDeflections), typeof(SizeEvents), typeof(ShootOrDie), typeof(LuckyBoxes), typeof(DriveThrough), typeof(GhostGolfers), typeof(IceAge), typeof(CourseHazards), typeof(IcySurface), typeof(NightLighting), typeof(CourseBlur), typeof(ExpansionNetwork) };
        // Only nested types carrying HarmonyPatch are patched; other nested types are skipped.
        foreach (Type container in containers) foreach (Type type in container.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) if (Attribute.IsDefined(type, typeof(HarmonyPatch))) h.PatchAll(type);
    }

    internal static void Begin(ChaosEvent id) {
        // SizeEvents sees every event before the switch, and CourseHazards after it, so rolled
        // rules are already written when hazards start.
        SizeEvents.Begin(id);
        switch (id) {
            case ChaosEvent.LuckyBoxes: LuckyBoxes.MarkCourse(); break;
            case ChaosEvent.DriveThrough: DriveThrough.Serve(); break;
            case ChaosEvent.IceAge: IceAge.FreezeGolfers(); break;
            case ChaosEvent.GettingHot: RoundRelocation.Ignite(); break;
            case ChaosEvent.SelfProtection: RoundRelocation.Shield(); break;
            case ChaosEvent.BackToSpawn: RoundRelocation.ToTees(); break;
            case ChaosEvent.JustFinish: RoundRelocation.ToGreen(Read(id, 2)); break;
            case ChaosEvent.Only: LuckyBoxes.SetTimed(true); break;
            case ChaosEvent.RandomHole: Write(RolledHoleSize, Range(id, 2)); break;
            case ChaosEvent.Blur: Write(BlurPercent, Range(id, 2)); break;
            // Slider 2 is a percent chance: 30 gives value 2, shown as Extra, about 30% of the
            // time, and 1 otherwise.
            case ChaosEvent.Blind: Write(Blind, UnityEngine.Random.Range(0, 100) < Read(id, 2) ? 2 : 1); break;
            // Slider 3 gives the chance of 3 (Both). Otherwise slider 2 gives the chance of 1
            // (Camera), and else it is 2 (Movement).
            case ChaosEvent.Reverse: { int alone = UnityEngine.Random.Range(0, 100) < Read(id, 2) ? 1 : 2; Write(Reverse, UnityEngine.Random.Range(0, 100) < Read(id, 3) ? 3 : alone); break; }
            // Weights cube=3 and egg=1 make Range(0,4) below 3 a 75% chance of 2 (Cube). When both
            // weights are zero, the split becomes even.
            case ChaosEvent.Shape: { int cube = Read(id, 3), egg = Read(id, 4); if (cube + egg == 0) { cube = egg = 1; } Write(Shape, UnityEngine.Random.Range(0, cube + egg) < cube ? 2 : 3); break; }
            // The coin for faster is only flipped when slider 4 marks the band as balanced.
            case ChaosEvent.Warp: { bool balanced = Read(id, 4) != 0; var rates = WarpSpeedBand(Read(id, 2), Read(id, 3), balanced, balanced && UnityEngine.Random.Range(0, 2) == 1); Rate(UnityEngine.Random.Range(rates.Item1, rates.Item2 + 1)); break; }
            case ChaosEvent.Sticky: BallEffects.ArmMovingBalls(); break;
            case ChaosEvent.Comeback: MatchScores.Comeback(); break;
        }
        CourseHazards.Begin(id);
    }

    internal static void End(ChaosEvent id) {
        TeleportWarning.Cancel(id);
        if (id == ChaosEvent.IceAge) IceAge.Clear();
        if (id == ChaosEvent.Only) LuckyBoxes.SetTimed(false);
        if (id == ChaosEvent.Blur) Remove(BlurPercent);
        if (id == ChaosEvent.Blind) Remove(Blind);
        if (id == ChaosEvent.Reverse) Remove(Reverse);
        if (id == ChaosEvent.Shape) Remove(Shape);
        // The rate goes back to 100 instead of being removed, so game time carries on from where
        // the warp left it; this write needs the server and the rules object.
        if (id == ChaosEvent.Warp && NetworkServer.active && SingletonNetworkBehaviour<MatchSetupRules>.HasInstance) Rate(100);
        CourseHazards.End(id); BallEffects.End(id);
    }

    internal static string Label(ChaosEvent id, string name) {
        // ToString("0") rounds the stored float to a whole percent.
        if (id == ChaosEvent.RandomHole) return name + " " + ChaosEvents.Read(RolledHoleSize).ToString("0") + "%";
        if (id == ChaosEvent.Blur) return name + " " + ChaosEvents.Read(BlurPercent).ToString("0") + "%";
        if (id == ChaosEvent.Warp) return name + " " + ChaosEvents.Read(ClockRate).ToString("0") + "%";
        if (id == ChaosEvent.Blind && ChaosEvents.Read(Blind) == 2) return name + " Extra";
        if (id == ChaosEvent.Reverse) return name + " · " + ((int)ChaosEvents.Read(Reverse) == 2 ? "Movement" : (int)ChaosEvents.Read(Reverse) == 1 ? "Camera" : "Both");
        if (id == ChaosEvent.Shape) { int s = (int)ChaosEvents.Read(Shape); return name + (s == 3 ? " · Egg" : s == 2 ? " · Cube" : ""); }
        // When no leader name comes back, the plain name is used.
        if (id == ChaosEvent.Leader) { string holder = MatchScores.LeaderName(); if (!string.IsNullOrWhiteSpace(holder)) return name + " · " + holder; }
        return name;
    }

    internal static void ServerTick(double now) {
        IceAge.ServerTick(); ShootOrDie.Tick(now); EventWind.Tick(); CourseHazards.Tick(now); GolferEffects.Bump(); BallEffects.DecoyTick();
    }

    internal static void ClientTick() {
        DriveThrough.Tick(); GhostGolfers.Tick(); IceAge.ReleaseFrozenRider(); WarpTick(); GolferEffects.Tick(); CourseHazards.ApplyCup(); IcySurface.Tick();
    }

    // While the warp event is active, the local time scale follows the stored rate.
    static void WarpTick() {
        float rate = ChaosEvents.Read(ClockRate);
        // The scale leaves 1 only when a positive rate other than 100 is stored and the warp event
        // is active; 150 gives 1.5.
        float scale = rate > 0 && rate != 100 && ChaosEvents.Active(ChaosEvent.Warp) ? rate / 100 : 1;
        GolferEffects.UpdateAudio(scale);
        if (scale != 1) {
            // The base scale is captured only on the first warped tick. Each tick multiplies that
            // saved base, so the factor never compounds.
            if (applied == 0) oldScale = Time.timeScale;
            applied = oldScale * scale; Time.timeScale = applied; return;
        }
        RestoreTime();
    }
    /// <summary>
    /// The old scale is put back only if Time.timeScale still equals what the warp set, so a scale
    /// changed elsewhere is kept; applied is cleared in both cases.
    /// </summary>
    static void RestoreTime() { if (applied != 0) { if (Mathf.Approximately(Time.timeScale, applied)) Time.timeScale = oldScale; applied = 0; } }

    /// <summary>
    /// RestoreTime runs first, so a match reset never leaves a warped time scale behind.
    /// </summary>
    internal static void Reset() { RestoreTime(); MatchScores.Reset(); CourseHazards.Reset(); GolferEffects.Reset(); BallEffects.Reset(); BallAppearance.Reset(); IcySurface.Reset(); }
}
