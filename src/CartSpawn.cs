/*
 * Places golf carts on the server: next to one player, two per player as a falling rain, or back
 * on solid ground in rings around a splash point. It also tests whether a cart can grow taller
 * without hitting ground geometry. Every search uses a footprint, the combined collider box of the
 * cart prefab in its root's local space, which PrepareFootprint measures once per prefab and keeps
 * in two static fields. Candidate spots are checked with raycasts and box tests after
 * Physics.SyncTransforms. The chosen box centre is shifted back by the footprint centre to get the
 * prefab's pivot before Object.Instantiate and NetworkServer.Spawn.
 */
using HarmonyLib;
using Mirror;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

internal static class CartSpawn {
  /// <summary>
  /// Reads the manager's private cart limit and registration table by field name; Near compares the
  /// table's entry count with the limit.
  /// </summary>
  private static readonly AccessTools.FieldRef<GolfCartManager, int>
    Limit = AccessTools.FieldRefAccess<GolfCartManager, int>("maxGolfCartCount");
  private static readonly AccessTools.FieldRef<GolfCartManager, Dictionary<GolfCartInfo, int>>
    Registered = AccessTools.FieldRefAccess<GolfCartManager, Dictionary<GolfCartInfo, int>>("golfCartIndices");
  /// <summary>
  /// The prefab whose colliders produced footprint; a different prefab triggers a new measurement,
  /// and footprint stays zero-sized until PrepareFootprint first succeeds.
  /// </summary>
  private static GolfCartInfo measured;
  private static Bounds footprint;

  /// <summary>
  /// Spectating players get no cart; otherwise the search starts at the player's position, facing
  /// where they look.
  /// </summary>
  internal static void InFrontOf(PlayerInfo player) {
    if (player != null && !player.AsSpectator.IsSpectating)
      Near(player.transform.position, player.transform.forward);
  }

  internal static void Rain(IEnumerable<PlayerInfo> players) {
    if (!NetworkServer.active)
      return;
    GolfCartInfo prefab = GameManager.GolfCartSettings.Prefab;
    if (!PrepareFootprint(prefab))
      return;
    Physics.SyncTransforms();
    foreach (PlayerInfo player in players) {
      Vector3 heading = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
      // A look direction straight up or down flattens to zero and normalizes to zero length, so
      // world forward is used instead.
      if (heading.sqrMagnitude < 0.5f)
        heading = Vector3.forward;
      Quaternion rotation = Quaternion.LookRotation(heading);
      for (int side = -1; side <= 1; side += 2)
        if (RainPosition(player.transform.position, rotation, side, footprint,
            (int)GameManager.LayerSettings.GolfCartGroundMask, out Vector3 position)) {
          GolfCartInfo spawned = Object.Instantiate(prefab, position, rotation);
          // Carts start falling at 3 m/s, and transforms are synced after each spawn so the next
          // CheckBox sees this cart and does not place another inside it.
          spawned.AsEntity.Rigidbody.linearVelocity = Vector3.down * 3f;
          NetworkServer.Spawn(spawned.gameObject);
          Physics.SyncTransforms();
        }
    }
  }

