/*
 * Golf balls, items and storm spirit effects are resized to match a player's character scale. When
 * a ball wakes up, its native scale, contact offset and sleep threshold are stored in a weak
 * table. ResizeBall derives a target scale from those values and applies it, shifting grounded
 * balls so they are not sunk into the ground. UpdateFlagContacts and ClearGround handle side
 * effects of enlarged balls, such as flag colliders and overlap with the terrain below. Harmony
 * patches make radius-based ball queries use the world radius, reset pooled or held storm spirit
 * scales, and scale item drop offsets by the dropping player's size.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

internal static class PersonalEquipment
{
    /// <summary>
    /// Holds the native values a ball is restored from. It also remembers which flag colliders this
    /// code told physics to ignore, and against which shape, so exactly those pairs can be
    /// re-enabled later.
    /// </summary>
    private sealed class BallSize
    {
        internal Vector3 Native;
        internal float Contact;
        internal float SleepThreshold;
        internal HashSet<Collider> IgnoredFlags;
        internal Collider FlagContactShape;
    }

    /// <summary>
    /// Keyed weakly, so an entry lives only as long as its ball. Every method here does nothing for
    /// a ball that has no entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GolfBall, BallSize> balls = new System.Runtime.CompilerServices.ConditionalWeakTable<GolfBall, BallSize>();

    internal static void ResizeBall(GolfBall ball)
    {
        BallSize native;
        if (!balls.TryGetValue(ball, out native))
            return;
        var owner = ball.Owner;
        // The factor starts as the owner's character scale, or 1 with no owner. Event rules and
        // the decoy case below may then override it.
        float characterScale = FenviTec.ModActive && owner != null ? owner.PlayerInfo.Movement.GetEffectiveCharacterScale() : 1f;
        // The current size relative to native, passed to the size events. For example, native x
        // 0.5 and local x 1 give 2.
        float currentScale = ball.transform.localScale.x / native.Native.x;
        if (FenviTec.ModActive && ChaosEvents.Active(ChaosEvent.Communist))
            characterScale = 1f;
        // A decoy copies the owner's real ball's current size rather than the owner's character
        // scale.
        if (BallEffects.IsDecoy(ball) && owner?.OwnBall != null && balls.TryGetValue(owner.OwnBall, out BallSize owned))
            characterScale = owner.OwnBall.transform.localScale.x / owned.Native.x;
        else if (FenviTec.ModActive)
            characterScale = SizeEvents.BallSize(ball, currentScale, characterScale);

        Vector3 desired = native.Native * characterScale;
        var ballTransform = ball.transform;
        // Exact component comparison; when nothing changes, the shift and the wake-up are skipped.
        if (ballTransform.localScale.Equals(desired)) return;
        // Growth ratio from the present local scale. For example, from x 1 to a desired x 2 the
        // ratio is 2.
        float ratio = desired.x / ballTransform.localScale.x;
        var body = ball.Rigidbody;
        // The ball is raised along the ground normal by the change in world radius, so its bottom
        // stays on the surface. With radius 0.5, lossy scale 1 and ratio 2 it moves up 0.5.
        // lossyScale is read before the new scale is assigned, so it is the old scale.
        if (ball.IsGrounded && !BallEffects.IsPinned(ball) && !body.isKinematic)
            body.position += ball.GroundData.normal * (ball.Collider.radius * ballTransform.lossyScale.x * (ratio - 1f));
        ballTransform.localScale = desired;
        // The offset shrinks for small balls but never grows past native. Native 0.01 at scale 0.5
        // gives 0.005, and at scale 2 gives 0.01. The floor keeps it positive.
        ball.Collider.contactOffset = Mathf.Max(0.00001f, native.Contact * Mathf.Min(1f, characterScale));
        // The threshold grows with the square of the scale: scale 2 gives four times the native
        // value.
        body.sleepThreshold = native.SleepThreshold * characterScale * characterScale;
        // Only growth can push the ball into geometry the normal shift missed, so only growth gets
        // the downward sphere check.
        if (ratio > 1f && !BallEffects.IsPinned(ball) && !body.isKinematic)
            CorrectGroundOverlap(ball);
        body.WakeUp();
    }

    /// <summary>
    /// Flag collisions are ignored for an enlarged ball and restored when it shrinks, when the
    /// shape changes, or when there is no flag list. The 1.0001 factor keeps rounding noise from
    /// counting as enlarged.
    /// </summary>
    internal static void UpdateFlagContacts(GolfBall ball, Collider shape)
    {
        BallSize native;
        if (!balls.TryGetValue(ball, out native)) return;
        bool enlarged = FenviTec.ModActive && ball.transform.localScale.x > native.Native.x * 1.0001f;
        var flags = GolfHoleManager.AllHoleFlagColliders;
        if (native.IgnoredFlags?.Count > 0 && (!enlarged || native.FlagContactShape != shape || flags == null))
        {
            // When the same shape is only disabled, the ignored pairs are kept, so they still hold
            // when it is re-enabled.
            if (shape != null && native.FlagContactShape == shape && !shape.enabled)
                return;
            if (native.FlagContactShape != null)
            {
                foreach (var flag in native.IgnoredFlags)
                    if (flag != null) Physics.IgnoreCollision(native.FlagContactShape, flag, false);
            }
            native.IgnoredFlags.Clear();
            native.FlagContactShape = null;
        }
        if (!enlarged || flags == null || shape == null || !shape.enabled)
            return;
        foreach (var flag in flags)
        {
            // Pairs that physics already ignores are skipped and never recorded, so the restore
            // step above never re-enables collisions set up elsewhere.
            if (flag == null || !flag.enabled || Physics.GetIgnoreCollision(shape, flag))
                continue;
            Physics.IgnoreCollision(shape, flag);
            native.FlagContactShape = shape;
            (native.IgnoredFlags ?? (native.IgnoredFlags = new HashSet<Collider>())).Add(flag);
        }
    }

    /// <summary>
    /// Returns a position raised just enough that an enlarged ball rests on walkable ground. Balls
    /// at or below native size get the position back unchanged.
    /// </summary>
    internal static Vector3 ClearGround(GolfBall ball, Vector3 position)
    {
        BallSize native;
        if (ball == null || !balls.TryGetValue(ball, out native) || ball.transform.localScale.x <= native.Native.x)
            return position;
        var shape = ball.Collider;
        float radius = WorldRadius(shape);
        Vector3 centre = position + shape.transform.TransformVector(shape.center);
        // The cast starts this far above the centre and sweeps back down to it, so it finds
        // surfaces overlapping the ball as well as those touching it.
        float reach = 2f * radius + shape.contactOffset;
        float clearance = 0f;
        foreach (var hit in Physics.SphereCastAll(centre + Vector3.up * reach, radius, Vector3.down, reach, GameManager.LayerSettings.BallGroundableMask, QueryTriggerInteraction.Ignore))
        {
            // Skipped hits are casts that start inside something (distance 0), surfaces steeper
            // than 60 degrees (normal y below 0.5), hits above the centre, and the ball's own
            // body.
            if (hit.distance <= 0f || hit.normal.y < 0.5f || hit.point.y > centre.y || hit.rigidbody == ball.Rigidbody)
                continue;
            // A hit at distance d leaves the sphere reach − d above the centre. With radius 1 and
            // offset 0.01, reach is 2.01, and a hit at 1.5 needs 0.51 of lift.
            clearance = Mathf.Max(clearance, reach - hit.distance);
        }
        // Lifts under 0.001 are ignored; otherwise a 0.001 margin is added on top.
        return clearance > 0.001f ? position + Vector3.up * (clearance + 0.001f) : position;
    }

    /// <summary>
    /// Only ever moves the body up, never down.
    /// </summary>
    internal static void CorrectGroundOverlap(GolfBall ball)
    {
        var rb = ball.Rigidbody;
        Vector3 position = rb.position;
        Vector3 cleared = ClearGround(ball, position);
        if (cleared.y > position.y)
            rb.position = cleared;
    }

    /// <summary>
    /// Treats the sphere as uniformly scaled, using the absolute x scale.
    /// </summary>
    internal static float WorldRadius(SphereCollider sphere)
        => sphere.radius * Mathf.Abs(sphere.transform.lossyScale.x);

    /// <summary>
    /// Uses the same 1.0001 tolerance as UpdateFlagContacts; an untracked ball reports false.
    /// </summary>
    internal static bool IsEnlarged(GolfBall ball)
    {
        BallSize native;
        return balls.TryGetValue(ball, out native) && ball.transform.localScale.x > native.Native.x * 1.0001f;
    }

    [HarmonyLib.HarmonyPatch(typeof(GolfBall), "Awake")]
    internal static class CaptureBall
    {
        private static void Postfix(GolfBall __instance)
        {
            balls.Add(__instance, new BallSize
            {
                Native = __instance.transform.localScale,
                Contact = __instance.Collider.contactOffset,
                SleepThreshold = __instance.Rigidbody.sleepThreshold,
            });
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class BallQueries
    {
        /// <summary>
        /// The targets are UpdateTemporarilyIgnoredColliders plus the local IsGrounded and
        /// EnsureNoOverlapWithEnvironment functions, matched by name prefix.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => typeof(GolfBall).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly)
                .Where(m => m.Name == "UpdateTemporarilyIgnoredColliders" || m.Name.StartsWith("<UpdateGroundingState>g__IsGrounded|", System.StringComparison.Ordinal) || m.Name.StartsWith("<OnOutOfBoundsReturnStateChanged>g__EnsureNoOverlapWithEnvironment|", System.StringComparison.Ordinal));

        private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> code)
        {
            var radius = HarmonyLib.AccessTools.PropertyGetter(typeof(SphereCollider), nameof(SphereCollider.radius));
            foreach (var instruction in code)
            {
                // Each radius getter call becomes a static WorldRadius call. The stack shape is
                // the same (collider in, float out), so these ground and overlap checks use the
                // scaled world radius instead of the local one.
                if (instruction.Calls(radius))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = HarmonyLib.AccessTools.Method(typeof(PersonalEquipment), nameof(WorldRadius));
                }
                yield return instruction;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(VfxPersistentData), "GetUnusedThunderstormSpiritInternal")]
    internal static class StormSpiritPool
    {
        private static void Postfix(ThunderstormSpiritVfx __result, ThunderstormSpiritVfx ___thunderstormSpiritPrefab)
        {
            var instance = __result.transform;
            // Detaching keeps the local values, so the scale has to be reset from the prefab next.
            instance.SetParent(null, false);   //  restoring under a scaled body would double the adopted scale
            instance.localScale = ___thunderstormSpiritPrefab.transform.localScale;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerInventory), "InformNetworkedHasThunderstormSpiritChanged")]
    internal static class HeldStormSpirit
    {
        /// <summary>
        /// Records whether the held spirit was missing before the call.
        /// </summary>
        private static void Prefix(ThunderstormSpiritVfx ___thunderstormSpiritVfx, out bool __state)
            => __state = ___thunderstormSpiritVfx == null;

        private static void Postfix(PlayerInventory __instance, ThunderstormSpiritVfx ___thunderstormSpiritVfx, bool __state)
        {
            // Scales only a spirit this call created, so repeated calls do not compound the bone
            // scale.
            if (__state && ___thunderstormSpiritVfx != null)
                ___thunderstormSpiritVfx.transform.localScale *= __instance.PlayerInfo.BonesParent.localScale.x;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerInventory), "UserCode_CmdDropItemAt__Int32__Vector3__Vector3__ItemUseId")]
    internal static class DropOrigin
    {
        private static float ScaleHeight(float height, PlayerInventory inventory)
        {
            if (!FenviTec.ModActive) return height;
            return height * inventory.PlayerInfo.Movement.GetEffectiveCharacterScale();
        }

        /// <summary>
        /// With the mod active, the offset uses the owner's character scale instead of the value
        /// the settings give for the local player.
        /// </summary>
        private static Vector3 ShoulderOffset(GolfSettings settings, PlayerInventory inventory)
        {
            if (!FenviTec.ModActive) return settings.GetLocalPlayerEffectiveSwingHitBoxLocalCenter();
            return settings.SwingHitBoxLocalCenter * inventory.PlayerInfo.Movement.GetEffectiveCharacterScale();
        }

        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
        {
            var height = HarmonyLib.AccessTools.PropertyGetter(typeof(PlayerInventorySettings), "DropItemVerticalOffset");
            var side = HarmonyLib.AccessTools.Method(typeof(GolfSettings), "GetLocalPlayerEffectiveSwingHitBoxLocalCenter");
            foreach (var instruction in code)
            {
                // The settings instance stays on the stack. The inventory (argument 0) is pushed,
                // and ShoulderOffset replaces the call. MoveLabelsFrom keeps jumps that targeted
                // the old call landing on the new sequence.
                if (instruction.Calls(side))
                {
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    yield return HarmonyLib.CodeInstruction.Call(typeof(DropOrigin), nameof(ShoulderOffset));
                    continue;
                }
                yield return instruction;
                // After the height getter, the inventory is pushed and ScaleHeight multiplies the
                // value on the stack.
                if (instruction.Calls(height))
                {
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return HarmonyLib.CodeInstruction.Call(typeof(DropOrigin), nameof(ScaleHeight));
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PhysicalItem), "ServerInitialize")]
    internal static class DroppedItem
    {
        private static void Postfix(PhysicalItem __instance, PlayerInventory __1)
        {
            // The second argument may be null; then size events are skipped.
            if (!FenviTec.ModActive || __1 == null) return;
            SizeEvents.Drop(__instance, __1.PlayerInfo.Movement.GetEffectiveCharacterScale());
        }
    }
}
