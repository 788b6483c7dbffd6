/*
 * Changes golf-ball and player physics for chaos events through Harmony patches and repeated
 * upkeep. When a ball is swung, Swing.Prefix stores gravity, drag and roll-damping multipliers for
 * that ball in a weak table. BallGravity, BallDrag, RollResistance, GroundSpeeds and
 * SmallBallBounce read those multipliers while the ball moves, and ClearFlight and EndFlight drop
 * them on teleport or once the ball rests and sleeps. Backwards shots mirror swing directions and
 * make the ball ignore its hitter through the protectedShots list, which Tick prunes alongside
 * Moon gravity. The Preview, DistanceIndicator and PreviewVisibility transpilers feed the same
 * direction, power and drag scaling into the aiming preview; Install registers them all, and Reset
 * restores gravity and releases every protected shot.
 */
using Brimstone.BallDistanceJobs;
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

internal static class EventPhysics
{
    /// <summary>
    /// Per-ball flight multipliers. The weak table lets an entry disappear with its GolfBall, and a
    /// ball with no entry behaves as if every multiplier were 1.
    /// </summary>
    private static readonly ConditionalWeakTable<GolfBall, BallFlight> swings = new ConditionalWeakTable<GolfBall, BallFlight>();
    /// <summary>
    /// Gravity captured on the first Tick that sees Moon active, so the Moon percentage is always
    /// applied to the pre-event value rather than compounding on an already scaled one.
    /// </summary>
    private static Vector3 originalGravity;
    /// <summary>
    /// Moon state seen by the previous Tick; the false-to-true edge captures originalGravity and
    /// the true-to-false edge restores it.
    /// </summary>
    private static bool moon;
    /// <summary>
    /// Ball the distance indicator measures instead of the golfer's own ball; set by
    /// Preview.UseDistanceIndicator and cleared by Preview's Finalizer when that preview update
    /// exits.
    /// </summary>
    private static GolfBall distanceTarget;
    /// <summary>
    /// Ball–hitter pairs whose collisions are currently ignored; entries must leave through Release
    /// so the ignore is undone.
    /// </summary>
    private static readonly List<Shot> protectedShots = [];
    /// <summary>
    /// Checks whether a pair is already ignored, so pairs ignored by other code are never recorded
    /// here and later unignored by Release.
    /// </summary>
    private static readonly Func<PhysicsManager, Entity, Entity, bool> AlreadyIgnored = AccessTools.MethodDelegate<Func<PhysicsManager, Entity, Entity, bool>>(AccessTools.Method(typeof(PhysicsManager), "AreEntitiesPersistentlyIgnoringCollisionsInternal"));

