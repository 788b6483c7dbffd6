/*
 * Drives the catch event for item boxes through Harmony patches on ItemSpawner: the server picks a
 * hop away from the nearest player, stores it and sends it, and every instance moves the box along
 * its stored hop each update. Hops live in a table keyed by netId, filled by Receive on clients
 * and resent by Snapshot to a joining connection; per-box timing sits in a weak table of Motion
 * records. A player who touches a box mid-hop gets its item and the box settles there. Clear
 * resets all three collections, and Remove puts each box back at its first tracked position.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

// Regular item boxes hop away from the nearest player while the catch event runs; every hop is published to
// all clients, which replay it from its start time.
internal static class CatchBoxes {
  private static readonly AccessTools.FieldRef<ItemSpawner, ItemSpawnerVisuals>
    Visuals = AccessTools.FieldRefAccess<ItemSpawner, ItemSpawnerVisuals>("visuals");
  private static readonly AccessTools.FieldRef<ItemSpawner, SphereCollider>
    PickupCollider = AccessTools.FieldRefAccess<ItemSpawner, SphereCollider>("pickUpCollider");
  /// <summary>
  /// Bound to the ItemSpawner method whose name starts with this prefix; Single fails
  /// initialisation unless exactly one matches. TryCatch treats a false result as no catch and
  /// tries the next player.
  /// </summary>
  private static readonly Func<ItemSpawner, PlayerInventory, bool> GiveItem = AccessTools.MethodDelegate<Func<ItemSpawner, PlayerInventory, bool>>(
    AccessTools.GetDeclaredMethods(typeof(ItemSpawner)).Single(m => m.Name.StartsWith("<OnBUpdate>g__TryGiveItemToPlayer|")));
  private static readonly AccessTools.FieldRef<ItemSpawnerVisuals, ItemSpawnerVisualType>
    BoxType = AccessTools.FieldRefAccess<ItemSpawnerVisuals, ItemSpawnerVisualType>("type");
  /// <summary>
  /// Server-side set of boxes with the Normal visual type, filled when a box starts on the server
  /// and emptied by Remove or Clear.
  /// </summary>
  private static readonly HashSet<ItemSpawner> regular = new();
  /// <summary>
  /// Latest hop per box netId; a zero-duration hop acts as a plain placement.
  /// </summary>
  private static readonly Dictionary<uint, CourseEffectNetwork.Hop> positions = new();
  /// <summary>
  /// Entries do not keep a box alive; Clear swaps in a fresh table to drop them all at once.
  /// </summary>
  private static ConditionalWeakTable<ItemSpawner, Motion> motion = new();
  internal static bool HasBox => regular.Count > 0;
  private sealed class Motion {
    /// <summary>
    /// Position the box had when first tracked; Remove moves it back there.
    /// </summary>
    internal Vector3 Origin;
    /// <summary>
    /// Ready is when the next hop may start and LandAt when the current hop ends; zero in both
    /// means no hop or cooldown is pending.
    /// </summary>
    internal double Ready, LandAt;
    /// <summary>
    /// Set once the stored hop has been drawn at its end, so Update stops moving the box for it.
    /// </summary>
    internal bool Applied;
    internal CourseEffectNetwork.Hop Hop;
  }
  [HarmonyPatch(typeof(ItemSpawner), "OnStartServer")]
  private static class Spawn {
    private static void Postfix(ItemSpawner __instance, ItemSpawnerVisuals ___visuals) {
      if (___visuals != null && BoxType(___visuals) == ItemSpawnerVisualType.Normal)
        CatchBoxes.regular.Add(__instance);
    }
  }

  internal static void Install(Harmony h) {
    h.PatchAll(typeof(Spawn));
    h.PatchAll(typeof(Give));
    h.PatchAll(typeof(Update));
    h.PatchAll(typeof(Remove));
  }

  /// <summary>
  /// Sends every stored hop so a newly joined client can replay current box positions.
  /// </summary>
  internal static void Snapshot(NetworkConnectionToClient conn) {
    foreach (var m in positions.Values)
      conn.Send(m);
  }

  internal static void Receive(CourseEffectNetwork.Hop m) => positions[m.Box] = m;

  /// <summary>
  /// Stores the hop locally first, so the server's own Update moves the box too, then sends it to
  /// each peer.
  /// </summary>
  private static void Publish(CourseEffectNetwork.Hop m) {
    Receive(m);
    foreach (NetworkConnectionToClient peer in CourseEffectNetwork.Peers)
      peer.Send(m);
  }

  /// <summary>
  /// Seconds to cover distance at run speed times the match speed multiplier times a percentage,
  /// with the speed floored at 0.001 to avoid dividing by zero. Example: 6 m at 5 m/s, multiplier 1
  /// and 120% takes 6 / 6 = 1 s.
  /// </summary>
  internal static float TravelTime(float distance, float runSpeed, float playerSpeed, int percent)
    => distance / Mathf.Max(0.001f, runSpeed * playerSpeed * (percent / 100f));

  /// <summary>
  /// Only horizontal travel counts, and the percentage is the catch event's option 5.
  /// </summary>
  private static float Duration(Vector3 delta) => TravelTime(new Vector2(delta.x, delta.z).magnitude,
    GameManager.PlayerMovementSettings.DefaultMoveSpeed, MatchSetupRules.GetValue(MatchSetupRules.Rule.MoveSpeed),
    EventCatalog.All[(int)ChaosEvent.Catch].Read(5));

  /// <summary>
  /// A zero-length hop reports finished at once, which turns it into an instant placement.
  /// </summary>
  internal static float Progress(CourseEffectNetwork.Hop m, double now)
    => m.Duration > 0f ? Mathf.Clamp01((float)((now - m.Start) / m.Duration)) : 1f;

  private static Motion Get(ItemSpawner box)
    => motion.GetValue(box, _ => new Motion { Origin = box.transform.position });

  /// <summary>
  /// Visuals not parented to the box are shifted by the same delta so they stay with it.
  /// </summary>
  private static void Move(ItemSpawner box, Vector3 position) {
    ItemSpawnerVisuals v = Visuals(box);
    if (v != null && !v.transform.IsChildOf(box.transform))
      v.transform.position += position - box.transform.position;
    box.transform.position = position;
  }

  internal static void Clear() {
    regular.Clear();
    positions.Clear();
    motion = new ConditionalWeakTable<ItemSpawner, Motion>();
  }

  /// <summary>
  /// The pickup radius is scaled by the largest absolute axis of its world scale, and a player
  /// counts when the closest point of their hittable capsule lies inside it. Respawning or drowning
  /// players, and those GiveItem refuses, are skipped.
  /// </summary>
  private static bool TryCatch(ItemSpawner box, Motion state, double now) {
    SphereCollider pickup = PickupCollider(box);
    if (pickup == null || !pickup.enabled) return false;
    Vector3 center = pickup.transform.TransformPoint(pickup.center);
    Vector3 lossy = pickup.transform.lossyScale;
    float maxPickupRadius = pickup.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
    foreach (PlayerInfo player in EventWorld.Players()) {
      CapsuleCollider body = player.Movement.HittableCollider;
      if (player.Movement.IsRespawningOrDrowning || body == null || !body.enabled
          || (body.ClosestPoint(center) - center).sqrMagnitude > maxPickupRadius * maxPickupRadius) continue;
      if (!GiveItem(box, player.Inventory)) continue;

      // Mid-hop the box is settled: current is the pickup centre shifted back to the hop's start,
      // and CanLand retraces the horizontal distance covered so far. If that landing fails the box
      // snaps to the start before half time and to the end after.
      if (now < state.LandAt) {
        CourseEffectNetwork.Hop hop = state.Hop;
        float progress = Progress(hop, now);
        Vector3 away = Vector3.ProjectOnPlane(hop.To - hop.From, Vector3.up);
        Vector3 current = center - (box.transform.position - hop.From);
        Vector3 rewind = progress < 0.5f ? hop.From : hop.To;
        if (CanLand(current, away.normalized, away.magnitude * progress, out Vector3 returnDelta))
          rewind = hop.From + returnDelta;
        Move(box, rewind);
        // Zero duration makes every client snap straight to the spot.
        Publish(new CourseEffectNetwork.Hop { Box = box.netId, From = rewind, To = rewind, Start = now });
      }
      // Clearing both times lets the box hop again on its next give-out check.
      state.LandAt = 0d;
      state.Ready = 0d;
      return true;
    }
    return false;
  }

  /// <summary>
  /// A landing needs ground under both ends, a slope under about 45°, no moving body, at most 1.5 m
  /// height change, a point inside level bounds and above the main hazard height. delta is the
  /// ground-to-ground offset, so the box keeps its height over the ground.
  /// </summary>
  private static bool CanLand(Vector3 center, Vector3 away, float distance, out Vector3 delta) {
    delta = Vector3.zero;
    LayerMask mask = GameManager.LayerSettings.PlayerGroundableMask;
    Bounds level = default;
    if (!Physics.Raycast(center + Vector3.up, Vector3.down, out RaycastHit here, 5f, (int)mask, QueryTriggerInteraction.Ignore)
        || !Physics.Raycast(center + away * distance + Vector3.up * 2f, Vector3.down, out RaycastHit there,
          6f, (int)mask, QueryTriggerInteraction.Ignore) || there.normal.y < 0.7f
        || there.rigidbody != null || Mathf.Abs(there.point.y - here.point.y) > 1.5f
        || SingletonBehaviour<BoundsManager>.HasInstance && BoundsManager.TryGetLevelBounds(ref level)
          && !BoundsManager.IsPointInLevelBoundsImmediate(there.point)
        || SingletonBehaviour<MainOutOfBoundsHazard>.HasInstance && there.point.y <= MainOutOfBoundsHazard.Height) return false;
    delta = there.point - here.point;
    Vector3 target = center + delta;
    // The sphere spans 0.15 to 0.95 m above the landing point, so groundable geometry there blocks
    // it; the trigger-inclusive overlap then rejects hazard volumes.
    if (Physics.CheckSphere(there.point + Vector3.up * 0.55f, 0.4f, (int)mask, QueryTriggerInteraction.Ignore)) return false;
    foreach (Collider collider in Physics.OverlapSphere(there.point + Vector3.up * 0.15f, 0.35f, ~0, QueryTriggerInteraction.Collide))
      if (collider.GetComponentInParent<SecondaryOutOfBoundsHazard>() != null
          || collider.GetComponentInParent<LevelHazard>() != null) return false;
    // The path is two sphere casts through a point 1 m above the midpoint, matching the 1 m peak
    // of the arc Update draws.
    Vector3 cross = (center + target) * 0.5f + Vector3.up;
    return ClearPath(center + Vector3.up * 0.2f, cross, mask) && ClearPath(cross, target + Vector3.up * 0.2f, mask);
  }

  private static bool ClearPath(Vector3 a, Vector3 b, LayerMask mask) =>
    !Physics.SphereCast(a, 0.25f, (b - a).normalized, out _, Vector3.Distance(a, b),
      (int)mask, QueryTriggerInteraction.Ignore);

  [HarmonyPatch(typeof(ItemSpawner), "OnBUpdate")]
  private static class Update {
    private static void Prefix(ItemSpawner __instance, ItemSpawnerVisuals ___visuals) {
      if (NetworkClient.active && LuckyBoxes.Gold(__instance) && (bool)___visuals) LuckyBoxes.Show(__instance, ___visuals);
      else LuckyBoxes.Restore(__instance);
      // Boxes without a stored hop keep their normal behaviour.
      if (!positions.TryGetValue(__instance.netId, out CourseEffectNetwork.Hop published)) return;
      Motion state = Get(__instance);
      // Skips work once this exact hop has been drawn at its end.
      if (state.Applied && state.Hop.Start == published.Start && state.Hop.To == published.To
          && state.Hop.Duration == published.Duration) return;

      double now = Expansion.Now;
      float progress = Progress(published, now);
      // If the speed inputs changed since the hop was sent, the server re-times it: progress is
      // kept by moving Start, and the gap between LandAt and Ready is preserved. Example: halfway
      // through a 2 s hop now timed at 4 s gives Start = now - 2.
      if (__instance.isServer && progress < 1f && ChaosEvents.Active(ChaosEvent.Catch)) {
        float target = Duration(published.To - published.From);
        if (!Mathf.Approximately(target, published.Duration)) {
          double cooldown = state.Ready - state.LandAt;
          published.Duration = target;
          published.Start = now - progress * target;
          state.LandAt = published.Start + target;
          state.Ready = state.LandAt + cooldown;
          Publish(published);
        }
      }

      // Height follows 4p(1 - p), a parabola peaking 1 m above the straight line at p = 0.5.
      Move(__instance, Vector3.Lerp(published.From, published.To, progress)
        + Vector3.up * (4f * progress * (1f - progress)));
      state.Hop = published;
      state.Applied = progress >= 1f;
    }
  }

  [HarmonyPatch]
  private static class Give {
    private static MethodBase TargetMethod() =>
      AccessTools.GetDeclaredMethods(typeof(ItemSpawner)).Single(m => m.Name.StartsWith("<OnBUpdate>g__ServerTryGiveOutItem"));

    /// <summary>
    /// Returning false skips the spawner's own give-out. hopping lasts until two fixed steps after
    /// landing, so a player touching the box just as it lands still catches it.
    /// </summary>
    private static bool Prefix(ItemSpawner __instance) {
      double now = Expansion.Now;
      CatchBoxes.motion.TryGetValue(__instance, out Motion tracked);
      bool hopping = tracked != null && tracked.LandAt > 0d && now < tracked.LandAt + 2f * Time.fixedDeltaTime;
      if (hopping && TryCatch(__instance, tracked, now)) return false;
      if (tracked != null && now < tracked.LandAt) return false;
      // With the event off or during cooldown the original give-out runs, except inside that grace
      // window after landing.
      if (!ChaosEvents.Active(ChaosEvent.Catch) || tracked != null && now < tracked.Ready) return !hopping;

      ItemSpawnerVisuals visuals = Visuals(__instance);
      if (visuals == null || BoxType(visuals) != ItemSpawnerVisualType.Normal) return true;
      EventOption option = EventCatalog.All[(int)ChaosEvent.Catch];
      Vector3 source = visuals.EffectSourcePosition;
      // The radius shrinks to each closer player found, so nearest ends as the closest
      // non-respawning player within option 2's range.
      float radius = option.Read(2);
      PlayerInfo nearest = null;
      foreach (PlayerInfo player in EventWorld.Players()) {
        if (player.Movement.IsRespawningOrDrowning) continue;
        float distance = Vector3.Distance(source, player.transform.position);
        if (distance > radius) continue;
        radius = distance;
        nearest = player;
      }
      if (nearest == null) return !hopping;

      Motion state = Get(__instance);
      double cooldown = option.Read(4) / 1000d;
      Vector3 away = Vector3.ProjectOnPlane(source - nearest.transform.position, Vector3.up);
      Vector3 dir = away.normalized;
      // A player standing right at the box leaves no horizontal offset, so the box hops along that
      // player's facing instead.
      if (dir.sqrMagnitude < 0.5f)
        dir = Vector3.ProjectOnPlane(nearest.transform.forward, Vector3.up).normalized;
      // Option 3 is the hop distance and option 4 the cooldown in milliseconds; a blocked landing
      // is retried after at least 0.15 s.
      if (!CanLand(source, dir, option.Read(3), out Vector3 delta)) {
        state.Ready = now + Math.Max(0.15, cooldown);
        return !hopping;
      }

      Vector3 from = __instance.transform.position, to = from + delta;
      var hop = new CourseEffectNetwork.Hop {
        Box = __instance.netId, From = from, To = to, Start = now, Duration = Duration(delta)
      };
      Publish(hop);
      state.LandAt = now + hop.Duration;
      state.Ready = state.LandAt + cooldown;
      return false;
    }
  }

  [HarmonyPatch]
  private static class Remove {
    /// <summary>
    /// Both server stop and destroy are patched so the box leaves the tables in either case.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
      yield return AccessTools.Method(typeof(ItemSpawner), "OnStopServer");
      yield return AccessTools.Method(typeof(ItemSpawner), "OnDestroy");
    }

    private static void Prefix(ItemSpawner __instance) {
      regular.Remove(__instance);
      if (__instance.isServer) LuckyBoxes.Consume(__instance);
      LuckyBoxes.Restore(__instance);
      positions.Remove(__instance.netId);
      // A tracked box is moved back to where it started before its motion record is dropped.
      if (!CatchBoxes.motion.TryGetValue(__instance, out Motion state)) return;
      Move(__instance, state.Origin);
      CatchBoxes.motion.Remove(__instance);
    }
  }
}
