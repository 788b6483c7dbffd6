/*
 * Scales golfer physics by each golfer's effective character scale while FenviTec.ModActive, using
 * Harmony patches on PlayerMovement, Hittable and PlayerAnimatorIo. A weak table marks golfers
 * riding a jump-pad arc; the patches that begin such arcs add the mark, the patches that end jumps
 * remove it, and gravity stays unscaled while it is present. GolferBody and Contacts scale
 * rigidbody thresholds and collider contact offsets from the values cached when they are built.
 * HoleBarrier keeps golf balls and players on whichever side of a sphere around the cup they were
 * first seen on while the Protection chaos event runs, pushing them back when a motion segment
 * crosses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Mirror;
using BepInEx;
using FMODUnity;
using Newtonsoft.Json;

internal static class GolferPhysicsScale {
  /// <summary>
  /// Only the presence of a key matters; the value is never read. The weak table does not keep a
  /// PlayerMovement alive after the game drops it.
  /// </summary>
  static readonly ConditionalWeakTable<PlayerMovement, object> padFlights = new();

  /// <summary>
  /// Example: a constant of 0.2 with an effective scale of 0.5 becomes 0.1; with the mod off the
  /// value passes through unchanged.
  /// </summary>
  static float Length(float value, PlayerMovement golfer) => FenviTec.ModActive
    ? value * golfer.GetEffectiveCharacterScale()
    : value;

  /// <summary>
  /// During a pad arc the gravity delta is left native so the launch follows its normal trajectory;
  /// otherwise it is scaled like any other length.
  /// </summary>
  static float JumpGravityStep(float delta, PlayerMovement golfer)
    => padFlights.TryGetValue(golfer, out _) ? delta : Length(delta, golfer);

  internal static float TravelSpeed(float value, PlayerMovement golfer)
    => Length(value, golfer);

  [HarmonyPatch(typeof(PlayerMovement), "InformLocalPlayerExitedGolfCart")]
  internal static class AirborneExit {
    /// <summary>
    /// Only a non-violent exit from a cart with no grounded wheels qualifies. If that cart reports
    /// a pad flight, the golfer inherits the flag and keeps unscaled gravity for the rest of the
    /// arc.
    /// </summary>
    static void Postfix(PlayerMovement __instance, GolfCartSeat __0, GolfCartExitType __1) {
      if (!FenviTec.ModActive || !__0.IsValid()
        || __1 == GolfCartExitType.RunOver || __1 == GolfCartExitType.Explosion
        || __0.golfCart.Movement.GetGroundedWheelCount() != 0) {
        return;
      }
      if (__0.golfCart.Movement.TryGetComponent(out CartDimensions dimensions)
        && dimensions.InPadFlight) {
        padFlights.GetOrCreateValue(__instance);
      }
    }
  }

  [HarmonyPatch]
  internal static class EndJump {
    static IEnumerable<MethodBase> TargetMethods() {
      foreach (var name in new[] {
        "Unground", "Teleport", "SnapToGround", "TriggerJumpInternal"
      }) {
        yield return typeof(PlayerMovement).GetMethod(name,
          BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      }
    }
    /// <summary>
    /// Each listed method starts a new jump or places the golfer, so the pad flag is dropped first
    /// and later gravity is scaled again.
    /// </summary>
    static void Prefix(PlayerMovement __instance) => padFlights.Remove(__instance);
  }

  [HarmonyPatch(typeof(Hittable), "HitWithJumpPadLocalOnly")]
  internal static class Pad {
    /// <summary>
    /// Runs before the pad hit is applied, so the cart's launch is recorded before its movement
    /// reacts to it.
    /// </summary>
    static void Prefix(Hittable __instance) {
      if (!FenviTec.ModActive) return;
      Entity entity = __instance.AsEntity;
      if (entity.IsGolfCart) {
        CartDimensions.RecordLaunch(entity.AsGolfCart.Movement, true);
      }
    }
  }

  [HarmonyPatch(typeof(PlayerMovement), "OnLocalPlayerWillApplyJumpPadPhysics")]
  internal static class PadArc {
    static void Postfix(PlayerMovement __instance) {
      if (FenviTec.ModActive) padFlights.GetOrCreateValue(__instance);
    }
  }

  [HarmonyPatch(typeof(PlayerAnimatorIo), "SetLocalVelocity")]
  internal static class AnimationSpeed {
    [HarmonyPrefix]
    static void Compensate(PlayerInfo ___playerInfo, ref Vector3 __0) {
      if (!FenviTec.ModActive || __0 == Vector3.zero || ___playerInfo.Movement == null) {
        return;
      }
      float scale = ___playerInfo.Movement.GetEffectiveCharacterScale();
      if (scale <= 0f || scale >= 1f) return;
      __0.x /= scale;
      __0.z /= scale;
    }
  }

  [HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
  internal static class Rifle {
    /// <summary>
    /// At each call to ApplyDefaultKnockbackReduction, the Vector3 on top of the stack (its last
    /// argument) is copied to a local before the call. Afterwards the reduced result, the copy, the
    /// Hittable and argument 1 are passed to TargetVelocity, whose return value replaces the
    /// result. Labels move onto the Dup so jumps into the call still take the copy.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, ILGenerator generator) {
      var raw = generator.DeclareLocal(typeof(Vector3));
      var reduction = AccessTools.Method(typeof(Hittable), "ApplyDefaultKnockbackReduction");

      foreach (var instruction in code) {
        if (!instruction.Calls(reduction)) {
          yield return instruction;
          continue;
        }
        yield return new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(instruction);
        yield return new CodeInstruction(OpCodes.Stloc, raw);
        yield return instruction;
        yield return new CodeInstruction(OpCodes.Ldloc, raw);
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Ldarg_1);
        yield return CodeInstruction.Call(typeof(Rifle), nameof(TargetVelocity));
      }
    }

    /// <summary>
    /// Only laser-gun hits on a player in giant form with scale above 1 are changed. The result
    /// blends toward the scaled impact by 1 - 1/scale: scale 2 gives halfway, scale 4 gives 0.75,
    /// and scale 1 would give the reduced value.
    /// </summary>
    static Vector3 TargetVelocity(
        Vector3 reduced, Vector3 original, Hittable target, ItemType item) {
      if (item != ItemType.JumboBurgerLaserGun || !FenviTec.ModActive
          || !target.AsEntity.IsPlayer) {
        return reduced;
      }
      PlayerInfo player = target.AsEntity.PlayerInfo;
      float scale = player.Movement.GetEffectiveCharacterScale();
      if (scale <= 1f || !player.IsInJumboBurgerGiantForm) return reduced;
      return Vector3.Lerp(reduced, EventPhysics.PlayerImpact(
        EventPhysics.ScaleImpulse(original), player), 1f - 1f / scale);
    }
  }

  [HarmonyPatch]
  internal static class Movement {
    /// <summary>
    /// Getters whose values, when read inside a target method, are passed through Length with the
    /// calling PlayerMovement.
    /// </summary>
    static readonly HashSet<string> properties = new() {
      "get_JumpUpwardsSpeed", "get_SpringBootsJumpUpwardsSpeed",
      "get_SpringBootsJumpHorizontalSpeed", "get_DiveHorizontalSpeed",
      "get_DiveUpwardsSpeed", "get_ElephantGunShotDiveSpeed",
      "get_ElephantGunShotDiveMinUpwardsSpeed", "get_RocketDriverBaseSwingMissDiveSpeed",
      "get_RocketDriverFullSwingMissDiveSpeed", "get_RocketDriverSwingMissMinUpwardsSpeed",
      "get_AdditionalGroundingRaycastsRadius", "get_GroundCheckDistanceAdditionWhenGrounded",
      "get_VerticalVelocityGroundingThreshold", "get_ShallowWaterWadingHeightThreshold",
      "get_SpringBootsJumpPeakLingerStartSpeed", "get_SpringBootsJumpPeakLingerEndSpeed",
      "get_FireballChargingHeightAdjustmentSpeed"
    };

    /// <summary>
    /// Single throws when a name has no match or several, so a missing method stops patching. The
    /// nested helpers are matched by their name up to the bar because the text after it varies.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() {
      Type type = typeof(PlayerMovement);
      var methods = type.GetMethods(BindingFlags.DeclaredOnly
        | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

      foreach (string name in new[] {
        "TriggerJumpInternal", "InformMissedRocketDriverSwing", "CanGround",
        "TryKnockOut", "OnLocalPlayerWillApplyItemHitPhysics",
        "PerformGroundCheck", "TryFindGround", "ApplyGravity"
      }) {
        yield return methods.Single(m => m.Name == name);
      }
      foreach (string prefix in new[] {
        "<TryDiveInternal>g__ApplyRegularDive|", "<TryDiveInternal>g__ApplyElephantGunDive|",
        "<TryFindGround>g__CheckForRaycastBlockingColliders|",
        "<UpdateWaterState>g__IsWadingInWater|",
        "<UpdateLavaState>g__IsWadingInLava|", "<UpdateLavaState>g__IsTouchingLava|"
      }) {
        yield return methods.Single(m => m.Name.StartsWith(
          prefix, StringComparison.Ordinal));
      }
    }

    /// <summary>
    /// Giant form uses the regular jump speed from the settings instead of its own, and no Length
    /// call follows this branch.
    /// </summary>
    static float GiantJump(float native) => FenviTec.ModActive
      ? GameManager.PlayerMovementSettings.JumpUpwardsSpeed : native;

    static float GiantDive(float native) => FenviTec.ModActive
      ? GameManager.PlayerMovementSettings.DiveHorizontalSpeed : native;

    /// <summary>
    /// Every original instruction is kept. After a matching call or constant, extra calls consume
    /// the float just pushed and push the adjusted one. All targets are instance methods, so
    /// argument 0 is the PlayerMovement passed to Length and JumpGravityStep.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, MethodBase __originalMethod) {
      string method = __originalMethod.Name;

      foreach (var instruction in code) {
        yield return instruction;
        // Non-call instructions give null here, which matches no branch. The float casts below
        // only run after the Ldc_R4 check.
        string called = (instruction.operand as MethodInfo)?.Name;
        if (method == "ApplyGravity" && called == "GetBaseGravitySpeedDelta") {
          yield return new CodeInstruction(OpCodes.Ldarg_0);
          yield return CodeInstruction.Call(typeof(GolferPhysicsScale), nameof(JumpGravityStep));
        } else if (called == "get_JumboBurgerGiantFormJumpUpwardsSpeed") {
          yield return CodeInstruction.Call(typeof(Movement), nameof(GiantJump));
        } else if (called == "get_JumboBurgerGiantFormDiveHorizontalSpeed") {
          yield return CodeInstruction.Call(typeof(Movement), nameof(GiantDive));
        } else if (properties.Contains(called)
          || instruction.opcode == OpCodes.Ldc_R4 && (
            (method == "TryFindGround" && (float)instruction.operand == .2f)
            || (method == "PerformGroundCheck" && (float)instruction.operand == 1f)
            || (method.StartsWith("<TryFindGround>", StringComparison.Ordinal)
              && (float)instruction.operand == .01f))) {
          yield return new CodeInstruction(OpCodes.Ldarg_0);
          yield return CodeInstruction.Call(typeof(GolferPhysicsScale), nameof(Length));
        }
      }
    }
  }

  /// <summary>
  /// The originals are cached once, so Apply always scales from them instead of compounding.
  /// Example: factor 0.5 sets the sleep threshold to 0.25 times the original (it is squared, like a
  /// kinetic-energy quantity) and depenetration velocity to 0.5 times. Size starts at 1, so
  /// Apply(1) before any other call does nothing.
  /// </summary>
  internal sealed class GolferBody {
    readonly Rigidbody body;
    readonly Contacts contacts;
    readonly float sleep, depenetration;
    float size = 1f;

    internal GolferBody(Rigidbody body, params Collider[] colliders) {
      this.body = body;
      contacts = new Contacts(colliders);
      sleep = body.sleepThreshold;
      depenetration = body.maxDepenetrationVelocity;
    }

    internal void Apply(float factor) {
      if (factor == size) return;
      body.sleepThreshold = sleep * factor * factor;
      body.maxDepenetrationVelocity = depenetration * factor;
      contacts.Apply(factor);
      size = factor;
    }
  }

  internal sealed class Contacts {
    readonly Collider[] shapes;
    readonly float[] offsets;

    /// <summary>
    /// Collects solid, non-wheel colliders attached to this body, including those on inactive
    /// children.
    /// </summary>
    internal Contacts(Rigidbody body) : this(body.GetComponentsInChildren<Collider>(true)
      .Where(c => !c.isTrigger && c is not WheelCollider && c.attachedRigidbody == body)
      .ToArray()) { }

    internal Contacts(params Collider[] colliders) {
      shapes = colliders;
      offsets = shapes.Select(c => c.contactOffset).ToArray();
    }

    /// <summary>
    /// Offsets only ever shrink: size 2 restores the original, size 0.5 halves it, and the floor
    /// keeps each offset positive. Destroyed colliders are skipped.
    /// </summary>
    internal void Apply(float size) {
      for (int i = 0; i < shapes.Length; i++)
        if (shapes[i] != null)
          shapes[i].contactOffset = Mathf.Max(0.00001f, offsets[i] * Mathf.Min(1f, size));
    }
  }
}

internal static class HoleBarrier {
  /// <summary>
  /// Per-object state: the last sampled point and its fixed time, cooldowns for server corrections
  /// and knockouts, and which side of the field the object is kept on.
  /// </summary>
  sealed class BarrierSample {
    internal Vector3 Point;
    internal double Time = double.NegativeInfinity, NextCorrection, NextKnockout;
    internal bool Inside, Classified;
    /// <summary>
    /// Only the first call decides the side; later calls change nothing until the sample is removed
    /// or the tables are replaced.
    /// </summary>
    internal void Classify(Vector3 middle, Vector3 center, float fieldRadius) {
      if (Classified) return;
      Inside = (middle - center).sqrMagnitude < fieldRadius * fieldRadius;
      Classified = true;
    }
  }
  static ConditionalWeakTable<GolfBall, BarrierSample> ballSamples = new();
  static ConditionalWeakTable<PlayerMovement, BarrierSample> playerSamples = new();
  /// <summary>
  /// Ensures Begin classifies objects once per Protection run until Clear resets it.
  /// </summary>
  static bool tracking;

  /// <summary>
  /// Finds where offset + t*step meets the sphere; root is the quarter discriminant. An object
  /// already on the wrong side returns true at once. Example: outside, radius 1, offset (2,0,0),
  /// step (-2,0,0): root = 16 - 12 = 4, fraction = 3 / (4 + 2) = 0.5, contact at (1,0,0), normal
  /// (1,0,0). Moving away, a tangent graze, or a crossing beyond this step returns false.
  /// </summary>
  internal static bool ShieldContact(Vector3 offset, Vector3 step,
      float radius, bool inside, out Vector3 normal) {
    normal = default;
    if (inside ? offset.sqrMagnitude <= radius * radius
               : offset.sqrMagnitude >= radius * radius) {
      float stepSquared = step.sqrMagnitude;
      float approach = Vector3.Dot(offset, step);
      if (stepSquared < 1e-10f || (!inside && approach >= 0f)) return false;
      float root = approach * approach - stepSquared * (offset.sqrMagnitude - radius * radius);
      if (root < 0f || (!inside && root == 0f)) return false;
      float fraction = inside
        ? (-approach + Mathf.Sqrt(root)) / stepSquared
        : (offset.sqrMagnitude - radius * radius)
          / (-approach + Mathf.Sqrt(root));
      if (fraction > 1f) return false;
      offset += step * fraction;
    }
    normal = offset.sqrMagnitude > 1e-8f ? offset.normalized : Vector3.forward;
    return true;
  }

  /// <summary>
  /// If the previous sample is at most 1.5 fixed steps old, the path since then is tested so fast
  /// objects cannot pass through between frames. The step predicted from the current point is then
  /// tested too. The sample is updated before either test.
  /// </summary>
  static bool BarrierContact(BarrierSample sample, Vector3 point,
      Vector3 center, Vector3 step, float radius, out Vector3 normal) {
    double now = Time.fixedTimeAsDouble;
    Vector3 start = now - sample.Time <= 1.5d * Time.fixedDeltaTime
      ? sample.Point : point;
    sample.Point = point;
    sample.Time = now;
    return ShieldContact(start - center, point - start, radius,
      sample.Inside, out normal) || ShieldContact(point - center, step, radius,
      sample.Inside, out normal);
  }

  static bool ShieldActive => ChaosEvents.Active(ChaosEvent.Protection)
    && (ChaosEvents.Practice || GolfHoleManager.MainHole != null);

  /// <summary>
  /// Classifies every visible ball with an enabled collider and each eligible player's capsule
  /// middle against the Protection field radius around the cup.
  /// </summary>
  internal static void Begin() {
    if (tracking) return;
    tracking = true;
    Vector3 center = EventWorld.Cup;
    float fieldRadius = EventCatalog.All[(int)ChaosEvent.Protection].Read(2);
    foreach (GolfBall ball in UnityEngine.Object.FindObjectsByType<GolfBall>(
      FindObjectsSortMode.None)) {
      if (!ball.IsHidden && ball.Collider.enabled) {
        ballSamples.GetOrCreateValue(ball).Classify(
          ball.Collider.bounds.center, center, fieldRadius);
      }
    }
    foreach (PlayerInfo player in EventWorld.Players()) {
      CapsuleCollider c = ComingHome.Target(player.Movement);
      if (c != null && player.Movement.IsVisible
        && !player.Movement.IsRespawningOrDrowning) {
        playerSamples.GetOrCreateValue(player.Movement).Classify(
          c.transform.TransformPoint(c.center), center, fieldRadius);
      }
    }
  }

  /// <summary>
  /// Fresh tables drop all samples, so the next Begin reclassifies from current positions.
  /// </summary>
  internal static void Clear() {
    if (!tracking) return;
    tracking = false;
    ballSamples = new ConditionalWeakTable<GolfBall, BarrierSample>();
    playerSamples = new ConditionalWeakTable<PlayerMovement, BarrierSample>();
  }

  [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
  internal static class PlayerBarrier {
    static void Postfix(PlayerMovement __instance) {
      PlayerMovement player = __instance;
      // Runs only on the owning client or the server.
      if (!player.isLocalPlayer && !player.isServer || !ShieldActive) {
        return;
      }
      Begin();
      if (!EventWorld.Playing(player.PlayerInfo) || !player.IsVisible
        || player.IsRespawningOrDrowning) {
        // The sample is removed so the player is reclassified on return.
        playerSamples.Remove(player);
        return;
      }
      PlayerInfo info = player.PlayerInfo;
      CapsuleCollider capsule = ComingHome.Target(player);
      if (capsule == null) return;
      Vector3 center = EventWorld.Cup;
      Transform capsuleTransform = capsule.transform;
      Vector3 capsuleAxis = capsule.direction == 0 ? Vector3.right
        : capsule.direction == 1 ? Vector3.up : Vector3.forward;
      Vector3 scale = capsuleTransform.lossyScale;
      // As with Unity capsules, the radius scales by the larger of the two scale axes other than
      // the capsule direction.
      float radius = capsule.radius * (capsule.direction == 0
        ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))
        : capsule.direction == 1
          ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z))
          : Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)));
      Vector3 worldAxis = capsuleTransform.TransformVector(capsuleAxis);
      // Half-length of the inner line between the cap centres; 0 for a sphere-like capsule.
      float segment = Mathf.Max(0f,
        capsule.height * worldAxis.magnitude * 0.5f - radius);
      Vector3 middle = capsuleTransform.TransformPoint(capsule.center);
      Vector3 capsuleLine = worldAxis.normalized;
      float fieldRadius = EventCatalog.All[(int)ChaosEvent.Protection].Read(2);
      BarrierSample sample = playerSamples.GetOrCreateValue(player);
      sample.Classify(middle, center, fieldRadius);
      float direction = sample.Inside ? -1f : 1f;
      float lineProgress = Vector3.Dot(center - middle, capsuleLine);
      // When kept inside, the end cap farther from the cup is tested, since it leaves first; when
      // kept outside, the point on the line nearest the cup is tested.
      Vector3 shape = middle + capsuleLine * (sample.Inside
        ? lineProgress > 0f ? -segment : segment
        : Mathf.Clamp(lineProgress, -segment, segment));
      // Offsets the field by the capsule radius so the capsule surface, not its line, touches the
      // field; at least 0.05.
      float limit = Mathf.Max(0.05f, fieldRadius + direction * radius);
      double stamp = Time.fixedTimeAsDouble;
      Rigidbody body = info.AsEntity.Rigidbody;
      Vector3 motion = player.isLocalPlayer
        ? body.linearVelocity : player.Velocity;
      if (!BarrierContact(sample, shape, center,
        player.isLocalPlayer ? motion * Time.fixedDeltaTime : Vector3.zero, limit,
        out Vector3 outward)) return;
      Vector3 restingCenter = center + outward
        * (limit + direction * 0.025f);
      Vector3 normal = outward * direction;
      Vector3 destination = info.transform.position
        + (restingCenter - shape);
      // Removes only the velocity component heading to the wrong side. Example: motion (-3,0,0)
      // and normal (1,0,0) give (0,0,0); motion (3,0,0) is unchanged.
      Vector3 restingVelocity = motion
        - normal * Mathf.Min(0f, Vector3.Dot(motion, normal));
      // Server corrections of remote players are limited to one every 0.12 seconds.
      if (!player.isLocalPlayer && stamp < sample.NextCorrection) return;
      if (info.ActiveGolfCartSeat.golfCart != null) {
        info.ExitGolfCart(GolfCartExitType.Disqualification);
      }
      if (player.isLocalPlayer) {
        body.position = destination;
        body.linearVelocity = restingVelocity;
      } else {
        player.ServerSwitcherooTeleport(destination, info.transform.rotation,
          restingVelocity, Vector3.zero);
        sample.NextCorrection = stamp + 0.12d;
      }
      // The next motion segment starts from the corrected position.
      sample.Point = restingCenter;
      // A knockout follows at most once per second and not while already knocked out.
      if (stamp < sample.NextKnockout || player.IsKnockedOutOrRecovering) return;
      sample.NextKnockout = stamp + 1d;
      Vector3 world = center + outward * fieldRadius;
      if (player.isLocalPlayer) {
        player.TryKnockOut(null, KnockoutType.ShieldManHit, false,
          player.transform.InverseTransformPoint(world), 0f, normal * 5f,
          ElectromagnetShieldHitBlockType.None, ItemUseId.Invalid, false,
          ProjectileReflectionData.NotReflected, false, out _, out _);
      } else if (!ExpansionNetwork.Verified(info.connectionToClient)) {
        ChaosGameplay.Hit(info.AsHittable, ItemType.HitmanShield, ItemUseId.Invalid,
          null, world, shape, normal);
      }
    }
  }

  internal static void ShieldStep(GolfBall ball) {
    if (!ShieldActive) return;
    Begin();
    Repel(ball, EventWorld.Cup);
  }

  /// <summary>
  /// Kinematic or missing bodies are skipped. The largest bounds extent serves as the ball's
  /// radius, with a floor of 0.04.
  /// </summary>
  internal static void Repel(GolfBall ball, Vector3 center) {
    if (ball == null || ball.Rigidbody == null || ball.Rigidbody.isKinematic) {
      return;
    }
    Rigidbody body = ball.Rigidbody;
    Vector3 motion = body.linearVelocity;
    Bounds bounds = ball.Collider.bounds;
    float fieldRadius = EventCatalog.All[(int)ChaosEvent.Protection].Read(2);
    BarrierSample sample = ballSamples.GetOrCreateValue(ball);
    sample.Classify(bounds.center, center, fieldRadius);
    float direction = sample.Inside ? -1f : 1f;
    float limit = Mathf.Max(0.04f, fieldRadius + direction
      * Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z));
    if (!BarrierContact(sample, bounds.center, center,
      motion * Time.fixedDeltaTime, limit, out Vector3 outward)) return;
    sample.Point = center + outward * (limit + direction * 0.02f);
    body.position += sample.Point - bounds.center;
    CourseEffects.Unground(ball);
    body.WakeUp();
    Vector3 normal = outward * direction;
    // Guarantees at least 14 units of speed along the normal toward the allowed side. Example: a
    // component of -5 adds 19, leaving 14; a component of 20 adds nothing.
    body.linearVelocity = motion + normal
      * Mathf.Max(0f, 14f - Vector3.Dot(motion, normal));
    if (ball.isServer) ball.AsEntity.PredictedRigidbody?.ServerRequestValidation();
  }
}