    /// <summary>
    /// Ball targeted by the current swing preview, or null; written by Preview.Direction and read
    /// by PreviewVisibility.HasEffectiveLock.
    /// </summary>
    internal static GolfBall PreviewBall { get; private set; }
    /// <summary>
    /// Drag multiplier for a shot: the inverse square of swing power times ball launch power. Swing
    /// power counts only while the Swing event is active and is floored at 1. Example: swing power
    /// 2 and launch power 1 give 1/(4·1) = 0.25.
    /// </summary>
    internal static float SwingDragScale(PlayerGolfer hitter)
    {
        var power = ChaosEvents.Active(ChaosEvent.Swing) ? Mathf.Max(1f, MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower)) : 1f;
        var ballPower = ChaosGameplay.BallLaunchPower(1f, hitter);
        return 1f / (power * power * ballPower * ballPower);
    }
    /// <summary>
    /// Gravity grows linearly with launch power, while SwingDragScale shrinks with its square; with
    /// launch power 2, gravity doubles and drag quarters.
    /// </summary>
    internal static Vector3 ShotGravity(Vector3 gravity, PlayerGolfer hitter) => gravity * ChaosGameplay.BallLaunchPower(1f, hitter);
    /// <summary>
    /// Launch-power multiplier stored at swing time; 1 when the ball has no flight entry.
    /// </summary>
    private static float ShotScale(GolfBall ball) => swings.TryGetValue(ball, out var flight) ? flight.GravityScale : 1f;

    /// <summary>
    /// Each patch class names its own target methods through attributes or TargetMethod(s), so
    /// PatchAll on the class is all that is needed here.
    /// </summary>
    internal static void Install(Harmony h)
    {
        h.PatchAll(typeof(BallDrag));
        h.PatchAll(typeof(BallGravity));
        h.PatchAll(typeof(GroundImpactVfx));
        h.PatchAll(typeof(ClearFlight));
        h.PatchAll(typeof(EndFlight));
        h.PatchAll(typeof(GroundSpeeds));
        h.PatchAll(typeof(SmallBallBounce));
        h.PatchAll(typeof(RollResistance));
        h.PatchAll(typeof(Jump));
        h.PatchAll(typeof(Swing));
        h.PatchAll(typeof(Preview));
        h.PatchAll(typeof(DistanceIndicator));
        h.PatchAll(typeof(PreviewVisibility));
        h.PatchAll(typeof(Knockback));
    }
    internal static void Tick()
    {
        var active = ChaosEvents.Active(ChaosEvent.Moon);
        if (active)
        {
            if (!moon) originalGravity = Physics.gravity;
            // Setting 2 of the Moon event is read as a percentage of the captured gravity: 17
            // gives 0.17 of normal gravity. The write happens only when the value differs.
            var target = originalGravity * (EventCatalog.All[(int)ChaosEvent.Moon].Read(2) / 100f);
            if (Physics.gravity != target) Physics.gravity = target;
        }
        else if (moon) Physics.gravity = originalGravity;
        moon = active;
        // Walks backwards because Release removes the entry at the current index.
        for (var index = protectedShots.Count - 1; index >= 0; index--)
        {
            var shot = protectedShots[index];
            // A destroyed ball or hitter, or a hidden ball, ends the protection at once.
            if (shot.Ball == null || shot.Hitter == null || shot.Ball.IsHidden)
                Release(index);
            else if (shot.SafeUntil > 0 && Expansion.Now >= shot.SafeUntil && !shot.Ball.Collider.bounds.Intersects(shot.Hitter.Movement.HittableCollider.bounds))
                Release(index);
            else if (shot.SafeUntil <= 0 && ((shot.Ball.transform.position - shot.Hitter.transform.position).sqrMagnitude > shot.Clearance || (Time.time - shot.Started > 0.3f && shot.Ball.IsStationary && !shot.Ball.Collider.bounds.Intersects(shot.Hitter.Movement.HittableCollider.bounds))))
                Release(index);
        }
    }
    internal static void Reset()
    {
        // Restores gravity only if Moon had changed it.
        if (moon) Physics.gravity = originalGravity;
        moon = false;
        PreviewBall = null;
        // Release undoes each ignored pair before the list is emptied.
        for (var index = protectedShots.Count - 1; index >= 0; index--) Release(index);
    }
    /// <summary>
    /// For grace entries of this ball, makes hull ignore every enabled, non-trigger collider under
    /// the hitter's rigidbody. The shared ignored set skips colliders already handled and reports
    /// the new ones back to the caller.
    /// </summary>
    internal static void IgnoreProtectedHitter(GolfBall ball, Collider hull, HashSet<Collider> ignored)
    {
        foreach (var shot in protectedShots)
        {
            if (shot.SafeUntil <= 0 || shot.Ball != ball || shot.Hitter == null) continue;
            foreach (var collider in shot.Hitter.AsEntity.Rigidbody.GetComponentsInChildren<Collider>())
                if (collider != null && collider.enabled && !collider.isTrigger && ignored.Add(collider))
                    Physics.IgnoreCollision(hull, collider);
        }
    }
    /// <summary>
    /// True when other belongs to the hitter of a grace entry for this ball; Backwards entries,
    /// whose SafeUntil is 0, do not count here.
    /// </summary>
    internal static bool PassingThrough(GolfBall ball, Collider other)
    {
        foreach (var shot in protectedShots)
            if (shot.SafeUntil > 0 && shot.Ball == ball && shot.Hitter != null && other.transform.IsChildOf(shot.Hitter.transform))
                return true;
        return false;
    }
    private static void Release(int index)
    {
        var shot = protectedShots[index];
        // The unignore call needs both entities, so it is skipped when either has been destroyed;
        // the entry is removed either way.
        if (shot.Ball != null && shot.Hitter != null) PhysicsManager.UnignoreCollisionsBetween(shot.Ball.AsEntity, shot.Hitter.AsEntity);
        protectedShots.RemoveAt(index);
    }
    /// <summary>
    /// Starts or extends a timed grace. Nothing happens for a null hitter, a deadline not in the
    /// future, or no PhysicsManager. An existing entry keeps the later deadline: 5.0 followed by
    /// 4.2 stays 5.0. This also turns an existing Backwards entry for the pair into a grace entry.
    /// </summary>
    internal static void ShotGrace(GolfBall ball, PlayerInfo hitter, double until)
    {
        if (hitter == null || until <= Expansion.Now || !PhysicsManager.HasInstance) return;
        foreach (var shot in protectedShots)
            if (shot.Ball == ball && shot.Hitter == hitter)
            {
                shot.SafeUntil = Math.Max(until, shot.SafeUntil);
                return;
            }
        // A pair ignored by other code gets no entry, so Release will not undo that other ignore.
        if (AlreadyIgnored(PhysicsManager.Instance, ball.AsEntity, hitter.AsEntity)) return;
        PhysicsManager.IgnoreCollisionsBetween(ball.AsEntity, hitter.AsEntity, true);
        protectedShots.Add(new Shot { Ball = ball, Hitter = hitter, SafeUntil = until });
    }
    /// <summary>
    /// Gives a duplicate ball the same multipliers as its source; if the source has none, the
    /// copy's entry is left as it is.
    /// </summary>
    internal static void CopyFlight(GolfBall source, GolfBall copy)
    {
        if (swings.TryGetValue(source, out var flight))
        {
            var cloned = swings.GetOrCreateValue(copy);
            cloned.GravityScale = flight.GravityScale;
            cloned.DragScale = flight.DragScale;
            cloned.RollDamping = flight.RollDamping;
        }
    }
    /// <summary>
    /// Clearance is the larger of the current ball–hitter distance plus 0.35 and the diagonal of
    /// the hitter's hittable bounds, stored squared to compare with sqrMagnitude in Tick. Example:
    /// distance 1.2 and diagonal 1.0 give 1.55, stored as 2.4025.
    /// </summary>
    private static void Protect(GolfBall ball, PlayerInfo hitter)
    {
        if (hitter == null || !PhysicsManager.HasInstance || AlreadyIgnored(PhysicsManager.Instance, ball.AsEntity, hitter.AsEntity)) return;
        var clearance = Mathf.Max((ball.transform.position - hitter.transform.position).magnitude + 0.35f, hitter.Movement.HittableCollider.bounds.size.magnitude);
        protectedShots.Add(new Shot { Ball = ball, Hitter = hitter, Clearance = clearance * clearance, Started = Time.time });
        PhysicsManager.IgnoreCollisionsBetween(ball.AsEntity, hitter.AsEntity, true);
    }

    private sealed class BallFlight
    {
        internal float GravityScale = 1f;
        internal float DragScale = 1f;
        /// <summary>
        /// Reset to 1 on each swing and raised by SmallBallBounce after hard landings.
        /// </summary>
        internal float RollDamping = 1f;
    }
    [HarmonyPatch]
    private static class BallGravity
    {
        /// <summary>
        /// Finds the GetGravity helper nested in ApplyGravity by name prefix; Single throws when no
        /// method or several match, so patching fails at install rather than silently.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() => typeof(GolfBall).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Single(m => m.Name.StartsWith("<ApplyGravity>g__GetGravity|", StringComparison.Ordinal));
        private static void Postfix(GolfBall __instance, ref Vector3 __result)
        {
            if (swings.TryGetValue(__instance, out var flight)) __result *= flight.GravityScale;
        }
    }
    [HarmonyPatch(typeof(GolfBall), "OnWillTeleport")]
    private static class ClearFlight { private static void Prefix(GolfBall __instance) => swings.Remove(__instance); }
    [HarmonyPatch(typeof(Hittable), "ApplyAirDamping")]
    private static class BallDrag
    {
        /// <summary>
        /// Scales the first three arguments of the air-damping call by the ball's drag multiplier;
        /// non-ball hittables and balls without an entry pass through unchanged.
        /// </summary>
        private static void Prefix(Hittable __instance, ref float __0, ref float __1, ref float __2)
        {
            var ball = __instance.AsEntity.AsGolfBall;
            if (ball == null || !swings.TryGetValue(ball, out var flight)) return;
            __0 *= flight.DragScale;
            __1 *= flight.DragScale;
            __2 *= flight.DragScale;
        }
    }
    [HarmonyPatch(typeof(GolfBall), "UpdateIsStationary")]
    private static class EndFlight { private static void Postfix(GolfBall __instance) { if (__instance.IsStationary && __instance.Rigidbody.IsSleeping()) swings.Remove(__instance); } }
    [HarmonyPatch]
    private static class GroundImpactVfx
    {
        private static System.Reflection.MethodBase TargetMethod() => Expansion.LocalFunction(typeof(Hittable), "OnCollisionEnter", "TryPlayCollisionVfx");
        /// <summary>
        /// Decides whether the ground-impact effect plays. It always plays for balls that are not
        /// enlarged, for hits on rigidbodies, contactless collisions, non-groundable layers and
        /// steep surfaces (normal.y below 0.5). Otherwise the speed into the surface must exceed
        /// the larger of two fixed steps of scaled gravity and sqrt(0.02·g·radius). Example: g
        /// 9.81, fixedDeltaTime 0.02, radius 1 give a step of 0.392 and a root of 0.443, so the
        /// speed must exceed 0.443.
        /// </summary>
        private static bool ShouldPlay(Hittable target, Collision collision, Vector3 incoming)
        {
            var ball = target.AsEntity.AsGolfBall;
            if (ball == null || !PersonalEquipment.IsEnlarged(ball) || collision.rigidbody != null || collision.contactCount == 0 ||
                (GameManager.LayerSettings.BallGroundableMask.value & (1 << collision.collider.gameObject.layer)) == 0) return true;
            var normal = collision.GetContact(0).normal;
            if (normal.y < 0.5f) return true;
            var gravity = Physics.gravity.magnitude * ShotScale(ball);
            var step = gravity * Time.fixedDeltaTime * 2f;
            var drop = Mathf.Max(step, Mathf.Sqrt(0.02f * gravity * PersonalEquipment.WorldRadius(ball.Collider)));
            return -Vector3.Dot(incoming, normal) > drop;
        }
        /// <summary>
        /// Prepends a guard. It loads the Hittable (arg 0) and the collision and previousVelocity
        /// fields of the by-reference state passed as arg 1, then calls ShouldPlay. It returns
        /// early when that is false and otherwise jumps to the unchanged body. The state type is
        /// taken from the element type of the first declared parameter.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, System.Reflection.Emit.ILGenerator generator, System.Reflection.MethodBase __originalMethod)
        {
            var state = __originalMethod.GetParameters()[0].ParameterType.GetElementType();
            var play = generator.DefineLabel();
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, AccessTools.Field(state, "collision"));
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, AccessTools.Field(state, "previousVelocity"));
            yield return CodeInstruction.Call(typeof(GroundImpactVfx), nameof(ShouldPlay));
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Brtrue, play);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ret);
            // The label sits on an inserted Nop, so the first instruction of the body keeps its
            // own labels untouched.
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Nop).WithLabels(play);
            foreach (var instruction in code) yield return instruction;
        }
    }
    [HarmonyPatch]
    private static class GroundSpeeds
    {
        /// <summary>
        /// Five nested helpers of GolfBall, each found by name prefix; Single throws if any one is
        /// missing or ambiguous.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var methods = typeof(GolfBall).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            foreach (var prefix in new[] { "<ApplyLinearDamping>g__GetDamping|", "<UpdateGroundingState>g__CanGround|", "<UpdateDownhillState>g__IsRollingDownhill|", "<UpdateIsStationary>g__ShouldBeStationary|", "<UpdateRigidbodySleeping>g__ShouldGoToSleep|" })
                yield return methods.Single(m => m.Name.StartsWith(prefix, StringComparison.Ordinal));
        }
        /// <summary>
        /// Scales a linear speed threshold by launch power: 0.5 with power 2 becomes 1.0.
        /// </summary>
        private static float Speed(float value, GolfBall ball) => value * ShotScale(ball);
        /// <summary>
        /// Scales a squared-speed threshold by the square of launch power, so the speed it stands
        /// for scales linearly: power 2 multiplies the value by 4.
        /// </summary>
        private static float SquaredSpeed(float value, GolfBall ball) { var scale = ShotScale(ball); return value * scale * scale; }
        /// <summary>
        /// After each matching load, pushes the ball (arg 0) and calls Speed or SquaredSpeed, which
        /// replaces the loaded value on the stack. Property getters match in every target, but each
        /// literal matches only inside its named helper, so the same number elsewhere is left
        /// alone.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, System.Reflection.MethodBase __originalMethod)
        {
            var method = __originalMethod.Name;
            foreach (var op in code)
            {
                yield return op;
                var name = (op.operand as System.Reflection.MethodInfo)?.Name;
                var squared = name == "get_StationaryStateSpeedThresholdSquared" ||
                    (method.StartsWith("<UpdateRigidbodySleeping>", StringComparison.Ordinal) && op.LoadsConstant(0.0025000001769512892d));
                var linear = name == "get_FullStopMaxDampingSpeed" || name == "get_FullStopMinDampingSpeed" ||
                    (method.StartsWith("<UpdateGroundingState>", StringComparison.Ordinal) && op.LoadsConstant(1d)) ||
                    (method.StartsWith("<UpdateDownhillState>", StringComparison.Ordinal) && op.LoadsConstant(-0.0049999998882412910d)) ||
                    (method.StartsWith("<ApplyLinearDamping>", StringComparison.Ordinal) && op.LoadsConstant(0.5d));
                if (squared || linear)
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(GroundSpeeds), squared ? nameof(SquaredSpeed) : nameof(Speed));
                }
            }
        }
    }

    [HarmonyPatch(typeof(GolfBall), "OnCollisionEnter")]
    private static class SmallBallBounce
    {
        /// <summary>
        /// Adds a bounce for balls launched with power below 1. Shots at full power or more are
        /// skipped, as are balls in the hole, immovable balls, hits on rigidbodies, non-groundable
        /// layers, and the Rubber, Shape and Sticky events, which handle bounces in their own way.
        /// </summary>
        private static void Postfix(GolfBall __instance, Collision __0, bool ___isInHole)
        {
            var scale = ShotScale(__instance);
            if (scale >= 1f || ___isInHole || !CourseEffects.Movable(__instance) || __0.rigidbody != null || ChaosEvents.Active(ChaosEvent.Rubber) || ChaosEvents.Active(ChaosEvent.Shape) || ChaosEvents.Active(ChaosEvent.Sticky) ||
                (GameManager.LayerSettings.BallGroundableMask.value & (1 << __0.collider.gameObject.layer)) == 0) return;
            var body = __instance.Rigidbody;
            // Contacts are visited in order; roughly upward ones (normal.y at least 0.5) are
            // considered, and the first one that reaches the bounce step ends the method.
            for (var index = 0; index < __0.contactCount; index++)
            {
                var contact = __0.GetContact(index);
                if (contact.normal.y < 0.5f) continue;
                var closing = Vector3.Dot(__0.relativeVelocity, contact.normal);
                // Closing speed divided by power, mapped to 0 at 16 or below and 1 at 25 or above.
                // Example: closing 10 at power 0.5 gives 20, a weight of 0.444, and RollDamping of
                // at least 1 + 0.65·0.5·0.444 ≈ 1.144; Max keeps the highest value reached during
                // the flight.
                var weighting = Mathf.InverseLerp(16f, 25f, closing / scale);
                if (weighting > 0f && swings.TryGetValue(__instance, out var flight))
                    flight.RollDamping = Mathf.Max(flight.RollDamping, 1f + 0.65f * (1f - scale) * weighting);
                // Unity gives no bounce to contacts slower than bounceThreshold; a bounce is added
                // only for closing speeds in [threshold·power, threshold). With threshold 2 and
                // power 0.5, a closing speed of 1.5 bounces, while 0.9 and 2.0 do not.
                var maximum = Physics.bounceThreshold;
                if (closing < maximum * scale || closing >= maximum) continue;
                // The target outward speed is closing speed times restitution; velocity along the
                // normal is only raised to reach it, never lowered.
                var restitution = closing * Restitution(__instance.Collider, __0.collider, contact);
                var awayVelocity = Vector3.Dot(body.linearVelocity, contact.normal);
                if (restitution <= 0f || awayVelocity >= restitution) return;
                body.linearVelocity += contact.normal * (restitution - awayVelocity);
                return;
            }
        }
        /// <summary>
        /// Terrain colliders use the bounciness of the dominant level layer, terrain additions use
        /// their layer's settings, and other surfaces combine the two physics materials. The larger
        /// combine mode wins. A missing material counts as bounciness 0 with Average. Example: ball
        /// Average 0.6 and ground Minimum 0.2 pick Minimum, giving 0.2.
        /// </summary>
        private static float Restitution(Collider ball, Collider ground, ContactPoint contact)
        {
            if (ground is TerrainCollider && TerrainManager.HasInstance)
                return TerrainManager.GetLevelLayerSettings(TerrainManager.GetDominantLevelLayerIndexAtPoint(contact.point)).Bounciness;
            var addition = ground.GetComponentInParent<TerrainAddition>();
            if (addition != null && TerrainManager.Settings.LayerSettings.TryGetValue(addition.TerrainLayer, out var settings))
                return settings.Bounciness;
            var ballMaterial = ball.sharedMaterial;
            var groundMaterial = ground.sharedMaterial;
            var combine = (PhysicsMaterialCombine)Math.Max(ballMaterial == null ? 0 : (int)ballMaterial.bounceCombine, groundMaterial == null ? 0 : (int)groundMaterial.bounceCombine);
            var left = ballMaterial == null ? 0f : ballMaterial.bounciness;
            var right = groundMaterial == null ? 0f : groundMaterial.bounciness;
            return combine switch
            {
                PhysicsMaterialCombine.Maximum => Mathf.Max(left, right),
                PhysicsMaterialCombine.Minimum => Mathf.Min(left, right),
                PhysicsMaterialCombine.Multiply => left * right,
                _ => (left + right) * 0.5f,
            };
        }
    }
    [HarmonyPatch]
    private static class RollResistance
    {
        private static System.Reflection.MethodBase TargetMethod() => Expansion.LocalFunction(typeof(GolfBall), "ApplyLinearDamping", "GetDamping");
        private static void Postfix(GolfBall __instance, ref float __result)
        {
            // Multiplies the rolling damping by the RollDamping that SmallBallBounce raised.
            if (swings.TryGetValue(__instance, out var flight)) __result *= flight.RollDamping;
        }
    }

    /// <summary>
    /// Clearance is squared, Started uses Time.time, and SafeUntil uses the Expansion.Now clock; a
    /// SafeUntil of 0 marks an entry made by Protect.
    /// </summary>
    private sealed class Shot { internal GolfBall Ball; internal PlayerInfo Hitter; internal float Clearance; internal float Started; internal double SafeUntil; }

    [HarmonyPatch(typeof(PlayerMovement), "CanJump")]
    private static class Jump
    {
        /// <summary>
        /// While the Jumps event is active, jumping is allowed without being grounded.
        /// </summary>
        private static bool CanLaunch(bool grounded) => grounded || ChaosEvents.Active(ChaosEvent.Jumps);
        /// <summary>
        /// Every load of isGrounded is passed through CanLaunch before the method uses it.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var grounded = AccessTools.Field(typeof(PlayerMovement), "isGrounded");
            foreach (var instruction in code)
            {
                yield return instruction;
                if (instruction.LoadsField(grounded)) yield return CodeInstruction.Call(typeof(Jump), nameof(CanLaunch));
            }
        }
    }

    [HarmonyPatch]
    private static class Preview
    {
        /// <summary>
        /// Records the swing target's ball in distanceTarget and lets the indicator run when the
        /// own ball is in reach or the target is any ball.
        /// </summary>
        private static bool UseDistanceIndicator(bool ownBallInReach, Hittable target)
        {
            distanceTarget = target != null ? target.AsEntity.AsGolfBall : null;
            return ownBallInReach || distanceTarget != null;
        }
        /// <summary>
        /// Finalizers run however the method exits, exceptions included, so distanceTarget never
        /// outlives one preview update.
        /// </summary>
        private static void Finalizer() => distanceTarget = null;
        private static System.Reflection.MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(PlayerGolfer)).Single(m => m.Name.StartsWith("<OnBUpdate>g__UpdateSwingTrajectoryPreview|", StringComparison.Ordinal));
        /// <summary>
        /// Leaves the direction unchanged when the target is a non-ball hittable; for a ball target
        /// or no target, it is mirrored while Backwards is active.
        /// </summary>
        private static Vector3 Direction(Vector3 direction, Hittable target)
        {
            PreviewBall = target != null ? target.AsEntity.AsGolfBall : null;
            return target != null && PreviewBall == null ? direction : ShotDirection(direction);
        }
        /// <summary>
        /// The gate is three instructions before the call to the distance-estimation helper. It
        /// must be ldloc.2 followed by a branch, or patching throws. After ldloc.2,
        /// UseDistanceIndicator folds in local 3, the target. An ldloc five instructions before
        /// SetData passes through PreviewContact with this and the target. The value on top of the
        /// stack at SetData goes through Direction.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var set = AccessTools.Method(typeof(SwingTrajectoryPreview), "SetData");
            var instructions = code.ToList();
            var gate = instructions.FindIndex(c => c.operand is System.Reflection.MethodInfo m && m.Name.StartsWith("<OnBUpdate>g__UpdateHoleDistanceEstimationForOwnBall|", StringComparison.Ordinal)) - 3;
            if (gate < 0 || instructions[gate].opcode != System.Reflection.Emit.OpCodes.Ldloc_2 || !instructions[gate + 1].Branches(out _))
                throw new InvalidOperationException("Swing preview distance gate not found.");
            for (var i = 0; i < instructions.Count; i++)
            {
                var instruction = instructions[i];
                // This branch ends with continue, so the same instruction is never checked against
                // the gate or SetData.
                if (i + 5 < instructions.Count && instructions[i + 5].Calls(set) && instruction.IsLdloc())
                {
                    yield return instruction;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_3);
                    yield return CodeInstruction.Call(typeof(ChaosGameplay), nameof(ChaosGameplay.PreviewContact));
                    continue;
                }
                if (instruction.Calls(set))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_3);
                    yield return CodeInstruction.Call(typeof(Preview), nameof(Direction));
                }
                yield return instruction;
                if (i == gate)
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_3);
                    yield return CodeInstruction.Call(typeof(Preview), nameof(UseDistanceIndicator));
                }
            }
        }
    }

    [HarmonyPatch]
    private static class DistanceIndicator
    {
        /// <summary>
        /// Replaces each own-ball read with the swing target's ball when one is recorded.
        /// </summary>
        private static GolfBall IndicatorBall(GolfBall ownBall) => distanceTarget != null ? distanceTarget : ownBall;
        /// <summary>
        /// Scales a drag coefficient the same way Swing.Prefix scales the real ball's drag.
        /// </summary>
        private static float PreviewDrag(float coefficient, PlayerGolfer golfer) => coefficient * SwingDragScale(golfer);
        private static System.Reflection.MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(PlayerGolfer)).Single(m => m.Name.StartsWith("<OnBUpdate>g__UpdateHoleDistanceEstimationForOwnBall|", StringComparison.Ordinal));
        /// <summary>
        /// Makes the distance estimate follow the swing's scaling. It swaps the estimation job's
        /// Schedule for AimBoundaryJob.Schedule and reads radius through WorldRadius. Gravity
        /// passes through ShotGravity, ball reads through IndicatorBall, and forward through
        /// ShotDirection. Each rule value becomes BallLaunchPower(value, this), and the three
        /// air-drag factors go through PreviewDrag.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var forward = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.forward));
            var networkBall = AccessTools.PropertyGetter(typeof(PlayerGolfer), nameof(PlayerGolfer.NetworkownBall));
            var ownBall = AccessTools.PropertyGetter(typeof(PlayerGolfer), nameof(PlayerGolfer.OwnBall));
            var ruleValue = AccessTools.Method(typeof(MatchSetupRules), nameof(MatchSetupRules.GetValue), [typeof(MatchSetupRules.Rule)]);
            var radius = AccessTools.PropertyGetter(typeof(SphereCollider), nameof(SphereCollider.radius));
            var gravity = AccessTools.PropertyGetter(typeof(Physics), nameof(Physics.gravity));
            foreach (var instruction in code)
            {
                if (instruction.operand is System.Reflection.MethodInfo schedule && schedule.Name == "Schedule" && schedule.IsGenericMethod && schedule.GetGenericArguments()[0] == typeof(Brimstone.BallDistanceJobs.GetBezierWindingAnglesSwingDistanceEstimationJob))
                    instruction.operand = AccessTools.Method(typeof(AimBoundaryJob), nameof(AimBoundaryJob.Schedule));
                if (instruction.Calls(radius))
                {
                    // The replacement is a static method taking the collider already on the stack,
                    // so the opcode changes to call.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PersonalEquipment), nameof(PersonalEquipment.WorldRadius));
                }
                yield return instruction;
                if (instruction.Calls(gravity))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(EventPhysics), nameof(ShotGravity));
                }
                if (instruction.Calls(networkBall) || instruction.Calls(ownBall)) yield return CodeInstruction.Call(typeof(DistanceIndicator), nameof(IndicatorBall));
                if (instruction.Calls(forward)) yield return CodeInstruction.Call(typeof(EventPhysics), nameof(ShotDirection));
                if (instruction.Calls(ruleValue))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(ChaosGameplay), nameof(ChaosGameplay.BallLaunchPower));
                }
                if (instruction.operand is System.Reflection.MethodInfo property && property.DeclaringType == typeof(GolfBallSettings) &&
                    (property.Name == "get_LinearAirDragFactor" || property.Name == "get_RocketDriverSwingLinearAirDragFactor" || property.Name == "get_JumboBurgerGiantSwingLinearAirDragFactor"))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(DistanceIndicator), nameof(PreviewDrag));
                }
            }
        }
    }

    [HarmonyPatch(typeof(SwingTrajectoryPreview), "UpdateIsVisible")]
    private static class PreviewVisibility
    {
        /// <summary>
        /// A lock-on counts only when the preview has no target ball or Backwards is inactive.
        /// </summary>
        private static bool HasEffectiveLock(bool locked) => locked && (PreviewBall == null || !ChaosEvents.Active(ChaosEvent.Backwards));
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var locked = AccessTools.Field(typeof(SwingTrajectoryPreview), "isLockedOn");
            foreach (var instruction in code)
            {
                yield return instruction;
                if (instruction.LoadsField(locked)) yield return CodeInstruction.Call(typeof(PreviewVisibility), nameof(HasEffectiveLock));
            }
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwingInternal")]
    private static class Swing
    {
        private static readonly Func<Hittable, Vector3, Vector3> Reduce = AccessTools.MethodDelegate<Func<Hittable, Vector3, Vector3>>(AccessTools.Method(typeof(Hittable), "ApplyDefaultKnockbackReduction"));
        /// <summary>
        /// For balls, a golfer at a non-1 character scale, with that mod active, gets a grace
        /// deadline of Expansion.Now plus 1 for their own ball, and movable balls are pushed out of
        /// ground overlap. The flight multipliers are then stored, or the entry is removed when
        /// both are 1. Under Backwards, the direction is mirrored, homing is dropped and the hitter
        /// is protected from the ball.
        /// </summary>
        private static void Prefix(Hittable __instance, ref Vector3 worldDirection, PlayerGolfer hitter, ref Hittable homingTargetHittable)
        {
            var ball = __instance.AsEntity.AsGolfBall;
            if (ball != null)
            {
                if (FenviTec.ModActive && hitter != null && hitter.OwnBall == ball && !Mathf.Approximately(hitter.PlayerInfo.Movement.GetEffectiveCharacterScale(), 1f))
                    ShotGrace(ball, hitter.PlayerInfo, Expansion.Now + 1d);
                if (CourseEffects.Movable(ball)) PersonalEquipment.CorrectGroundOverlap(ball);
                var dragScale = SwingDragScale(hitter);
                var gravityScale = ChaosGameplay.BallLaunchPower(1f, hitter);
                if (dragScale != 1f || gravityScale != 1f)
                {
                    var flight = swings.GetOrCreateValue(ball);
                    flight.DragScale = dragScale;
                    flight.GravityScale = gravityScale;
                    // Each new swing starts with no extra roll damping, so damping from an earlier
                    // flight does not carry over.
                    flight.RollDamping = 1f;
                }
                else swings.Remove(ball);
            }
            if (!ChaosEvents.Active(ChaosEvent.Backwards) || !__instance.AsEntity.IsGolfBall || hitter == null) return;
            worldDirection = Reverse(worldDirection);
            homingTargetHittable = null;
            Protect(__instance.AsEntity.AsGolfBall, hitter.PlayerInfo);
        }
        /// <summary>
        /// Balls skip the default knockback reduction; other hittables still receive it.
        /// </summary>
        private static Vector3 SwingImpulse(Hittable target, Vector3 impulse) => target.AsEntity.IsGolfBall ? impulse : Reduce(target, impulse);
        /// <summary>
        /// Under Backwards, the ball's velocity read during the swing is mirrored to match the
        /// mirrored worldDirection from Prefix.
        /// </summary>
        private static Vector3 Incoming(Vector3 velocity, Hittable target) => target.AsEntity.IsGolfBall && ChaosEvents.Active(ChaosEvent.Backwards) ? Reverse(velocity) : velocity;
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var reduction = AccessTools.Method(typeof(Hittable), "ApplyDefaultKnockbackReduction");
            foreach (var instruction in code)
            {
                // SwingImpulse is static and takes the target and impulse in the same stack order
                // as the instance call, so only the opcode and operand change.
                if (instruction.Calls(reduction))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Swing), nameof(SwingImpulse));
                }
                yield return instruction;
                // Every linearVelocity read in the swing passes through Incoming with the target.
                if (instruction.Calls(AccessTools.PropertyGetter(typeof(Rigidbody), nameof(Rigidbody.linearVelocity))))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(Swing), nameof(Incoming));
                }
            }
        }
    }

    /// <summary>
    /// Turns a vector 180° about the vertical axis, keeping height: (1, 2, 3) becomes (-1, 2, -3).
    /// </summary>
    internal static Vector3 Reverse(Vector3 v) => new Vector3(-v.x, v.y, -v.z);
    /// <summary>
    /// Moves a player beside their own ball, unless there is no ball, it is hidden, or the player
    /// is spectating, respawning or drowning. Up to 16 spots are tried, in two rings of eight at
    /// 45° steps, starting behind the ball relative to the player's facing. The outer ring is 1.25
    /// farther out. The first spot with walkable ground and a free capsule wins; if none qualifies,
    /// the player stays put.
    /// </summary>
    internal static void Teleport(PlayerInfo player)
    {
        var ball = player?.AsGolfer?.OwnBall;
        if (ball == null || ball.IsHidden || player.AsSpectator.IsSpectating || player.Movement.IsRespawningOrDrowning) return;
        var body = player.Movement.UprightCollider;
        var scale = body.transform.lossyScale;
        var radius = body.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        var height = Mathf.Max(radius * 2f, body.height * Mathf.Abs(scale.y));
        // Offset from the capsule bottom to the player's pivot, in world units; adding it to the
        // ground position puts the capsule bottom on the ground.
        var feet = player.transform.position.y - body.transform.TransformPoint(body.center).y + height * 0.5f;
        var reference = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        // When the player faces nearly straight up or down, the flattened facing is near zero, so
        // world forward is used instead.
        if (reference.sqrMagnitude < 0.5f) reference = Vector3.forward;
        for (var spot = 0; spot < 16; spot++)
        {
            // Spots 0–7 lie at capsule radius plus the ball's extents plus 0.8; spots 8–15 add
            // 1.25.
            var distance = radius + ball.Collider.bounds.extents.magnitude + 0.8f + (spot / 8) * 1.25f;
            // Casts 6 units down from 2 above each spot; misses and slopes with normal.y below 0.7
            // are skipped.
            if (!Physics.Raycast(ball.transform.position - Quaternion.AngleAxis(45f * (spot % 8), Vector3.up) * reference * distance + Vector3.up * 2f, Vector3.down, out var hit, 6f, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.7f) continue;
            // Lifts by 0.1 plus radius·(1/normal.y − 1) so the rounded capsule bottom clears the
            // slope: normal.y 0.8 with radius 0.4 gives 0.1 + 0.1 = 0.2.
            var position = hit.point + Vector3.up * (0.1f + radius * (1f / hit.normal.y - 1f));
            // Skips spots where a capsule of the player's scaled height would overlap geometry.
            if (Physics.CheckCapsule(position + Vector3.up * radius, position + Vector3.up * (height - radius), radius, -5, QueryTriggerInteraction.Ignore)) continue;
            // The player leaves any golf cart first, so the teleport moves the player rather than
            // a seated passenger.
            if (player.ActiveGolfCartSeat.golfCart != null) player.ExitGolfCart();
            player.Movement.Teleport(position + Vector3.up * feet, player.transform.rotation, true);
            break;
        }
    }
    internal static Vector3 ShotDirection(Vector3 direction) => ChaosEvents.Active(ChaosEvent.Backwards) ? Reverse(direction) : direction;
    /// <summary>
    /// Setting 2 of the Knockback event is a percentage: 150 multiplies impulses by 1.5.
    /// </summary>
    internal static Vector3 ScaleImpulse(Vector3 value) => ChaosEvents.Active(ChaosEvent.Knockback) ? value * (EventCatalog.All[(int)ChaosEvent.Knockback].Read(2) / 100f) : value;
    /// <summary>
    /// When that mod is active, knockback on a player is multiplied by the victim's character
    /// scale.
    /// </summary>
    internal static Vector3 PlayerImpact(Vector3 impulse, PlayerInfo victim) => FenviTec.ModActive && victim != null ? impulse * victim.Movement.GetEffectiveCharacterScale() : impulse;
    [HarmonyPatch]
    private static class Knockback
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return new[] { AccessTools.Method(typeof(Hittable), "ApplyDefaultKnockbackReduction"), AccessTools.Method(typeof(Hittable), "ApplyVehicleHitKnockbackReduction") };
        }
        /// <summary>
        /// The lowest priority makes this postfix run after other postfixes on the same methods, so
        /// event and size scaling apply to their final result.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Hittable __instance, ref Vector3 __result)
        {
            // Non-player targets pass null, so only the Knockback event scale applies to them.
            __result = PlayerImpact(ScaleImpulse(__result), __instance.AsEntity.IsPlayer ? __instance.AsEntity.PlayerInfo : null);
        }
    }
}
