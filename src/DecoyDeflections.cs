using HarmonyLib;
using Mirror;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Gives deflection reports filed by decoy balls on the server their own per-ball history, so they neither share nor
/// consume the history of the real balls.
/// </summary>
internal static class DecoyDeflections
{
    private const System.Reflection.BindingFlags InstanceMethods =
        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

    /// <summary>The decoy ball whose report is being filed, set only while that call runs.</summary>
    [System.ThreadStatic]
    private static GolfBall reportingCopy;

    private static class History<T>
    {
        /// <summary>
        /// Keyed weakly by ball, so the table alone does not keep a destroyed decoy's history
        /// alive.
        /// </summary>
        internal static readonly ConditionalWeakTable<GolfBall, Dictionary<PlayerGolfer, HashSet<T>>> ByBall = new();

        // The manager's currently live deflection events.
        internal static readonly AccessTools.FieldRef<BallDeflectionManager, SyncHashSet<T>> Live =
            AccessTools.FieldRefAccess<BallDeflectionManager, SyncHashSet<T>>("deflectionEvents");
    }

    /// <summary>
    /// Returns the decoy's own history in place of the manager's per-owner table while a decoy reports, first dropping
    /// entries that are no longer live.
    /// </summary>
    private static Dictionary<PlayerGolfer, HashSet<T>> SelectHistory<T>(Dictionary<PlayerGolfer, HashSet<T>> normal)
    {
        // Real balls get the manager's table unchanged.
        if (reportingCopy == null) return normal;
        var history = History<T>.ByBall.GetOrCreateValue(reportingCopy);
        if (history.TryGetValue(reportingCopy.Owner, out var own))
        {
            var live = History<T>.Live(SingletonNetworkBehaviour<BallDeflectionManager>.Instance);
            // Only the owner's entries are pruned, to those the manager still holds.
            own.RemoveWhere(e => !live.Contains(e));
        }
        return history;
    }

    /// <summary>
    /// Routes every read of the per-owner history in the report method and its local check through the selector.
    /// </summary>
    [HarmonyPatch]
    private static class Cooldowns
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return typeof(BallDeflectionManager).GetMethod("ServerReportDeflectionEventInternal", InstanceMethods);
            yield return Expansion.LocalFunction(typeof(BallDeflectionManager), "ServerReportDeflectionEventInternal", "CanCreateDeflectionEvent");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var history = AccessTools.Field(typeof(BallDeflectionManager), "deflectionEventsPerBallOwner");
            // The element type of the history's sets, so the generic selector matches the field's
            // type.
            var entry = history.FieldType.GetGenericArguments()[1].GetGenericArguments()[0];
            var select = AccessTools.Method(typeof(DecoyDeflections), nameof(SelectHistory)).MakeGenericMethod(entry);
            foreach (var instruction in instructions)
            {
                yield return instruction;
                // Inserted right after each load of the field. It takes the loaded table and
                // leaves the chosen one on the stack.
                if (instruction.LoadsField(history)) yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, select);
            }
        }
    }

    [HarmonyPatch]
    private static class SourceBall
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var report in new[]
            {
                "OnCollided", "InformStartedMovingInFoliage", "OnFrozenStateChanged", "OnWillApplyItemHitPhysics", "OnWillApplyRocketLauncherBackBlastHitPhysics",
                "OnWillApplyRocketDriverSwingPostHitSpinHitPhysics", "OnWillApplyLavaSpitterHazardProjectileHitPhysics",
                "OnWillApplyGolfCartExplosionHitPhysics", "OnWillApplyJumpPadPhysics", "OnWillApplyGeyserPhysics", "OnOutOfBoundsReturnStateChanged"
            }) yield return typeof(GolfBall).GetMethod(report, InstanceMethods);
        }

        private static void Prefix(GolfBall __instance, out GolfBall __state)
        {
            __state = reportingCopy;
            // Only decoys on the server get their own history. Everything else sees null and uses
            // the normal table.
            reportingCopy = __instance.isServer && BallEffects.IsDecoy(__instance) ? __instance : null;
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws.
        /// </summary>
        private static void Finalizer(GolfBall __state) { reportingCopy = __state; }
    }
}
