/*
 * Detects the players and other carts this cart touched during one physics step, and acts on them
 * through a BlindedCart effect. Contact gathers collision callbacks between steps. Step merges
 * those callbacks with swept overlap tests over the path from the last stored pose to the current
 * one, so fast moves that skip callbacks still register. It then fires blasts for newly touched
 * players, spreads the effect to carts and asks the effect to split when a clone condition holds.
 * Last, it clears the callback sets and stores the pose for the next sweep. Calling Reset keeps
 * the next sweep from spanning a jump.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Resolves player or cart contacts once per physics step.
internal sealed class CartPlayerHits {
    private readonly GolfCartInfo cart;
    private readonly HashSet<PlayerInfo> contacts = new();
    private readonly Collider[] hull;
    /// <summary>
    /// Radius of a sphere around the cart's pivot that encloses every collidable hull part. It pads
    /// the swept box.
    /// </summary>
    private readonly float hullRadius;
    private Vector3 lastPosition;
    private Quaternion lastRotation;
    /// <summary>
    /// Holds the players touched on the previous step. Step swaps it with currentPlayers, so both
    /// sets are reused.
    /// </summary>
    private HashSet<PlayerInfo> previousPlayers = new();
    private HashSet<PlayerInfo> currentPlayers = new();
    private readonly HashSet<GolfCartInfo> cartContacts = new();
    /// <summary>
    /// Overlap query buffer. It grows by doubling and is never shrunk.
    /// </summary>
    private Collider[] candidates = new Collider[16];

    // Caches collidable rigid body pieces.
    internal CartPlayerHits(GolfCartInfo owner) {
        cart = owner;
        List<Collider> collidable = [];
        foreach (Collider collider in cart.GetComponentsInChildren<Collider>()) {
            if (collider.isTrigger || collider is WheelCollider || !collider.enabled) {
                continue;
            }
            collidable.Add(collider);
            Bounds bounds = collider.bounds;
            // Adds the part's half-diagonal to its distance from the pivot. For example, a part
            // centered 1.5 away with extents magnitude 1 gives 2.5.
            hullRadius = Mathf.Max(hullRadius, (bounds.center - cart.transform.position).magnitude + bounds.extents.magnitude);
        }
        hull = [.. collidable];
        // Seeds the last pose, so the first Step sweeps from where the cart started.
        Reset();
    }

    // Clears tracked contacts and restarts the sweep from the current pose.
    internal void Reset() {
        contacts.Clear();
        previousPlayers.Clear();
        currentPlayers.Clear();
        cartContacts.Clear();
        lastPosition = cart.transform.position;
        lastRotation = cart.transform.rotation;
    }

    // Records a collider touched by the cart.
    internal void Contact(Collider collider) {
        // Carts and players are checked independently. Contacts with this cart's own parts add no
        // cart.
        GolfCartInfo contactedCart = collider.GetComponentInParent<GolfCartInfo>();
        if (contactedCart != null && contactedCart != cart) {
            cartContacts.Add(contactedCart);
        }
        PlayerInfo player = collider.GetComponentInParent<PlayerInfo>();
        if (player != null) {
            contacts.Add(player);
        }
    }

    // Processes touched players and neighbouring carts, duplicating on contact or spreading.
    internal void Step(BlindedCart effect, bool cloneOnPlayer, bool cloneOnCart, bool spread, bool blast) {
        Vector3 position = cart.transform.position;
        Quaternion rotation = cart.transform.rotation;
        // The local functions below run only after swept is encapsulated and expanded further
        // down, so they see the full padded box.
        Bounds swept = new(lastPosition, Vector3.zero);
        // FixedUpdate contacts miss high-speed impacts.
        void CollectCartContacts() {
            int hits;
            // A completely full buffer may mean results were cut off, so the buffer doubles and
            // the query repeats until a slot is left unused.
            while ((hits = Physics.OverlapBoxNonAlloc(swept.center, swept.extents, candidates,
                Quaternion.identity, GameManager.LayerSettings.GolfCartsMask, QueryTriggerInteraction.Ignore))
                == candidates.Length) {
                Array.Resize(ref candidates, candidates.Length * 2);
            }
            for (int index = 0; index < hits; index++) {
                Collider candidate = candidates[index];
                // Clearing each slot after reading keeps the shared buffer from holding colliders
                // between steps.
                candidates[index] = null;
                if (candidate is WheelCollider) {
                    continue;
                }
                GolfCartInfo other = candidate.GetComponentInParent<GolfCartInfo>();
                // The cheap checks run first. The swept penetration test then confirms only carts
                // that no callback has recorded.
                if (other != null && other != cart && !cartContacts.Contains(other)
                    && Intersects(candidate, hull, lastPosition, lastRotation, position, rotation)) {
                    cartContacts.Add(other);
                }
            }
        }
        // A player counts as touched if a callback reported them, or if the hull's swept path
        // penetrates their active collider. Spectators, destroyed entities, respawning or drowning
        // players and riders of this cart are excluded.
        bool Touches(PlayerInfo player) {
            if (player == null || player.AsSpectator == null || player.AsSpectator.IsSpectating
                || player.AsEntity == null || player.AsEntity.IsDestroyed
                || player.ActiveGolfCartSeat.golfCart == cart) {
                return false;
            }
            PlayerMovement movement = player.Movement;
            if (movement == null || movement.IsRespawningOrDrowning) {
                return false;
            }
            CapsuleCollider player_collider = movement.UprightCollider.enabled ? movement.UprightCollider
                : movement.DivingCollider.enabled ? movement.DivingCollider : movement.HittableCollider;
            return contacts.Contains(player) || (player_collider != null
                && swept.Intersects(player_collider.bounds)
                && Intersects(player_collider, hull, lastPosition, lastRotation, position, rotation));
        }
        // Expand adds to the size, so each side grows by hullRadius. Moving from (0,0,0) to
        // (3,0,0) with hullRadius 2 gives center (1.5,0,0) and extents (3.5,2,2).
        swept.Encapsulate(position);
        swept.Expand(2f * hullRadius);
        currentPlayers.Clear();
        // When neither option is set, currentPlayers stays empty, so the next step treats every
        // touched player as new.
        if (cloneOnPlayer || blast) {
            if (Touches(GameManager.LocalPlayerInfo)) {
                currentPlayers.Add(GameManager.LocalPlayerInfo);
            }
            if (GameManager.RemotePlayers is { } remotes) {
                foreach (PlayerInfo player in remotes) {
                    if (Touches(player)) {
                        currentPlayers.Add(player);
                    }
                }
            }
        }
        bool open = cloneOnPlayer && currentPlayers.Count > 0;
        if (blast) {
            foreach (PlayerInfo player in currentPlayers) {
                // Only players who were not touching on the previous step blast, so a lingering
                // contact fires once.
                if (!previousPlayers.Contains(player)) {
                    CapsuleCollider body = player.Movement.HittableCollider;
                    Vector3 center = body.transform.TransformPoint(body.center);
                    // The blast point sits 0.5 units from the player's hittable capsule center,
                    // toward the cart's pivot.
                    ChaosProjectiles.CartBlast(center + (cart.transform.position - center).normalized * 0.5f);
                }
            }
        }
        (previousPlayers, currentPlayers) = (currentPlayers, previousPlayers);
        if (cloneOnCart || spread) {
            CollectCartContacts();
            foreach (GolfCartInfo other in cartContacts) {
                // Skips carts destroyed since they were recorded, and those whose isServer is
                // false.
                if (other == null || !other.isServer || other.AsEntity == null || other.AsEntity.IsDestroyed) {
                    continue;
                }
                if (spread) {
                    effect.SpreadTo(other);
                }
                if (cloneOnCart) {
                    open = true;
                }
            }
        }
        // TrySplit runs at most once per step, however many players or carts qualified.
        if (open) {
            effect.TrySplit();
        }
        contacts.Clear();
        cartContacts.Clear();
        lastPosition = position;
        lastRotation = rotation;
    }

    // Sweeps the hull from its last pose to the current one against a target shape.
    private static bool Intersects(Collider targetShape, Collider[] hull, Vector3 lastPosition,
        Quaternion lastRotation, Vector3 position, Quaternion rotation) {
        // Only the length of delta is used.
        Vector3 delta = lastPosition - position;
        Quaternion inverse = Quaternion.Inverse(rotation);
        if (!targetShape.enabled || !targetShape.gameObject.activeInHierarchy) {
            return false;
        }
        Bounds targetBounds = targetShape.bounds;
        foreach (Collider hullCollider in hull) {
            if (!hullCollider.enabled || hullCollider.isTrigger || hullCollider is WheelCollider || !hullCollider.gameObject.activeInHierarchy) {
                continue;
            }
            Bounds hullBounds = hullCollider.bounds;
            // Expresses each hull part's pose in the cart's current frame, so it can be replayed
            // at interpolated cart poses.
            Vector3 localPosition = inverse * (hullCollider.transform.position - position);
            Quaternion localRotation = inverse * hullCollider.transform.rotation;
            // This radius pads the broad phase and serves as the arc radius for rotation.
            float radius = hullBounds.extents.magnitude + (hullBounds.center - position).magnitude;
            Bounds cartBounds = new(lastPosition, Vector3.zero);
            cartBounds.Encapsulate(position);
            cartBounds.Expand(radius * 2f);
            // Broad phase: skips the part when the box around both positions, padded by its
            // radius, misses the target's bounds.
            if (!cartBounds.Intersects(targetBounds)) {
                continue;
            }
            float degrees = Quaternion.Angle(lastRotation, rotation);
            // Adds linear motion to the arc length swept at the radius. For example, 1 unit of
            // motion plus 30 degrees at radius 2 gives about 2.05.
            float distance = delta.magnitude + radius * degrees * Mathf.Deg2Rad;
            // Sample spacing is a quarter of the target's half-diagonal, held between 0.08 and
            // 0.25. With 2.05 of travel at spacing 0.25 that is 9 steps, and the count stays
            // between 1 and 160.
            int steps = Mathf.Clamp(Mathf.CeilToInt(distance / Mathf.Clamp(targetBounds.extents.magnitude * 0.25f, 0.08f, 0.25f)), 1, 160);
            // The inclusive bound samples steps + 1 poses, covering both end poses.
            for (int step = 0; step <= steps; step++) {
                float amount = step / (float)steps;
                Quaternion sampledRotation = Quaternion.Slerp(lastRotation, rotation, amount);
                Vector3 offset = Vector3.Lerp(lastPosition, position, amount) + sampledRotation * localPosition;
                // The target stays at its current pose while only the hull part moves along the
                // path. The first overlap ends the search.
                if (Physics.ComputePenetration(targetShape, targetShape.transform.position, targetShape.transform.rotation,
                    hullCollider, offset, sampledRotation * localRotation,
                    out Vector3 _, out float _)) {
                    return true;
                }
            }
        }
        return false;
    }
}
