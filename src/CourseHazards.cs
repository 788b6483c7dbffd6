/*
 * Runs the course-side chaos events: a Harmony prefix on the hole's fell-in call, a landmine
 * field, teleporting golfers to nearby ground, and a cup that keeps moving around its green. For
 * the moving cup, the server picks a spot in Tick, writes it into match rules, and ApplyCup moves
 * the hole to that spot on every peer. Capture finds the hole once and caches it in static fields
 * along with its start position, green trigger and terrain handle. RestoreCup puts everything back
 * and clears that cache, so the next Capture looks the hole up again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using static CourseEffects;

static class CourseHazards
{
    /// <summary>
    /// Match-rule slots that carry the moving cup's state to clients: a world position, a flag that
    /// the position is set, and the hole's 32-bit net id split into two 16-bit halves.
    /// </summary>
    const MatchSetupRules.Rule CupPositionX = Expansion.CupX;
    const MatchSetupRules.Rule CupPositionY = Expansion.CupY;
    const MatchSetupRules.Rule CupPositionZ = Expansion.CupZ;
    const MatchSetupRules.Rule CupValid = Expansion.CupMoved;
    const MatchSetupRules.Rule CupNetLow = Expansion.CupIdLow;
    const MatchSetupRules.Rule CupNetHigh = Expansion.CupIdHigh;

    /// <summary>
    /// Mines from the current field; destroyed ones are pruned before new spacing is measured
    /// against the rest.
    /// </summary>
    static readonly List<Landmine> mines = [];
    static GolfHole hole;
    /// <summary>
    /// The hole's position and the green trigger's world position as they were at capture, used to
    /// put both back.
    /// </summary>
    static Vector3 original, greenPosition;
    static GolfHoleGreenTrigger green;
    static MovingCupTerrain cupTerrain;
    /// <summary>
    /// Times on the Expansion.Now clock; lastMove stays NaN until the cup has moved once in this
    /// event.
    /// </summary>
    static double nextMove, lastMove;
    static int moveDelayMin, moveDelayMax;

    internal static GolfHole CurrentHole()
    {
        return GolfHoleManager.MainHole != null ? GolfHoleManager.MainHole : EventWorld.PracticeHole();
    }

    /// <summary>
    /// The ray starts 25 units above the guess and travels 70, so it finds ground from 25 above to
    /// 45 below. It accepts only surfaces with normal.y above .72 (no steeper than about 44
    /// degrees) that have no rigidbody and pass CartSpawn.SafeGround.
    /// </summary>
    internal static bool Ground(Vector3 guess, out RaycastHit hit)
    {
        return Physics.Raycast(
                   guess + Vector3.up * 25,
                   Vector3.down,
                   out hit,
                   70,
                   GameManager.LayerSettings.PlayerGroundableMask,
                   QueryTriggerInteraction.Ignore
               )
               && hit.normal.y > .72f
               && hit.rigidbody == null
               && CartSpawn.SafeGround(hit.point);
    }

    [HarmonyPatch(typeof(GolfHole), nameof(GolfHole.ServerInformFellIn))]
    static class Lip
    {
        /// <summary>
        /// Returning false skips the game's fell-in handling, so the ball does not count as holed.
        /// </summary>
        static bool Prefix(GolfHole __instance, Entity __0)
        {
            GolfBall ball = __0?.AsGolfBall;
            if (ball == null)
                return true;
            // While the mod is active, a ball with no clearance against this cup's size cannot
            // drop in.
            if (FenviTec.ModActive && CupDimensions.Clearance(__instance, ball) <= 0)
                return false;
            // Decoy balls never score; the server despawns them when they reach the cup.
            if (BallEffects.IsDecoy(ball))
            {
                if (ball.isServer)
                    NetworkServer.Destroy(ball.gameObject);
                return false;
            }

            // MagnetCup only rejects balls at speed 15 or more (squared speed 225); slower balls
            // fall in as usual.
            if (
                !ChaosEvents.Active(ChaosEvent.MagnetCup)
                || ball.Rigidbody.linearVelocity.sqrMagnitude < 225
            )
                return true;
            Vector3 velocity = ball.Rigidbody.linearVelocity;
            // The ball is thrown back out. At speed 20, the upward speed becomes max(3, 4) = 4,
            // and the ball is set .31 above the cup and .48 along its horizontal heading.
            velocity.y = Mathf.Max(3, velocity.magnitude * .2f);
            ball.Rigidbody.position = __instance.transform.position
                + Vector3.up * .31f
                + Vector3.ProjectOnPlane(velocity, Vector3.up).normalized * .48f;
            ball.Rigidbody.linearVelocity = velocity;
            ball.AsEntity.PredictedRigidbody?.ServerRequestValidation();
            return false;
        }
    }

    internal static void Begin(ChaosEvent id)
    {
        if (id == ChaosEvent.MoveCup)
        {
            Capture();
            // Setting nextMove to now makes the first Tick move the cup at once. The NaN keeps a
            // bounds change in Tick from rescheduling before any move has happened.
            nextMove = Expansion.Now;
            lastMove = double.NaN;
        }

        if (id != ChaosEvent.Field || !GameManager.AllItems.TryGetItemData(ItemType.Landmine, out ItemData mine))
            return;
        PlayerInfo[] players = EventWorld.Players().ToArray();
        if (players.Length == 0)
            return;
        GolfHole currentHole = CurrentHole();
        if (currentHole == null)
            return;
        Vector3 cup = currentHole.transform.position;
        int mineCount = Expansion.Read(id, 2);
        int clearance = Expansion.Read(id, 4);
        int spacing = Expansion.Read(id, 6);
        float minDistance = Expansion.Read(id, 5);
        mines.RemoveAll(static mine => mine == null);
        List<RaycastHit> points = [];
        // One jittered sample per grid cell over a 100-unit square centred on the cup. For 40
        // mines, sqrt(1000) rounds up to 32, giving cells of 3.125; the count is clamped to 24..50
        // per side.
        int axis = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(mineCount * 25)), 24, 50);
        float cell = 100 / ((float)axis);
        for (int x = 0; x < axis; x++)
        for (int z = 0; z < axis; z++)
        {
            Vector2 planar = new((x + UnityEngine.Random.value) * cell - 50, (z + UnityEngine.Random.value) * cell - 50);
            // Samples outside the 50-unit circle are dropped, as are steep ground, rigidbodies,
            // and ground that is not fairway, green or sand. The ray runs from 51 above to 51
            // below the cup height.
            if (planar.sqrMagnitude > 2500 || !Physics.Raycast(cup + new Vector3(planar.x, 51, planar.y), Vector3.down, out RaycastHit ground, 102, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore) || ground.rigidbody != null || ground.normal.y < .72f || !IsFairway(ground) || !CartSpawn.SafeGround(ground.point))
                continue;
            float distance = Vector3.Distance(ground.point, cup);
            if (distance >= minDistance
                && distance <= 50
                && !players.Any(p => Vector3.Distance(ground.point, p.transform.position) < clearance
                                     || p.AsGolfer?.OwnBall != null && Vector3.Distance(ground.point, p.AsGolfer.OwnBall.transform.position) < clearance))
                points.Add(ground);
        }

        // Each candidate's squared distance to the nearest surviving mine, or infinity when there
        // are none.
        float[] distances = [.. points.Select(static h => mines.Count == 0 ? float.PositiveInfinity : mines.Min(m => (m.transform.position - h.point).sqrMagnitude))];
        for (int i = 0; i < mineCount && points.Count > 0; i++)
        {
            // The random start only decides ties, such as all-infinite distances on a fresh field.
            // The scan then moves to the candidate farthest from every mine, so the mines spread
            // out as far as they can.
            int index = UnityEngine.Random.Range(0, points.Count);
            for (int j = 0; j < distances.Length; j++)
                if (distances[j] > distances[index])
                    index = j;
            // Stops early once even the farthest candidate is closer than spacing, so fewer than
            // mineCount mines may appear.
            if (distances[index] < spacing * spacing)
                break;

            RaycastHit hit = points[index];
            // The chosen point's own distance drops to zero, so it is not picked again while
            // spacing is positive. This happens before the spawn, so a failed spawn still blocks
            // its spot.
            for (int j = 0; j < distances.Length; j++)
                distances[j] = Mathf.Min(distances[j], (hit.point - points[j].point).sqrMagnitude);
            PhysicalItem drop = HostItemDrop.Spawn(
                mine,
                hit.point + Vector3.up * .03f,
                Quaternion.FromToRotation(Vector3.up, hit.normal),
                Vector3.zero
            );
            if (drop == null || !drop.TryGetComponent(out Landmine landmine))
                continue;
            landmine.ServerInitialize(LandmineArmType.BecomeArmedOnContact);
            EventWorld.DelayMine(landmine, Expansion.Read(id, 3) * 1000);
            mines.Add(landmine);
        }
    }

    /// <summary>
    /// Each player gets up to 80 tries at a random spot in a ring around them. The two option
    /// values are the ring's radii, in either order. Returns true if at least one player was moved.
    /// </summary>
    internal static bool GetLost()
    {
        bool lost = false;
        foreach (PlayerInfo player in EventWorld.Players())
        {
            float first = Expansion.Read(ChaosEvent.LostGolfers, 2);
            float second = Expansion.Read(ChaosEvent.LostGolfers, 3);
            for (int attempt = 0; attempt < 80; attempt++)
            {
                Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized
                    * UnityEngine.Random.Range(Mathf.Min(first, second), Mathf.Max(first, second));
                if (!Ground(player.transform.position + new Vector3(direction.x, 0, direction.y), out RaycastHit hit))
                    continue;
                CapsuleCollider collider = player.Movement.UprightCollider;
                // The upright capsule, scaled by its transform, with a floor of .35 radius and a
                // height of at least one diameter.
                float radius = Mathf.Max(.35f, collider.radius * Mathf.Abs(collider.transform.lossyScale.x));
                float height = Mathf.Max(2 * radius, collider.height * Mathf.Abs(collider.transform.lossyScale.y));
                Vector3 position = hit.point + Vector3.up * .12f;
                // Mask -5 tests every layer except layer 2, Unity's Ignore Raycast layer. A spot
                // is rejected if the capsule would overlap anything there.
                if (Physics.CheckCapsule(
                        position + Vector3.up * radius,
                        position + Vector3.up * (height - radius),
                        radius,
                        -5,
                        QueryTriggerInteraction.Ignore
                    ))
                    continue;
                // Adds the gap between the player's pivot and the bottom of their collider, so the
                // feet land on the spot rather than the pivot.
                ExpansionNetwork.Teleport(
                    player,
                    position + Vector3.up * (player.transform.position.y - collider.bounds.min.y)
                );
                lost = true;
                break;
            }
        }

        return lost;
    }

    /// <summary>
    /// Finds the hole only when none is cached. Clients look it up by the net id the server wrote.
    /// A practice client picks the hole nearest the practice target. Otherwise it uses the main or
    /// practice hole. The terrain handle is captured once per cache.
    /// </summary>
    static void Capture()
    {
        if (hole == null)
        {
            // Rebuilds the 32-bit net id from its two 16-bit rule halves.
            uint netId = (uint)ChaosEvents.Read(CupNetHigh) << 16
                         | (uint)ChaosEvents.Read(CupNetLow);
            hole = !NetworkServer.active && netId != 0
                ? NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity target)
                    ? target.GetComponent<GolfHole>()
                    : null
                : ChaosEvents.Practice && !NetworkServer.active
                    ? UnityEngine.Object.FindObjectsByType<GolfHole>(FindObjectsSortMode.None)
                        .OrderBy(static h => (h.transform.position - EventWorld.PracticeTarget).sqrMagnitude)
                        .FirstOrDefault()
                    : CurrentHole();
            if (hole == null)
                return;
            if (NetworkServer.active)
            {
                Expansion.Write(CupNetLow, hole.netId & 0xffff);
                Expansion.Write(CupNetHigh, hole.netId >> 16);
            }
            original = hole.transform.position;
            green = hole.GetComponentInChildren<GolfHoleGreenTrigger>(true);
            if (green != null) greenPosition = green.transform.position;
        }

        // Runs even when the hole was already cached, in case an earlier terrain capture produced
        // nothing.
        cupTerrain ??= CupDimensions.Get(hole).Capture();
    }

    /// <summary>
    /// Server-side mover. Each move is scheduled a random whole number of time units after the last
    /// one, between the two bounds with both ends included.
    /// </summary>
    internal static void Tick(double now)
    {
        if (!ChaosEvents.Active(ChaosEvent.MoveCup))
            return;
        int boundA = Expansion.Read(ChaosEvent.MoveCup, 2);
        int boundB = Expansion.Read(ChaosEvent.MoveCup, 3);
        int minimum = Mathf.Min(boundA, boundB);
        int maximum = Mathf.Max(boundA, boundB);
        // When the bounds option changes, the pending move is redrawn from the last real move
        // under the new bounds.
        if (minimum != moveDelayMin || maximum != moveDelayMax)
        {
            moveDelayMin = minimum;
            moveDelayMax = maximum;
            if (!double.IsNaN(lastMove))
                nextMove = lastMove + UnityEngine.Random.Range(minimum, maximum + 1);
        }

        if (now < nextMove)
            return;
        // Sets a retry a quarter step ahead; it is replaced only when a move succeeds.
        nextMove = now + .25;
        Capture();
        if (hole == null || cupTerrain == null)
            return;
        // Holds the cup still while any ball is within one unit and heading toward it, so a putt
        // in progress is not robbed.
        if (EventWorld.Players().ToArray().Any(p => IncomingPutt(p.AsGolfer?.OwnBall)))
            return;
        float maximumDistance = Expansion.Read(ChaosEvent.MoveCup, 4);
        for (int attempt = 0; attempt < 60; attempt++)
        {
            // Every third try is limited to 4 units, so spots near the start are also tried when
            // the full radius keeps missing the green.
            Vector2 direction = UnityEngine.Random.insideUnitCircle
                * (attempt % 3 == 2
                    ? Mathf.Min(maximumDistance, 4)
                    : maximumDistance);
            if (!cupTerrain.TryPlace(original + new Vector3(direction.x, 0, direction.y), CupDimensions.Get(hole), out Vector3 place))
                continue;
            // TryPlace may shift the spot, so the horizontal distance is checked again.
            Vector3 offset = place - original;
            if (offset.x * offset.x + offset.z * offset.z > maximumDistance * maximumDistance)
                continue;
            if (!CartSpawn.SafeGround(place)) continue;
            // The spot must be inside the green trigger or on a green terrain layer.
            if (!hole.IsPointInGreenTrigger(place + Vector3.up * .15f) && !IsGreen(TerrainManager.GetDominantGlobalLayerAtPoint(place)))
                continue;

            // Rejects spots under anything that is not terrain, this hole, or its apron.
            if (Physics.Raycast(place + Vector3.up * 25, Vector3.down, out RaycastHit hit, 25.3f, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore) && hit.collider is not TerrainCollider && hit.collider.GetComponentInParent<GolfHole>() != hole && !CupDimensions.Get(hole).OwnsApron(hit.collider)) continue;
            Expansion.Write(CupPositionX, place.x);
            Expansion.Write(CupPositionY, place.y);
            Expansion.Write(CupPositionZ, place.z);
            Expansion.Write(CupValid, 1);
            ApplyCup();
            lastMove = now;
            // Random.Range with ints excludes its top value, hence the +1. Bounds 20 and 10 give a
            // delay of 10 to 20.
            nextMove = now + UnityEngine.Random.Range(minimum, maximum + 1);
            break;
        }
    }

    /// <summary>
    /// Needs the cached hole; Tick only calls it after checking that hole is set.
    /// </summary>
    static bool IncomingPutt(GolfBall ball)
    {
        if (
            ball == null
            || ball.IsHidden
            || BallEffects.InHole.Invoke(ball)
            || ball.IsStationary
        )
            return false;
        Vector3 toCup = hole.transform.position - ball.Rigidbody.position;
        return toCup.sqrMagnitude < 1 && Vector3.Dot(toCup, ball.Rigidbody.linearVelocity) > 0;
    }

    /// <summary>
    /// Runs on every peer from the replicated rules. It restores the cup if the event has ended and
    /// does nothing until the server has marked a position as set.
    /// </summary>
    internal static void ApplyCup()
    {
        if (!ChaosEvents.Active(ChaosEvent.MoveCup))
        {
            RestoreCup();
            return;
        }
        if (ChaosEvents.Read(CupValid) == 0)
            return;
        Capture();
        if (hole == null || cupTerrain == null)
            return;
        Vector3 position = new(
            ChaosEvents.Read(CupPositionX),
            ChaosEvents.Read(CupPositionY),
            ChaosEvents.Read(CupPositionZ)
        );
        // Skips the move when the hole is already at the rule position, so repeated calls do no
        // work.
        if (hole.transform.position == position)
            return;
        CupDimensions dimensions = CupDimensions.Get(hole);
        // Size is reset before the terrain moves and the chosen size is reapplied afterward at the
        // new spot.
        dimensions.RestoreSize();
        cupTerrain.Move(position);
        hole.transform.position = position;
        dimensions.Resize(dimensions.Desired);
        // Moving the hole drags its children. A separate green trigger is put back at its saved
        // position so the green stays where it was.
        if (green != null && green.transform != hole.transform)
            green.transform.position = greenPosition;
    }

    /// <summary>
    /// Puts size, terrain and position back, then drops the cached hole and green so the next
    /// Capture finds them again.
    /// </summary>
    static void RestoreCup()
    {
        CupDimensions dimensions = hole != null ? CupDimensions.Get(hole) : null;
        if (dimensions != null)
            dimensions.RestoreSize();
        cupTerrain?.Restore();
        cupTerrain = null;
        if (hole != null)
        {
            hole.transform.position = original;
            dimensions.Resize(dimensions.Desired);
            if (green != null && green.transform != hole.transform)
                green.transform.position = greenPosition;
        }
        hole = null;
        green = null;
    }

    /// <summary>
    /// Clears the set flag and net id so a later event starts clean; the position slots are left as
    /// they are.
    /// </summary>
    internal static void End(ChaosEvent id)
    {
        if (id != ChaosEvent.MoveCup)
            return;
        RestoreCup();
        Expansion.Remove(CupValid);
        Expansion.Remove(CupNetLow);
        Expansion.Remove(CupNetHigh);
    }

    internal static bool IsGreen(TerrainLayer layer)
    {
        return layer is TerrainLayer.Green or TerrainLayer.SecretGreen or TerrainLayer.Purple
               || layer == TerrainLayer.SeamlessGreen;
    }

    /// <summary>
    /// Reads the layer from a TerrainAddition when there is one. Otherwise it needs a terrain
    /// collider and a TerrainManager instance. Green, fairway and sand count as fairway here.
    /// </summary>
    static bool IsFairway(RaycastHit hit)
    {
        TerrainAddition addition = hit.collider.GetComponentInParent<TerrainAddition>();
        if (addition == null && (hit.collider is not TerrainCollider || !SingletonBehaviour<TerrainManager>.HasInstance))
            return false;
        TerrainLayer layer = addition != null ? addition.GetEffectiveTerrainLayer(hit.normal) : TerrainManager.GetDominantGlobalLayerAtPoint(hit.point);
        return IsGreen(layer) || layer is TerrainLayer.Fairway or TerrainLayer.SeamlessFairway or TerrainLayer.Sand or TerrainLayer.SecretSand;
    }

    /// <summary>
    /// Prunes destroyed mines and puts a moved cup back.
    /// </summary>
    internal static void Reset()
    {
        mines.RemoveAll(static m => m == null);
        RestoreCup();
    }
}
