/*
 * Railgun shots push resting golf balls. The Shot prefix records each shooter's beam start, end
 * and time. Accept consumes that record and, within 1.5 s and when the rules allow, sweeps a
 * capsule along the beam for stationary balls. Balls that pass the filters and line of sight are
 * ungrounded, woken and hit as a golf ball item use. BallImpulse routes the knockback reduction in
 * HitWithItemInternal through Reduce, which replaces the impulse for golf-ball hits on golf balls.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

internal static class RailBall
{
    private sealed class Beam
    {
        internal Vector3 Start, End;
        internal double Time;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlayerInventory, Beam> beams = new System.Runtime.CompilerServices.ConditionalWeakTable<PlayerInventory, Beam>();

    /// <summary>
    /// Delegates to private game methods, bound once when the class is first used.
    /// </summary>
    private static readonly System.Func<PlayerInventory, Vector3> Origin = HarmonyLib.AccessTools.MethodDelegate<System.Func<PlayerInventory, Vector3>>(HarmonyLib.AccessTools.Method(typeof(PlayerInventory), "GetRailgunBeamOriginPosition"));

    private static readonly System.Action<GolfBall> Unground = HarmonyLib.AccessTools.MethodDelegate<System.Action<GolfBall>>(HarmonyLib.AccessTools.Method(typeof(GolfBall), "Unground"));

    internal static void Install(HarmonyLib.Harmony h)
    {
        h.PatchAll(typeof(Shot));
        h.PatchAll(typeof(BallImpulse));
    }

    internal static void Accept(PlayerInventory shooter)
    {
        if (!beams.TryGetValue(shooter, out var beam)) return;
        // The record is removed before any check, so one shot can push balls at most once.
        beams.Remove(shooter);
        if (!NetworkServer.active || !ChaosRules.On(ChaosKey.Rail) || (!ChaosRules.HostOnly && ChaosRules.Value(ChaosKey.RailBallForce) <= 0f) || Time.unscaledTimeAsDouble - beam.Time > 1.5) return;
        PushRestingBalls(shooter, beam.Start, beam.End);
    }

    /// <summary>
    /// A hit with no Hittable in its parents, such as terrain, blocks the shot. So does any other
    /// player whose electromagnetic shield is active; other hittables do not block.
    /// </summary>
    private static bool Blocked(PlayerInfo shooter, Vector3 start, Vector3 target)
    {
        var d = target - start;
        foreach (var hit in Physics.RaycastAll(start, d.normalized, d.magnitude, GameManager.LayerSettings.RailgunAimablesMask, QueryTriggerInteraction.Ignore))
        {
            var hittable = hit.collider.GetComponentInParent<Hittable>();
            if (hittable == null) return true;
            var entity = hittable.AsEntity;
            if (entity.IsPlayer && entity.PlayerInfo != shooter && entity.PlayerInfo.IsElectromagnetShieldActive) return true;
        }
        return false;
    }

    private static void PushRestingBalls(PlayerInventory shooter, Vector3 origin, Vector3 end)
    {
        var d = end - origin;
        float length = d.magnitude;
        // The negated comparison also rejects NaN lengths.
        if (!(length > 0.001f) || float.IsInfinity(length)) return;
        var direction = d / length;
        // The direction comes from the full segment before the length is clamped to the railgun's
        // maximum range.
        length = Mathf.Min(length, GameManager.ItemSettings.RailgunMaxShotDistance);
        float width = ChaosRules.On(ChaosKey.BeamWidth) ? ChaosRules.Value(ChaosKey.BeamWidth) : 1f;
        int mask = 1 << GameManager.LayerSettings.StationaryBallLayer;
        // The shot radius is scaled by BeamWidth when that rule is on, and by 1 otherwise.
        float radius = GameManager.ItemSettings.RailgunShotRadius * width;
        var pushed = new HashSet<GolfBall>();
        foreach (var collider in Physics.OverlapCapsule(origin, origin + direction * length, radius, mask, QueryTriggerInteraction.Ignore))
        {
            var ball = collider.GetComponentInParent<GolfBall>();
            // Balls are skipped when in flight, client-side, hidden, ownerless, returning from out
            // of bounds, destroyed, frozen, kinematic, or owned by a teammate.
            if (ball == null || !ball.IsStationary || !ball.isServer || ball.IsHidden || ball.Owner == null || ball.OutOfBoundsReturnState != BallOutOfBoundsReturnState.None
                || ball.AsEntity.IsDestroyed || ball.AsEntity.AsHittable.FrozenState == FrozenState.Frozen || ball.Rigidbody.isKinematic || shooter.PlayerInfo.IsTeammateOf(ball.Owner.PlayerInfo)) continue;
            float along = Vector3.Dot(ball.Rigidbody.worldCenterOfMass - origin, direction);
            // Balls behind the origin or past the end plus radius are skipped. The set stops a
            // ball with several colliders from being hit twice.
            if (along < 0f || along > length + radius || !pushed.Add(ball)) continue;
            if (Blocked(shooter.PlayerInfo, origin, ball.Rigidbody.worldCenterOfMass)) continue;
            // The closest point of the collider to the beam serves as the hit point.
            Vector3 near = collider.ClosestPoint(origin + direction * along);
            Unground(ball);
            ball.Rigidbody.WakeUp();
            ChaosGameplay.Hit(ball.AsEntity.AsHittable, ItemType.GolfBall, new ItemUseId(shooter.PlayerInfo.PlayerId.Guid, Time.frameCount, ItemType.GolfBall, false), shooter, origin, near, direction);
            var replicated = ball.AsEntity.PredictedRigidbody;
            // After the hit, the ball's predicted rigidbody, when it has one, is asked to
            // revalidate.
            if (replicated != null) replicated.ServerRequestValidation();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerInventory), "PlayRailgunShotEffectsInternal")]
    private static class Shot
    {
        private static void Prefix(PlayerInventory __instance, ItemAimPoint __0)
        {
            if (!NetworkServer.active || !ItemVariants.Enabled(__instance, ChaosKey.Rail)) return;
            // A later shot by the same player overwrites the earlier record.
            var beam = beams.GetOrCreateValue(__instance);
            beam.Start = Origin(__instance);
            beam.End = __0.GetEffectiveWorldPoint();
            beam.Time = Time.unscaledTimeAsDouble;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
    private static class BallImpulse
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
        {
            foreach (var instruction in code)
            {
                // Matches the call by name alone. The target and impulse already on the stack are
                // passed on to Reduce, along with three pushed parameters.
                if (instruction.operand is System.Reflection.MethodInfo method && method.Name == "ApplyDefaultKnockbackReduction")
                {
                    // Pushes the method's first, fourth and sixth parameters as Reduce's type,
                    // direction and distance.
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_S, (byte)4);
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_S, (byte)6);
                    yield return HarmonyLib.CodeInstruction.Call(typeof(BallImpulse), nameof(Reduce));
                }
                else yield return instruction;
            }
        }

        private static readonly System.Func<Hittable, Vector3, Vector3> NativeReduction = HarmonyLib.AccessTools.MethodDelegate<System.Func<Hittable, Vector3, Vector3>>(HarmonyLib.AccessTools.Method(typeof(Hittable), "ApplyDefaultKnockbackReduction"));

        private static Vector3 Reduce(Hittable target, Vector3 impulse, ItemType type, Vector3 direction, float distance)
        {
            if (type == ItemType.GolfBall && target.AsEntity.IsGolfBall && ChaosRules.On(ChaosKey.RailBallForce))
            {
                var settings = target.ItemSettings;
                // Takes the elephant gun knockback speed for this distance from its distance and
                // speed settings, then scales it by RailBallForce. For example, speed 20 with
                // force 1.5 gives 30 along the beam.
                var vanilla = BMath.RemapClamped(settings.ElephantGunMaxKnockbackDistance, settings.ElephantGunMinKnockbackDistance, settings.ElephantGunMaxKnockbackSpeed, settings.ElephantGunMinKnockbackSpeed, distance);
                impulse = direction.normalized * (vanilla * ChaosRules.Value(ChaosKey.RailBallForce));
            }
            // The default reduction still runs on the result, whether or not it was replaced.
            return NativeReduction(target, impulse);
        }
    }
}
