/*
 * Applies Harmony patches that change item behaviour under the configured chaos rules. Landmines
 * get wider warning and trigger ranges, a louder armed beep and a bigger explosion effect; freeze
 * bombs get a larger size and effect; blasts can collect any number of colliders; the airhorn
 * pushes golf carts; the flash camera can blind carts; and smoke bomb users drop items behind
 * them. Install must run once with a Harmony instance to apply the patch classes, and
 * UpdateSmokeTrails must be called repeatedly on the server to drive the smoke drops. Two pieces
 * of static state are shared: smokeTimers, which holds per-player drop timing, and visibleCarts,
 * which the cart spawn and removal patches keep current for the camera target patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using FMOD.Studio;
using FMODUnity;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class ChaosWorldItems
{
    /// <summary>
    /// A weak table, so an entry never keeps its PlayerInfo alive. An entry exists only while that
    /// player qualifies for smoke drops.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerInfo, SmokeTimer> smokeTimers = new();
    /// <summary>
    /// Filled by CartSpawned and emptied by CartRemoved. CameraTargets reads it to add cart
    /// indicators without searching the scene.
    /// </summary>
    private static readonly HashSet<GolfCartInfo> visibleCarts = new();
    private sealed class SmokeTimer { internal double Last; }

    internal static void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(BlastArea));
        harmony.PatchAll(typeof(MineProximity));
        harmony.PatchAll(typeof(MineBeep));
        harmony.PatchAll(typeof(MineVisual));
        harmony.PatchAll(typeof(FreezeProjectile));
        harmony.PatchAll(typeof(FreezeVisual));
        harmony.PatchAll(typeof(CameraShot));
        harmony.PatchAll(typeof(CameraTargets));
        harmony.PatchAll(typeof(CartSpawned));
        harmony.PatchAll(typeof(CartRemoved));
        harmony.PatchAll(typeof(HornBoost));
    }

    /// <summary>
    /// Works only on the server. When Smoke is not configured, the interval is 0, and TickSmoke
    /// then clears every player's timer instead of dropping anything.
    /// </summary>
    internal static void UpdateSmokeTrails()
    {
        if (!NetworkServer.active || !SingletonBehaviour<GameManager>.HasInstance) return;
        float interval = ChaosRules.Configured(ChaosKey.Smoke) ? ChaosRules.Value(ChaosKey.SmokeDropSeconds) : 0f;
        double now = Time.timeAsDouble;
        TickSmoke(GameManager.LocalPlayerInfo, now, interval);
        var remotes = GameManager.RemotePlayers;
        if (remotes != null) foreach (var player in remotes) TickSmoke(player, now, interval);
    }

    /// <summary>
    /// The first qualifying call only records the start time, so nothing drops at once. After that,
    /// a drop happens whenever at least interval seconds have passed. Example: interval 2 and smoke
    /// starting at t=10 give drops at the first calls on or after 12, then 14 or later.
    /// </summary>
    private static void TickSmoke(PlayerInfo player, double now, float interval)
    {
        if (player == null) return;
        if (!player.IsSmokeBombInvisibilityActive || interval <= 0f ||
            !ItemVariants.FromUse(player.SmokeBombItemUseId) ||
            !SingletonNetworkBehaviour<CourseManager>.HasInstance ||
            player.AsSpectator == null || player.AsSpectator.IsSpectating ||
            player.Movement == null || player.Movement.IsRespawningOrDrowning)
        {
            // Removing the timer resets the count, so a later smoke use waits a full interval
            // again before its first drop.
            smokeTimers.Remove(player);
            return;
        }
        if (!smokeTimers.TryGetValue(player, out var timer))
        {
            smokeTimers.Add(player, new SmokeTimer { Last = now });
            return;
        }
        if (now - timer.Last >= interval)
        {
            // The timer resets to now rather than Last + interval, so the gap between drops is
            // never shorter than the interval, even when calls arrive late.
            timer.Last = now;
            HostItemDrop.RandomBehind(player);
        }
    }

    /// <summary>
    /// Passes every instruction through unchanged. After each call to
    /// ServerValidateAndConsumeItemUse, it loads this and calls effect. That call consumes the
    /// validation bool and the instance, and must return the bool so the original method continues
    /// with the same result.
    /// </summary>
    private static IEnumerable<CodeInstruction> AfterAcceptedUse(
        IEnumerable<CodeInstruction> code, MethodInfo effect)
    {
        foreach (var instruction in code)
        {
            yield return instruction;
            if (instruction.operand is MethodInfo method && method.Name == "ServerValidateAndConsumeItemUse")
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, effect);
            }
        }
    }

    [HarmonyPatch(typeof(Landmine), "ProcessCollidersInWarningRange")]
    private static class MineProximity
    {
        /// <summary>
        /// Shared across all mines and doubled whenever a query fills it completely, so it only
        /// ever grows.
        /// </summary>
        private static Collider[] nearby = new Collider[32];

        /// <summary>
        /// The ratio of the configured trigger distance to the stock detection range. The Max stops
        /// a zero range from dividing by zero. Example: trigger 6 and detection range 3 give 2, so
        /// the warning range doubles.
        /// </summary>
        internal static float WarningScale() =>
            ChaosRules.Value(ChaosKey.MineTrigger) /
            Mathf.Max(0.001f, GameManager.ItemSettings.LandmineDetectionRange);

        /// <summary>
        /// For variant mines, replaces the detected collider buffer with results from its own
        /// overlap query. The query radius is the largest of the collision range, the scaled
        /// warning range and the trigger distance, so every later range check can see the colliders
        /// it needs. Collider instance IDs are stored as ints and reinterpreted as ColliderHit
        /// elements.
        /// </summary>
        private static void Prefix(Landmine __instance,
            ref Unity.Collections.NativeSlice<ColliderHit> detectedColliderBuffer,
            out Unity.Collections.NativeArray<int> __state)
        {
            __state = default;
            if (!ItemVariants.Mine(__instance)) return;
            var settings = GameManager.ItemSettings;
            Vector3 position = __instance.transform.TransformPoint(settings.LandmineLocalCenter);
            float range = settings.LandmineWarningRange * WarningScale();
            float query = Mathf.Max(settings.LandmineCollisionRange, Mathf.Max(range,
                ChaosRules.Value(ChaosKey.MineTrigger)));
            int found;
            // A result that fills the whole buffer may have missed colliders, so the buffer is
            // doubled and the query runs again until some slots stay free.
            while ((found = Physics.OverlapSphereNonAlloc(position, query, nearby,
                GameManager.LayerSettings.LandmineDetectableMask, QueryTriggerInteraction.Ignore)) == nearby.Length)
                Array.Resize(ref nearby, nearby.Length * 2);
            // The Temp array goes out through __state so the Finalizer can dispose of it after the
            // original method has read it.
            __state = new Unity.Collections.NativeArray<int>(found, Unity.Collections.Allocator.Temp);
            for (int i = 0; i < found; i++)
            {
                __state[i] = nearby[i].GetInstanceID();
                // Clears each slot after reading it, so the static buffer keeps no collider
                // references between calls.
                nearby[i] = null;
            }
            detectedColliderBuffer = new Unity.Collections.NativeSlice<int>(__state).SliceConvert<ColliderHit>();
        }

        /// <summary>
        /// A Finalizer runs even when the original throws. IsCreated is false when the Prefix
        /// returned early with the default value.
        /// </summary>
        private static void Finalizer(Unity.Collections.NativeArray<int> __state)
        {
            if (__state.IsCreated) __state.Dispose();
        }

        /// <summary>
        /// Receives the stock squared detection range left on the stack, together with the mine.
        /// For variant mines, it returns the square of the configured trigger distance instead, so
        /// squared-distance comparisons use the new trigger.
        /// </summary>
        private static float TriggerSquared(float stock, Landmine mine) =>
            !ItemVariants.Mine(mine) ? stock : ChaosRules.Value(ChaosKey.MineTrigger) *
                ChaosRules.Value(ChaosKey.MineTrigger);

        /// <summary>
        /// Makes two rewrites. Each UpdateWarningState call becomes a call to UpdateWarning, with
        /// the mine added as an extra argument after the vfx, warning and distance already on the
        /// stack. After each read of LandmineDetectionRangeSquared, TriggerSquared is inserted to
        /// adjust the value.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (var i in code)
            {
                if (i.Calls(AccessTools.Method(typeof(MineVfx), nameof(MineVfx.UpdateWarningState))))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(MineProximity), nameof(UpdateWarning));
                    continue;
                }
                yield return i;
                if (i.Calls(AccessTools.PropertyGetter(typeof(ItemSettings), nameof(ItemSettings.LandmineDetectionRangeSquared))))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(MineProximity), nameof(TriggerSquared));
                }
            }
        }

        /// <summary>
        /// Divides the distance by the warning scale, which maps the enlarged warning zone back
        /// onto the stock range the VFX expects. Example: scale 2, distance 8 and a stock warning
        /// range of 5 give 4, so the warning stays on and the VFX sees 4.
        /// </summary>
        private static void UpdateWarning(MineVfx vfx, bool warning, float distance, Landmine mine)
        {
            if (warning && ItemVariants.Mine(mine))
            {
                distance /= WarningScale();
                warning = distance <= GameManager.ItemSettings.LandmineWarningRange;
            }
            vfx.UpdateWarningState(warning, distance);
        }
    }

    [HarmonyPatch(typeof(MineVfx), "PlayArmedBlink")]
    private static class MineBeep
    {
        /// <summary>
        /// Takes the event instance that CreateInstance left on the stack, along with the vfx. For
        /// variant mines, it widens the sound's range by the same scale as the warning, then
        /// returns the instance so the original code keeps using it.
        /// </summary>
        private static EventInstance Created(EventInstance sound, MineVfx vfx)
        {
            var mine = vfx.GetComponentInParent<Landmine>();
            if (mine != null && ItemVariants.Mine(mine))
                SpatialAudioRange.Apply(sound, MineProximity.WarningScale());
            return sound;
        }

        /// <summary>
        /// Only the first CreateInstance call is patched. ThrowIfInvalid makes the patch fail at
        /// install time if that call cannot be found.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var create = AccessTools.Method(typeof(RuntimeManager), nameof(RuntimeManager.CreateInstance), new[] { typeof(EventReference) });
            return new CodeMatcher(code)
                .MatchForward(false, new CodeMatch(i => i.Calls(create)))
                .ThrowIfInvalid("Landmine armed beep")
                .Advance(1)
                .Insert(
                    new CodeInstruction(OpCodes.Ldarg_0),
                    CodeInstruction.Call(typeof(MineBeep), nameof(Created)))
                .InstructionEnumeration();
        }
    }

    [HarmonyPatch(typeof(Landmine), "OnExploded")]
    private static class MineVisual
    {
        /// <summary>
        /// Replaces the effect's Play(bool) call, taking the same stack values. Scaling the
        /// transform and switching every particle system to Hierarchy scaling makes the particles
        /// follow the new size. Restore puts back the old scale and modes when the effect returns
        /// to its pool, so a reused effect starts at its original size. Restore unsubscribes
        /// itself, so it runs once.
        /// </summary>
        private static void Play(PoolableParticleSystem effect, bool children)
        {
            if (!ChaosRules.HostOnly && ChaosRules.On(ChaosKey.MineRadius))
            {
                float factor = ChaosRules.Value(ChaosKey.MineRadius);
                // A factor of about 1 skips all the changes and the subscription.
                if (!Mathf.Approximately(factor, 1f))
                {
                    Vector3 scale = effect.transform.localScale;
                    effect.transform.localScale = scale * factor;
                    var systems = effect.GetComponentsInChildren<ParticleSystem>(true);
                    var modes = new ParticleSystemScalingMode[systems.Length];
                    for (int i = 0; i < systems.Length; i++)
                    {
                        var main = systems[i].main;
                        modes[i] = main.scalingMode;
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    }
                    void Restore()
                    {
                        effect.ReturnedToPool -= Restore;
                        effect.transform.localScale = scale;
                        for (int i = 0; i < systems.Length; i++)
                            if (systems[i] != null)
                            {
                                var main = systems[i].main;
                                main.scalingMode = modes[i];
                            }
                    }
                    effect.ReturnedToPool += Restore;
                }
            }
            effect.Play(children);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return new CodeMatcher(code)
                .MatchForward(false, new CodeMatch(OpCodes.Callvirt,
                    AccessTools.Method(typeof(PoolableParticleSystem), nameof(PoolableParticleSystem.Play),
                        new[] { typeof(bool) })))
                .ThrowIfInvalid("Landmine explosion effect")
                .SetInstructionAndAdvance(CodeInstruction.Call(typeof(MineVisual), nameof(Play)))
                .InstructionEnumeration();
        }
    }

    [HarmonyPatch(typeof(FreezeBomb), "OnStartServer")]
    private static class FreezeProjectile
    {
        /// <summary>
        /// Uses the prefab's scale times the factor rather than the current scale, so the result
        /// does not compound on the same object.
        /// </summary>
        private static void Prefix(FreezeBomb __instance)
        {
            if (ChaosRules.On(ChaosKey.Freeze))
                __instance.transform.localScale =
                    GameManager.ItemSettings.FreezeBombBombPrefab.transform.localScale *
                    ChaosRules.Value(ChaosKey.FreezeRadius);
        }
    }

    [HarmonyPatch]
    private static class BlastArea
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Landmine), "ServerExplode");
            yield return AccessTools.Method(typeof(FreezeBomb), "ServerExplode");
        }

        /// <summary>
        /// Stands in for OverlapSphereNonAlloc. When the key is on, the allocating OverlapSphere
        /// returns every collider, with no cap from the stock buffer's size. Otherwise it keeps the
        /// stock buffer and stock behaviour. The out parameter receives the array that should be
        /// read.
        /// </summary>
        private static int Collect(Vector3 position, float radius, Collider[] stock,
            int layers, QueryTriggerInteraction triggers, ChaosKey key, out Collider[] results)
        {
            if (ChaosRules.On(key))
            {
                results = Physics.OverlapSphere(position, radius, layers, triggers);
                return results.Length;
            }
            results = stock;
            return Physics.OverlapSphereNonAlloc(position, radius, stock, layers, triggers);
        }

        /// <summary>
        /// The arguments of the original call stay on the stack; the key for the declaring type and
        /// the address of the results local are pushed after them, and the call is then retargeted
        /// to Collect. Later loads of overlappingColliderBuffer then read that local. Loads of
        /// processedHittableBuffer use a new HashSet created once per call, just before its first
        /// use.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code,
            ILGenerator generator, MethodBase __originalMethod)
        {
            var results = generator.DeclareLocal(typeof(Collider[]));
            var seen = generator.DeclareLocal(typeof(HashSet<Hittable>));
            bool collected = false, initialized = false;
            foreach (var instruction in code)
            {
                if (instruction.operand is MethodInfo { Name: "OverlapSphereNonAlloc" })
                {
                    yield return new CodeInstruction(OpCodes.Ldc_I4,
                        __originalMethod.DeclaringType == typeof(Landmine) ? (int)ChaosKey.Mine : (int)ChaosKey.Freeze);
                    yield return new CodeInstruction(OpCodes.Ldloca, results);
                    instruction.operand = AccessTools.Method(typeof(BlastArea), nameof(Collect));
                    collected = true;
                }
                else if (collected && instruction.operand is FieldInfo { Name: "overlappingColliderBuffer" })
                {
                    instruction.opcode = OpCodes.Ldloc;
                    instruction.operand = results;
                }
                else if (instruction.operand is FieldInfo { Name: "processedHittableBuffer" })
                {
                    if (!initialized)
                    {
                        yield return new CodeInstruction(OpCodes.Newobj, AccessTools.Constructor(typeof(HashSet<Hittable>)));
                        yield return new CodeInstruction(OpCodes.Stloc, seen);
                        initialized = true;
                    }
                    instruction.opcode = OpCodes.Ldloc;
                    instruction.operand = seen;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(FreezeBomb), "OnExploded")]
    private static class FreezeVisual
    {
        /// <summary>
        /// Returns a uniform scale from FreezeRadius instead of multiplying the original, but only
        /// when HostOnly is false and Freeze is on.
        /// </summary>
        private static Vector3 Scale(Vector3 original) =>
            !ChaosRules.HostOnly && ChaosRules.On(ChaosKey.Freeze) ? Vector3.one * ChaosRules.Value(ChaosKey.FreezeRadius) : original;

        /// <summary>
        /// Follows every ldloc.0 with a call to Scale, so each read of local 0 gets the replacement
        /// value.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (var instruction in code)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldloc_0)
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(FreezeVisual), nameof(Scale)));
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "UserCode_CmdInformBlownAirhorn__Hittable[]__UInt64__NetworkConnectionToClient")]
    private static class HornBoost
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
            AfterAcceptedUse(code, AccessTools.Method(typeof(HornBoost), nameof(BoostCarts)));

        /// <summary>
        /// Converts HornCartBoost from km/h to m/s. Example: 36 gives 10 m/s, added along the
        /// cart's flat forward direction. Carts are skipped if they are not on the server,
        /// destroyed, driven while HostOnly, kinematic, without a body, outside the range or
        /// frozen. The accepted value is always returned unchanged.
        /// </summary>
        private static bool BoostCarts(bool accepted, PlayerInventory shooter)
        {
            if (!accepted || !NetworkServer.active || !ChaosRules.On(ChaosKey.Horn)) return accepted;
            float speed = ChaosRules.Value(ChaosKey.HornCartBoost) / 3.6f;
            if (speed <= 0f) return accepted;
            float range = GameManager.ItemSettings.AirhornRange *
                (ChaosRules.On(ChaosKey.HornRange) ? ChaosRules.Value(ChaosKey.HornRange) : 1f);
            Vector3 origin = shooter.transform.position;
            foreach (var cart in UnityEngine.Object.FindObjectsByType<GolfCartInfo>(FindObjectsSortMode.None))
            {
                if (!cart.isServer || cart.AsEntity.IsDestroyed) continue;
                if (ChaosRules.HostOnly && cart.TryGetDriver(out _)) continue;
                var body = cart.AsEntity.Rigidbody;
                if (body == null || body.isKinematic) continue;
                // Compares squared distances, so no square root is needed; range 10 accepts a
                // squared distance up to 100.
                if ((body.worldCenterOfMass - origin).sqrMagnitude > range * range) continue;
                if (cart.AsEntity.AsHittable.FrozenState == FrozenState.Frozen) continue;
                // Flattening keeps the boost horizontal. A cart pointing straight up gives a zero
                // vector, and so gets no boost.
                Vector3 forward = Vector3.ProjectOnPlane(cart.transform.forward, Vector3.up).normalized;
                body.WakeUp();
                body.linearVelocity += forward * speed;
                // Asks for server validation after the velocity change whenever the cart has a
                // predicted rigidbody.
                if (cart.AsEntity.PredictedRigidbody != null)
                    cart.AsEntity.PredictedRigidbody.ServerRequestValidation();
            }
            return accepted;
        }
    }

    [HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.OnStartClient))]
    private static class CartSpawned
    {
        private static void Postfix(GolfCartInfo __instance) => visibleCarts.Add(__instance);
    }

    [HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.OnStopClient))]
    private static class CartRemoved
    {
        /// <summary>
        /// Runs as a Prefix, so the cart leaves the set before its client stop logic runs.
        /// </summary>
        private static void Prefix(GolfCartInfo __instance) => visibleCarts.Remove(__instance);
    }

    [HarmonyPatch]
    private static class CameraTargets
    {
        private static MethodBase TargetMethod() =>
            AccessTools.GetDeclaredMethods(typeof(PlayerInventory)).Find(m => m.Name.Contains("g__LocalPlayerUpdateFlashCameraTargetIndicators"));

        /// <summary>
        /// Adds the hittable of each tracked cart that passes CanFlash to the indicator set, so
        /// carts in the shot show as targets.
        /// </summary>
        private static void AddCarts(HashSet<Hittable> hits, PlayerInventory inv)
        {
            if (!BlindedCart.EffectEnabled || !ItemVariants.For(inv, ChaosKey.Camera)) return;
            foreach (var cart in visibleCarts)
                if (cart != null && cart.AsEntity.AsLockOnTarget != null &&
                    CameraShot.CanFlash(inv, cart))
                    hits.Add(cart.AsEntity.AsHittable);
        }

        /// <summary>
        /// Single throws unless the method has exactly one HashSet&lt;Hittable&gt; local. Before
        /// the first load of processedLockOnTargetBuffer, it inserts AddCarts(targets, this).
        /// Moving the labels means jumps that targeted that load now run the inserted call first.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code,
            MethodBase __originalMethod)
        {
            var processed = AccessTools.Field(typeof(PlayerInventory), "processedLockOnTargetBuffer");
            var targets = __originalMethod.GetMethodBody().LocalVariables
                .Single(v => v.LocalType == typeof(HashSet<Hittable>));
            bool added = false;
            foreach (var instruction in code)
            {
                if (!added && instruction.LoadsField(processed))
                {
                    yield return new CodeInstruction(OpCodes.Ldloc, targets.LocalIndex)
                        .MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(CameraTargets), nameof(AddCarts));
                    added = true;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "UserCode_CmdInformUsedFlashCamera__Hittable[]__Single[]__UInt64__NetworkConnectionToClient")]
    private static class CameraShot
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
            AfterAcceptedUse(code, AccessTools.Method(typeof(CameraShot), nameof(FlashCarts)));

        /// <summary>
        /// Duration is the full blindness time plus the fade-out time, scaled by FlashDuration.
        /// Example: (2 + 1) × 1.5 = 4.5. A cart reuses its existing BlindedCart component or gets a
        /// new one.
        /// </summary>
        private static bool FlashCarts(bool accepted, PlayerInventory shooter)
        {
            if (!accepted || !NetworkServer.active || !BlindedCart.EffectEnabled ||
                !ItemVariants.For(shooter, ChaosKey.Camera)) return accepted;
            var settings = GameManager.ItemSettings;
            float duration = (settings.FlashCameraFullBlindnessDuration +
                settings.FlashCameraBlindnessFadeOutDuration) * ChaosRules.Value(ChaosKey.FlashDuration);
            foreach (var cart in UnityEngine.Object.FindObjectsByType<GolfCartInfo>(FindObjectsSortMode.None))
            {
                if (!cart.isServer || !CanFlash(shooter, cart)) continue;
                if (!cart.TryGetComponent(out BlindedCart blind))
                    blind = cart.gameObject.AddComponent<BlindedCart>();
                blind.Blind(cart, duration, false);
            }
            return accepted;
        }

        /// <summary>
        /// Excludes the shooter's own cart, destroyed carts and, when HostOnly is set, driven
        /// carts. The shot starts at the right-hand equipment position, aims along the flattened
        /// facing direction and reaches the max range scaled by FlashRange.
        /// </summary>
        internal static bool CanFlash(PlayerInventory shooter, GolfCartInfo cart)
        {
            var info = shooter.PlayerInfo;
            if (cart == info.ActiveGolfCartSeat.golfCart || cart.AsEntity.IsDestroyed ||
                (ChaosRules.HostOnly && cart.TryGetDriver(out _))) return false;
            var settings = GameManager.ItemSettings;
            return InShot(info.RightHandEquipmentSwitcher.transform.position,
                Vector3.ProjectOnPlane(shooter.transform.forward, Vector3.up),
                cart.AsEntity.TargetReticlePosition.transform.position,
                settings.FlashCameraMaxRange * ChaosRules.Value(ChaosKey.FlashRange),
                settings.FlashCameraHalfMaxYaw, cart.AsEntity.Rigidbody);
        }

        /// <summary>
        /// The distance check compares squared values; the angle is measured between horizontal
        /// directions only. A blocked line still counts when the first hit belongs to the cart's
        /// own rigidbody. Example: range 20 and a target 25 away fail at once.
        /// </summary>
        private static bool InShot(Vector3 origin, Vector3 forward, Vector3 target,
            float range, float halfAngle, Rigidbody cartBody)
        {
            var toTarget = target - origin;
            if (toTarget.sqrMagnitude > range * range ||
                Vector3.Angle(forward, Vector3.ProjectOnPlane(toTarget, Vector3.up)) > halfAngle)
                return false;
            return !Physics.Linecast(origin, target, out var hit,
                GameManager.LayerSettings.PlayerOcclusionMask, QueryTriggerInteraction.Ignore) ||
                (cartBody != null && hit.rigidbody == cartBody);
        }
    }
}