  // Tries a 3-by-3 grid of cells in front of or behind the origin, lifting each cell up to 10 m into free air.
  internal static bool RainPosition(Vector3 origin, Quaternion rotation, int side, Bounds bounds, int mask, out Vector3 point) {
    Vector3 extents = bounds.extents;
    for (int row = 0; row < 3; row++)
      for (int column = 0; column < 3; column++) {
        // Column 0 is centred, column 1 is one cart width plus 0.4 m to the right and column 2 the
        // same to the left. Rows start 1.5 m past the half length and step by a length plus 0.4 m.
        // Example: a 2 by 4 m footprint gives lateral offsets 0, 2.4 and -2.4 m and row distances
        // 3.5, 7.9 and 12.3 m.
        float lateral = column == 0 ? 0f : (column == 1 ? 1f : -1f) * (bounds.size.x + 0.4f);
        Vector3 candidate = origin + rotation * new Vector3(lateral, extents.y + 0.25f,
          side * (extents.z + 1.5f + row * (bounds.size.z + 0.4f)));
        float lift = 10f;
        // The upward cast only sees ground-mask layers; stopping 0.1 m short of the first hit, a
        // cell with under 1 m of headroom is skipped.
        if (Physics.BoxCast(candidate, extents, Vector3.up, out RaycastHit hit, rotation, lift, mask, QueryTriggerInteraction.Ignore))
          lift = Mathf.Max(0f, hit.distance - 0.1f);
        if (lift < 1f)
          continue;
        candidate += Vector3.up * lift;
        // The final overlap test uses every layer, so players and other carts also block the cell.
        if (!Physics.CheckBox(candidate, extents, rotation, -1, QueryTriggerInteraction.Ignore)) {
          // The free box centre is turned back into the prefab pivot by removing the rotated
          // footprint centre.
          point = candidate - rotation * bounds.center;
          return true;
        }
      }
    point = default;
    return false;
  }

  internal static GolfCartInfo Near(Vector3 origin, Vector3 heading) {
    // Refuses on clients, outside a course unless practice is on, when the manager's table already
    // holds the limit, and without a manager outside practice.
    if (!NetworkServer.active || (!SingletonNetworkBehaviour<CourseManager>.HasInstance && !ChaosEvents.Practice))
      return null;
    if (SingletonBehaviour<GolfCartManager>.HasInstance) {
      GolfCartManager manager = SingletonBehaviour<GolfCartManager>.Instance;
      if (Registered(manager).Count >= Limit(manager))
        return null;
    } else if (!ChaosEvents.Practice)
      return null;
    GolfCartInfo prefab = GameManager.GolfCartSettings.Prefab;
    if (!PrepareFootprint(prefab))
      return null;
    heading = Vector3.ProjectOnPlane(heading, Vector3.up).normalized;
    if (heading.sqrMagnitude < 0.01f)
      heading = Vector3.forward;
    Vector3 side = Vector3.Cross(Vector3.up, heading);
    Quaternion rotation = Quaternion.LookRotation(heading);
    Physics.SyncTransforms();

    // Walks cells nearest first by ahead plus lateral steps: radius 1 tries the first row one
    // column right, then left, then the second row straight ahead. Even the first row sits a full
    // length plus 1 m ahead, and 21 ahead/lateral pairs are tried before giving up.
    for (int radius = 0; radius <= 5; radius++)
      for (int ahead = 0; ahead <= radius; ahead++) {
        int lateral = radius - ahead;
        Vector3 aheadPoint = origin + heading * ((ahead + 1) * (footprint.size.z + 1f));
        Vector3 sideways = side * (lateral * (footprint.size.x + 1f));
        if (TryPosition(aheadPoint + sideways, rotation, out Vector3 position) || (lateral != 0 && TryPosition(aheadPoint - sideways, rotation, out position))) {
          GolfCartInfo spawned = Object.Instantiate(prefab, position, rotation);
          NetworkServer.Spawn(spawned.gameObject);
          return spawned;
        }
      }
    return null;
  }

  /// <summary>
  /// Sweeps a 1 mm slab covering 90% of the scaled roof upward by the added height to see if
  /// growing from current to next would hit ground-mask geometry. Example: a 2 m tall footprint
  /// growing from scale 1 to 1.5 sweeps 1 m. Without a prefab growth is never blocked.
  /// </summary>
  internal static bool GrowthBlocked(GolfCartInfo cart, float current, float next) {
    if (!PrepareFootprint(GameManager.GolfCartSettings.Prefab))
      return false;
    Transform body = cart.transform;
    Vector3 origin = footprint.center + Vector3.up * footprint.extents.y;
    Vector3 start = body.position + body.rotation * (origin * current) + body.up * 0.001f;
    Vector3 extents = new Vector3(footprint.extents.x * current * 0.9f, 0.001f, footprint.extents.z * current * 0.9f);
    return Physics.BoxCast(start, extents, body.up, out _, body.rotation, footprint.size.y * (next - current),
      (int)GameManager.LayerSettings.GolfCartGroundMask, QueryTriggerInteraction.Ignore);
  }

  private static bool PrepareFootprint(GolfCartInfo prefab) {
    if (prefab == null)
      return false;
    if (measured != prefab) {
      footprint = Measure(prefab);
      measured = prefab;
    }
    return true;
  }

  /// <summary>
  /// Resumable search: ring and sample are kept by the caller, so each call tries at most 48 spots
  /// and the next call continues from there. Ring r lies 3r m out with one slot per roughly 3 m of
  /// circumference: ring 0 is the splash point, ring 1 has 7 slots, ring 2 has 13. After ring 32
  /// the counters wrap and the call fails.
  /// </summary>
  internal static bool FindReturnPosition(GolfCartInfo cart, Vector3 splash, ref int ring, ref int sample,
      out Vector3 position, out Quaternion rotation) {
    position = default;
    rotation = Quaternion.identity;
    if (!PrepareFootprint(GameManager.GolfCartSettings.Prefab))
      return false;
    PlayerInfo nearest = NeedARide.Nearest(cart, splash, null);
    // The cart faces from the splash toward the nearest player, or keeps its own heading; if that
    // flattens to almost nothing the rotation stays identity.
    Vector3 heading = nearest != null ? nearest.transform.position - splash : cart.transform.forward;
    heading = Vector3.ProjectOnPlane(heading, Vector3.up);
    if (heading.sqrMagnitude > 0.01f)
      rotation = Quaternion.LookRotation(heading);
    Physics.SyncTransforms();

    // The netId picks one of 16 start angles 22.5° apart, so different carts start their rings at
    // different angles.
    float offset = (cart.netId % 16) * 22.5f;
    for (int attempt = 0; attempt < 48; attempt++) {
      float radius = 3f * ring;
      int slots = Mathf.Max(1, Mathf.CeilToInt(Mathf.PI * 2f * radius / 3f));
      Vector3 offsetPoint = Quaternion.Euler(0f, offset + sample * 360f / slots, 0f) * Vector3.forward;
      if (TryPosition(splash + offsetPoint * radius, rotation, out position, true))
        return true;
      if (++sample >= slots) {
        sample = 0;
        if (++ring > 32) {
          ring = 0;
          break;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Returns the root-local box holding the pivot and every corner of each enabled, non-trigger
  /// box, mesh, sphere, capsule or wheel collider; other collider types are ignored. The union
  /// starts as a zero-size box at the origin, so the pivot is always inside it.
  /// </summary>
  private static Bounds Measure(GolfCartInfo prefab) {
    Transform root = prefab.transform;
    Bounds union = new Bounds(Vector3.zero, Vector3.zero);
    foreach (Collider collider in prefab.GetComponentsInChildren<Collider>()) {
      if (!collider.enabled || collider.isTrigger)
        continue;
      Bounds box;
      if (collider is BoxCollider b) box = new Bounds(b.center, b.size);
      else if (collider is MeshCollider m && m.sharedMesh != null) box = m.sharedMesh.bounds;
      else if (collider is SphereCollider s) box = new Bounds(s.center, Vector3.one * (s.radius * 2f));
      else if (collider is CapsuleCollider c) {
        Vector3 size = Vector3.one * (c.radius * 2f);
        size[c.direction] = Mathf.Max(c.height, size[c.direction]);
        box = new Bounds(c.center, size);
      } else if (collider is WheelCollider w)
        box = new Bounds(w.center - Vector3.up * (w.suspensionDistance * 0.5f),
          Vector3.one * (2f * w.radius) + Vector3.up * w.suspensionDistance);
      else
        continue;
      // Each of the eight corners goes to world space and back into the root's frame; only the
      // root's position and rotation are undone, not its scale.
      for (int sx = -1; sx <= 1; sx += 2)
        for (int sy = -1; sy <= 1; sy += 2)
          for (int sz = -1; sz <= 1; sz += 2)
            union.Encapsulate(Quaternion.Inverse(root.rotation)
              * (collider.transform.TransformPoint(box.center + Vector3.Scale(box.extents, new Vector3(sx, sy, sz))) - root.position));
    }
    return union;
  }

  private static bool TryPosition(Vector3 center, Quaternion rotation, out Vector3 position, bool returning = false) {
    position = default;
    Vector3 half = footprint.extents;
    // A zero-size footprint, left when no usable collider exists, never yields a spot.
    if (half.x <= 0f || half.y <= 0f || half.z <= 0f)
      return false;

    float floor = float.PositiveInfinity, ceiling = float.NegativeInfinity;
    for (int i = 0; i < 5; ++i) {
      // Samples 0 to 3 are the footprint corners, even indices on the left and indices below 2 at
      // the back; sample 4 is the centre.
      Vector3 off = i == 4 ? Vector3.zero : rotation * new Vector3((i % 2 == 0 ? -1f : 1f) * half.x, 0f, (i < 2 ? -1f : 1f) * half.z);
      // Rays start 2.5 m up and reach 4.5 m below, or 18 m up and 10 m below when returning. A
      // sample fails on no hit, a slope steeper than about 45° (about 15° when returning), a
      // moving body, another cart, or, when returning, ground SafeGround rejects.
      if (!Physics.Raycast(center + off + Vector3.up * (returning ? 18f : 2.5f), Vector3.down, out RaycastHit hit,
          returning ? 28f : 7f, (int)GameManager.LayerSettings.GolfCartGroundMask, QueryTriggerInteraction.Ignore)
          || hit.normal.y < (returning ? 0.966f : 0.7f) || hit.rigidbody != null || hit.collider.GetComponentInParent<GolfCartInfo>() != null
          || returning && !SafeGround(hit.point))
        return false;
      ceiling = Mathf.Max(ceiling, hit.point.y);
      floor = Mathf.Min(floor, hit.point.y);
    }
    // The five hits may differ by at most 1.3 m, or 0.5 m when returning.
    if (ceiling - floor > (returning ? 0.5f : 1.3f))
      return false;
    // The box rests 0.12 m above the highest hit and must clear every layer with an extra 0.2 m
    // margin at the sides.
    center.y = ceiling + half.y + 0.12f;
    if (Physics.CheckBox(center, half + new Vector3(0.2f, 0.04f, 0.2f), rotation, -1, QueryTriggerInteraction.Ignore))
      return false;
    position = center - rotation * footprint.center;
    return true;
  }

  internal static bool SafeGround(Vector3 ground) {
    // Without a main hazard the height test always passes, since no point lies at or below
    // negative infinity.
    float height = SingletonBehaviour<MainOutOfBoundsHazard>.HasInstance ? MainOutOfBoundsHazard.Height : float.NegativeInfinity;
    if (ground.y <= height)
      return false;
    if (!SingletonBehaviour<BoundsManager>.HasInstance)
      return true;
    Bounds level = default;
    // A point outside known level bounds is unsafe; with no bounds available this check is
    // skipped.
    if (BoundsManager.TryGetLevelBounds(ref level) && !BoundsManager.IsPointInLevelBoundsImmediate(ground))
      return false;
    float3 point = ground;
    NativeList<BoundsManager.SecondaryOutOfBoundsHazardInstance> secondary = BoundsManager.SecondaryOutOfBoundsHazardInstances;
    OutOfBoundsHazard type = SingletonBehaviour<MainOutOfBoundsHazard>.HasInstance ? MainOutOfBoundsHazard.Type : default(OutOfBoundsHazard);
    float distance = default;
    OutOfBoundsHazard hazard = default;
    int index = default;
    // Last, the bounds job helper must not report the point inside the main or a secondary
    // out-of-bounds hazard.
    return !BoundsStateExtensions.IsInOutOfBoundsHazard(BoundsJobHelper.IsInOutOfBoundsHazard(ref point,
      ref secondary, height, type, out distance, out hazard, out index));
  }
}
