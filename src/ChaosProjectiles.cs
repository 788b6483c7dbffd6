/*
 * Adds chaos-mode projectile behaviour through Harmony patches: rocket salvos with follower
 * rockets, extra rockets during an orbital laser's countdown, shotgun-style pellet spread for the
 * dueling pistol, and hooks on item-use bookkeeping. Rockets of one salvo share a RocketFlight
 * stored in weak tables against the rocket, its Entity and its colliders. Rewritten collision
 * checks call SameFlight, so siblings count as the rocket itself. Install must run first; it
 * patches every nested class carrying HarmonyPatch. A remote pistol shot's pellets are applied
 * only once both the traced pellets and the server's acceptance of the matching item use have
 * arrived within one second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class ChaosProjectiles
{
    /// <summary>
    /// Bound to Rocket's non-public ServerExplode; CartBlast uses it to detonate a freshly spawned
    /// rocket at a given point.
    /// </summary>
    internal static readonly Action<Rocket, Vector3> Explode =
        AccessTools.MethodDelegate<Action<Rocket, Vector3>>(AccessTools.Method(typeof(Rocket), "ServerExplode"), null, true);

    /// <summary>
    /// Keys are held weakly, so entries disappear with their rockets; every key of one salvo maps
    /// to the same RocketFlight instance.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, RocketFlight> flights =
        new ConditionalWeakTable<Component, RocketFlight>();
    /// <summary>
    /// Reads the leader's private item use id so that followers are spawned under the same use.
    /// </summary>
    private static readonly AccessTools.FieldRef<Rocket, ItemUseId> ProjectileUse =
        AccessTools.FieldRefAccess<Rocket, ItemUseId>("itemUseId");
    /// <summary>
    /// One schedule per laser, dropped with the laser because the key is weak.
    /// </summary>
    private static readonly ConditionalWeakTable<OrbitalLaser, StrikeSchedule> schedules =
        new ConditionalWeakTable<OrbitalLaser, StrikeSchedule>();

    /// <summary>
    /// Holds random strike times as fractions in 0..1 of the laser's delay window, plus the index
    /// of the strike that fired last.
    /// </summary>
    private sealed class StrikeSchedule
    {
        private float[] times;
        private int next;
        private double activation;
        private int closePhase;

        /// <summary>
        /// next - 1 is the index of the strike that fired last; every sixth strike from closePhase
        /// lands close, e.g. closePhase 2 marks strikes 2, 8 and 14.
        /// </summary>
        internal bool Close { get { return ((next - 1) % 6) == closePhase; } }

        internal bool Due(double start, double progress, int count)
        {
            // Rebuilt when the laser is reactivated (new start timestamp) or the configured count
            // changes, so a reused laser gets a fresh schedule.
            if (times == null || activation != start || times.Length != count)
            {
                activation = start;
                // Capping the upper bound at count keeps the close phase reachable: with count 3
                // the phase is 0, 1 or 2.
                closePhase = UnityEngine.Random.Range(0, Math.Min(count, 6));
                times = new float[count];
                next = 0;
                float t = 0;
                for (int i = 0; i < count; i++)
                {
                    t += UnityEngine.Random.Range(0.25f, 1.8f);
                    times[i] = t;
                }

                // A final tail gap is added before normalising, so the last strike lands before
                // progress reaches 1; gaps 1 and 1 with tail 0.5 give times 0.4 and 0.8.
                t += UnityEngine.Random.Range(0.4f, 1.2f);
                for (int i = 0; i < count; i++)
                {
                    times[i] /= t;
                }
            }

            // Nothing fires once every strike is spent or before the next time is reached.
            if (next == times.Length || progress < times[next])
            {
                return false;
            }

            // Skips every time already passed, so several overdue strikes in one update produce a
            // single rocket and a single true.
            do
            {
                next++;
            } while (next < times.Length && progress >= times[next]);
            return true;
        }
    }

    /// <summary>
    /// FollowerAudio is installed first; NonPublic nested types include these private static patch
    /// classes, and classes without the attribute are left alone.
    /// </summary>
    internal static void Install(Harmony h)
    {
        FollowerAudio.Install(h);
        foreach (Type nested in typeof(ChaosProjectiles).GetNestedTypes(BindingFlags.NonPublic))
        {
            if (nested.IsDefined(typeof(HarmonyPatch), false))
            {
                h.PatchAll(nested);
            }
        }
    }

    /// <summary>
    /// Impact and ImpactTime are set only by the leader's first explosion; Start is taken at
    /// construction and lets LaunchBlast tell when the climb phase is over.
    /// </summary>
    internal sealed class RocketFlight
    {
        internal Rocket Leader;
        internal Vector3? Impact;
        internal float ImpactTime;
        internal readonly float Start = Time.time;
    }

    /// <summary>
    /// The scale multiplies the prefab's own local scale; the rocket is server-initialised before
    /// it is network-spawned.
    /// </summary>
    internal static Rocket Spawn(PlayerInfo owner, ItemUseId use, Vector3 position, Quaternion rotation, float scale)
    {
        Rocket rocket = UnityEngine.Object.Instantiate(GameManager.ItemSettings.RocketPrefab, position, rotation);
        rocket.transform.localScale *= scale;
        rocket.ServerInitialize(owner, null, use);
        NetworkServer.Spawn(rocket.gameObject);
        return rocket;
    }

    internal static void CartBlast(Vector3 position)
    {
        // Ownerless rocket with an invalid use, exploded at once at its own spawn point.
        Rocket rocket = Spawn(null, ItemUseId.Invalid, position, Quaternion.identity, 1);
        Explode(rocket, position);
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so each rocket must be tagged exactly
    /// once; inactive child colliders are included as well.
    /// </summary>
    private static void TagRocket(Rocket rocket, RocketFlight flight)
    {
        flights.Add(rocket, flight);
        Entity entity = rocket.GetComponent<Entity>();
        if (entity != null)
        {
            flights.Add(entity, flight);
        }

        foreach (Collider collider in rocket.GetComponentsInChildren<Collider>(true))
        {
            flights.Add(collider, flight);
        }
    }

    /// <summary>
    /// Stands in for == in the patched collision checks: true for the same object, or when both
    /// components are registered to one RocketFlight; untagged components only match themselves.
    /// </summary>
    private static bool SameFlight(Component candidate, Component own)
    {
        RocketFlight flightA, flightB;
        return candidate == own ||
            (candidate != null && own != null &&
                flights.TryGetValue(own, out flightA) && flights.TryGetValue(candidate, out flightB) &&
                ReferenceEquals(flightA, flightB));
    }

    /// <summary>
    /// On clients only, steers the rocket's rigidbody from the guidance input stored under its
    /// netId.
    /// </summary>
    [HarmonyPatch(typeof(Rocket), "OnFixedBUpdate")]
    private static class ClientFollower
    {
        private static void Postfix(Rocket __instance, Entity ___asEntity)
        {
            VehicleGuidance.Input guidance;
            if (!__instance.isServer && VehicleGuidance.Get(__instance.netId, out guidance))
            {
                VehicleGuidance.SteerRocket(___asEntity.Rigidbody, guidance);
            }
        }
    }

    /// <summary>
    /// Targets the local SpawnRocket function inside CmdInformShotRocket; Single throws if there is
    /// not exactly one match.
    /// </summary>
    [HarmonyPatch]
    private static class Salvo
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.GetDeclaredMethods(typeof(PlayerInventory))
                .Single(m => m.Name.StartsWith("<CmdInformShotRocket>g__SpawnRocket|", StringComparison.Ordinal));
        }

        /// <summary>
        /// After each NetworkServer.Spawn call, pushes local 0 and calls AddFollowers, which relies
        /// on the patched method keeping the spawned rocket in its first local.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(NetworkServer) && method.Name == "Spawn")
                {
                    yield return new CodeInstruction(OpCodes.Ldloc_0);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(Salvo), "AddFollowers"));
                }
            }
        }

        /// <summary>
        /// Runs on the server only; the leader gets a shared flight, and the followers are spawned
        /// around it and each given a random or guided target.
        /// </summary>
        private static void AddFollowers(Rocket leader)
        {
            if (!NetworkServer.active || !ChaosRules.On(ChaosKey.Rockets))
            {
                return;
            }

            // RocketCount includes the leader, so a value of 5 yields 4 followers.
            int count = (int)ChaosRules.Value(ChaosKey.RocketCount) - 1;
            if (count < 1)
            {
                return;
            }

            Transform leaderTransform = leader.transform;
            ItemUseId use = ProjectileUse(leader);
            // The leader is tagged too, so followers launched beside it do not collide with it.
            RocketFlight flight = new RocketFlight { Leader = leader };
            TagRocket(leader, flight);
            // Flattened heading; for a rocket fired straight up or down the projection is near
            // zero, so world forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(leaderTransform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            Vector3 side = Vector3.Cross(Vector3.up, forward);
            const float launchHeight = 0.1f;
            // Rounds half up: 4 followers at 30% give 1.2, so 1 random and 3 guided.
            float quotaExact = count * ChaosRules.Value(ChaosKey.RandomFollowerPercent) / 100f;
            int randomTarget = Mathf.FloorToInt(quotaExact + 0.5f);
            int guidedTarget = count - randomTarget;
            int randomCount = 0;
            float randomBase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (int i = 0; i < count; i++)
            {
                // Followers sit evenly around the leader; angle 0 points along side.
                float angle = i * Mathf.PI * 2f / count;
                Vector3 lateral = side * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                // Launch direction leans mostly upward with some forward and outward tilt.
                Vector3 launch = (forward * 0.65f + lateral * 0.4f + Vector3.up).normalized;
                Rocket follower = Spawn(leader.Networklauncher, use,
                    leaderTransform.position + Vector3.up * launchHeight + lateral * 0.12f,
                    Quaternion.LookRotation(launch), ChaosRules.Value(ChaosKey.RocketSize));
                TagRocket(follower, flight);
                Vector3? groundOffset = null;
                float arrivalDelay = 0f;
                // Picks with probability randomTarget/(count - i), which always yields exactly
                // randomTarget random followers; once remaining slots equal the quota, every one
                // is picked.
                if (UnityEngine.Random.Range(0, count - i) < randomTarget)
                {
                    randomTarget--;
                }
                else
                {
                    // Guided followers are spaced evenly on a circle from randomBase, jittered up
                    // to 0.2 of a slot; guidedTarget is nonzero whenever this branch runs.
                    float theta = randomBase + (2f * Mathf.PI * (randomCount + UnityEngine.Random.Range(-0.2f, 0.2f)) / guidedTarget);
                    // The square root of a uniform 16..144 gives a ground distance between 4 and
                    // 12.
                    groundOffset = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta)) * Mathf.Sqrt(UnityEngine.Random.Range(16f, 144f));
                    // Alternating guided followers arrive in two waves, about 0.35 s and 0.95 s
                    // late, with up to 0.12 s of extra spread.
                    arrivalDelay = ((randomCount++ % 2) == 0 ? 0.35f : 0.95f) + UnityEngine.Random.Range(0f, 0.12f);
                }
                follower.gameObject.AddComponent<ChaosFollowerRocket>()
                    .Initialize(flight, angle, groundOffset, arrivalDelay);
            }
        }
    }

    [HarmonyPatch(typeof(Rocket), "ServerExplode")]
    private static class LeaderImpact
    {
        /// <summary>
        /// Any follower's explosion is announced; only the leader's first explosion records the
        /// impact point (first argument) and fixed time, and later explosions leave them unchanged.
        /// </summary>
        private static void Prefix(Rocket __instance, Vector3 __0)
        {
            ChaosFollowerRocket follower;
            if (NetworkServer.active && __instance.TryGetComponent(out follower))
            {
                FollowerAudio.Announce(__instance);
            }
            RocketFlight flight;
            if (NetworkServer.active && flights.TryGetValue(__instance, out flight) &&
                flight.Leader == __instance && !flight.Impact.HasValue)
            {
                flight.Impact = __0;
                flight.ImpactTime = Time.fixedTime;
            }
        }
    }

    [HarmonyPatch]
    private static class FlightCollision
    {
        /// <summary>
        /// Covers the rocket's CheckCollision local functions and ServerExplode.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(Rocket)).Where(delegate(MethodInfo method)
            {
                return method.Name.Contains(">g__CheckCollision|") || method.Name == "ServerExplode";
            });
        }

        /// <summary>
        /// Replaces the op_Equality call that directly follows a load of the rocket's own field
        /// (shootCollider, or asEntity in ServerExplode) with SameFlight, so the loaded field
        /// becomes the own argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
        {
            string field = __originalMethod.Name == "ServerExplode" ? "asEntity" : "shootCollider";
            bool afterOwn = false;
            foreach (CodeInstruction instruction in code)
            {
                if (afterOwn)
                {
                    MethodInfo method = instruction.operand as MethodInfo;
                    if (method != null && method.Name == "op_Equality")
                    {
                        instruction.operand = AccessTools.Method(typeof(ChaosProjectiles), "SameFlight");
                    }
                }
                // Recomputed for every instruction, so only the instruction right after the field
                // load is examined.
                afterOwn = instruction.opcode == OpCodes.Ldfld &&
                    (instruction.operand as FieldInfo) != null &&
                    ((FieldInfo)instruction.operand).Name == field;
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Rocket), "OnWasHitByRocketLauncherBackBlast")]
    private static class LaunchBlast
    {
        /// <summary>
        /// Skips the back-blast response only for a tagged rocket still within ClimbTime when the
        /// blasting inventory belongs to the rocket's own launcher.
        /// </summary>
        private static bool Prefix(Rocket __instance, PlayerInventory __0)
        {
            RocketFlight flight;
            return !flights.TryGetValue(__instance, out flight) ||
                Time.time - flight.Start > ChaosFollowerRocket.ClimbTime ||
                __0 == null || __0.PlayerInfo != __instance.Networklauncher;
        }
    }

    [HarmonyPatch(typeof(OrbitalLaser), "OnBUpdate")]
    private static class Airstrike
    {
        /// <summary>
        /// Server-side only, while the laser is anticipating or striking and has an owner.
        /// </summary>
        private static void Prefix(OrbitalLaser __instance, OrbitalLaserState ___state,
            double ___activationTimestamp, PlayerInventory ___owner, Hittable ___target,
            Vector3 ___targetPosition, ItemUseId ___itemUseId)
        {
            if (!NetworkServer.active || !ChaosRules.On(ChaosKey.Laser) || ___owner == null ||
                ___state != OrbitalLaserState.Anticipation && ___state != OrbitalLaserState.Strike)
            {
                return;
            }

            StrikeSchedule schedule = schedules.GetOrCreateValue(__instance);
            int count = (int)ChaosRules.Value(ChaosKey.StrikeCount);
            // Strikes spread over the anticipation duration scaled by LaserDelay; an anticipation
            // of 3 s with factor 0.5 gives a 1.5 s window.
            double delay = GameManager.ItemSettings.OrbitalLaserAnticipationDuration * ChaosRules.Value(ChaosKey.LaserDelay);
            double elapsed = Time.timeAsDouble - ___activationTimestamp;
            // Outside the window, or with no strikes or no window, no rockets are added.
            if (count == 0 || delay <= 0 || elapsed < 0 || elapsed >= delay)
            {
                return;
            }

            if (!schedule.Due(___activationTimestamp, elapsed / delay, count))
            {
                return;
            }

            // During anticipation the strikes follow the live target; otherwise they use the
            // stored target position.
            Vector3 center = ___state == OrbitalLaserState.Anticipation && ___target != null
                ? ___target.transform.position : ___targetPosition;
            Vector2 offset = StrikeOffset(ChaosRules.Value(ChaosKey.StrikeRadius), schedule.Close);
            Vector3 impact = center + new Vector3(offset.x, 0, offset.y);
            // The start is raised and shifted by (-2, 0, 1), so each rocket comes in at a slant
            // toward its impact point.
            Vector3 start = impact + Vector3.up * ChaosRules.Value(ChaosKey.StrikeHeight) + new Vector3(-2, 0, 1);
            Spawn(___owner.PlayerInfo, ___itemUseId, start, Quaternion.LookRotation(impact - start), 1);
        }
    }

    /// <summary>
    /// Per inventory, maps the validation hash of each issued pistol, coffee or railgun use to its
    /// item type.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerInventory, Dictionary<ulong, ItemType>> issuedUses =
        new ConditionalWeakTable<PlayerInventory, Dictionary<ulong, ItemType>>();
    private delegate bool ParseHits(PlayerInventory inventory, RaycastHit[] buffer, int count,
        PlayerInfo shooter, out RaycastHit hit, out Hittable target);
    private static readonly ParseHits Parse =
        AccessTools.MethodDelegate<ParseHits>(AccessTools.Method(typeof(PlayerInventory), "TryParseFirearmRaycastResults"));
    private static readonly Func<PlayerInventory, Vector3> Barrel =
        AccessTools.MethodDelegate<Func<PlayerInventory, Vector3>>(
            AccessTools.Method(typeof(PlayerInventory), "GetDuelingPistolBarrelEndPosition"));
    private static readonly Func<PlayerInventory, ItemType, ItemUseId> NextUse =
        AccessTools.MethodDelegate<Func<PlayerInventory, ItemType, ItemUseId>>(
            AccessTools.Method(typeof(PlayerInventory), "IncrementAndGetCurrentItemUseId"));

    /// <summary>
    /// Point and Direction are running sums over the pellets that hit one target; Count divides the
    /// point into an average.
    /// </summary>
    private sealed class PelletHit
    {
        internal Vector3 Point, Direction;
        internal int Count;
    }
    /// <summary>
    /// Accepted and Seen start at negative infinity, meaning the matching half of the shot has not
    /// arrived yet.
    /// </summary>
    private sealed class PendingShot
    {
        internal Vector3 Origin;
        internal Dictionary<Hittable, PelletHit> Hits;
        internal float Accepted = float.NegativeInfinity, Seen = float.NegativeInfinity;
    }
    private static readonly ConditionalWeakTable<PlayerInventory, PendingShot> pending =
        new ConditionalWeakTable<PlayerInventory, PendingShot>();

    [HarmonyPatch(typeof(PlayerInventory), "ServerAddValidItemUsesForSlot")]
    private static class IssuedItem
    {
        /// <summary>
        /// Records hashes for uses 1..remainingUses; a repeated hash is overwritten with the latest
        /// item type.
        /// </summary>
        private static void Postfix(PlayerInventory __instance, InventorySlot __0)
        {
            if (__0.itemType != ItemType.Pistol && __0.itemType != ItemType.Coffee && __0.itemType != ItemType.Railgun)
            {
                return;
            }

            Dictionary<ulong, ItemType> issued = issuedUses.GetOrCreateValue(__instance);
            for (int use = 1; use <= __0.remainingUses; use++)
            {
                issued[__0.GetUsageValidationHash(use)] = __0.itemType;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerRemoveValidItemUsesForSlot")]
    private static class RemovedItem
    {
        /// <summary>
        /// Removes the hashes for the slot's current remaining-use range.
        /// </summary>
        private static void Postfix(PlayerInventory __instance, InventorySlot __0)
        {
            Dictionary<ulong, ItemType> issued;
            if (!issuedUses.TryGetValue(__instance, out issued))
            {
                return;
            }

            for (int use = 1; use <= __0.remainingUses; use++)
            {
                issued.Remove(__0.GetUsageValidationHash(use));
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerValidateAndConsumeItemUse")]
    private static class Shotgun
    {
        /// <summary>
        /// Acts only on successful consumes of recorded hashes; each hash is removed so it
        /// dispatches once.
        /// </summary>
        private static void Postfix(PlayerInventory __instance, ulong __0, bool __result)
        {
            Dictionary<ulong, ItemType> issued;
            ItemType item;
            if (!__result || !NetworkServer.active || !issuedUses.TryGetValue(__instance, out issued) ||
                !issued.TryGetValue(__0, out item))
            {
                return;
            }

            issued.Remove(__0);
            if (item == ItemType.Railgun)
            {
                RailBall.Accept(__instance);
                return;
            }
            if (item == ItemType.Coffee)
            {
                ChaosCoffee.Start(__instance.PlayerInfo.Movement, true);
                return;
            }
            // A local non-HostOnly shooter's pellets were already applied in Spread, so nothing
            // waits here.
            if (!ChaosRules.On(ChaosKey.Pistol) || (__instance.isLocalPlayer && !ChaosRules.HostOnly))
            {
                return;
            }

            // Marks the use as accepted; if the pellets were traced within the last second they
            // are applied now.
            PendingShot shot = pending.GetOrCreateValue(__instance);
            shot.Accepted = Time.unscaledTime;
            FinishRemote(__instance, shot);
        }
    }

    /// <summary>
    /// Close strikes fall uniformly in a disc of innerRadius (the square root keeps the density
    /// even by area); others fall in the ring from farInner to radius. With blast range 4 and
    /// radius 20 the disc is 6.6 and the ring 7.2..20.
    /// </summary>
    private static UnityEngine.Vector2 StrikeOffset(float radius, bool close)
    {
        float blastRange = GameManager.ItemSettings.RocketExplosionRange *
            (ChaosRules.On(ChaosKey.RocketRadius) ? ChaosRules.Value(ChaosKey.RocketRadius) : 1f);
        float innerRadius = Mathf.Min(radius, blastRange * 1.65f);
        float farInner = Mathf.Min(radius, Mathf.Max(blastRange * 1.8f, radius * 0.35f));
        float distance = close ? innerRadius * Mathf.Sqrt(UnityEngine.Random.value)
            : Mathf.Sqrt(UnityEngine.Random.Range(farInner * farInner, radius * radius));
        float angle = UnityEngine.Random.value * Mathf.PI * 2;
        return new UnityEngine.Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
    }

    /// <summary>
    /// Whichever half arrives second triggers the application; clearing Hits and Accepted stops the
    /// same shot from being applied twice.
    /// </summary>
    private static void FinishRemote(PlayerInventory inventory, PendingShot shot)
    {
        if (shot.Hits == null || Time.unscaledTime - shot.Seen > 1f ||
            Time.unscaledTime - shot.Accepted > 1f)
        {
            return;
        }

        Dictionary<Hittable, PelletHit> hits = shot.Hits;
        shot.Hits = null;
        shot.Accepted = float.NegativeInfinity;
        ApplyPellets(inventory, shot.Origin, hits);
    }

    /// <summary>
    /// Each surviving target gets a single hit with a fresh pistol use id, at the mean hit point
    /// and along the summed pellet direction; 3 pellets divide the summed point by 3.
    /// </summary>
    private static void ApplyPellets(PlayerInventory inventory, Vector3 origin, Dictionary<Hittable, PelletHit> hits)
    {
        foreach (KeyValuePair<Hittable, PelletHit> hit in hits)
        {
            if (hit.Key == null || hit.Key.AsEntity.IsDestroyed)
            {
                continue;
            }

            PelletHit pellet = hit.Value;
            ItemUseId use = NextUse(inventory, ItemType.Pistol);
            ItemVariants.CopyUse(use, true);
            ChaosGameplay.Hit(hit.Key, ItemType.Pistol, use, inventory,
                origin, pellet.Point / pellet.Count, pellet.Direction);
        }
    }

    [HarmonyPatch(typeof(VfxManager), "PlayDuelingPistolMissInternal")]
    private static class PelletMiss
    {
        /// <summary>
        /// The second argument is used directly as the shot direction from the barrel.
        /// </summary>
        private static void Postfix(PlayerInventory __0, Vector3 __1)
        {
            if (__0 != null && ItemVariants.Enabled(__0, ChaosKey.Pistol))
            {
                Spread(__0, Barrel(__0), __1);
            }
        }
    }

    [HarmonyPatch(typeof(VfxManager), "PlayDuelingPistolHitInternal")]
    private static class PelletImpact
    {
        private static void Postfix(PlayerInventory __0, VfxManager.GunShotHitVfxData __1)
        {
            if (__0 == null || !ItemVariants.Enabled(__0, ChaosKey.Pistol))
            {
                return;
            }

            // The direction runs from the barrel end to the hit point.
            Vector3 origin = Barrel(__0);
            Spread(__0, origin, __1.GetHitPoint() - origin);
        }
    }

    /// <summary>
    /// Places pellets on a golden-angle spiral; the square root of (index + 0.5)/count fills the
    /// cone evenly, and cone is a tangent, so the offset is measured at unit distance.
    /// </summary>
    private static Vector3 PelletDirection(Quaternion aim, int index, int count, float cone)
    {
        float angle = index * 2.39996323f;
        float offset = cone * Mathf.Sqrt((index + 0.5f) / count);
        return aim * new Vector3(Mathf.Cos(angle) * offset, Mathf.Sin(angle) * offset, 1f).normalized;
    }

    private static void Spread(PlayerInventory inventory, Vector3 origin, Vector3 direction)
    {
        // Pellets includes the original shot, so a value of 1 or less, or a near-zero direction,
        // adds nothing.
        int extra = (int)ChaosRules.Value(ChaosKey.Pellets) - 1;
        if (extra < 1 || direction.sqrMagnitude < 0.00001f)
        {
            return;
        }

        Quaternion aim = Quaternion.LookRotation(direction);
        float cone = Mathf.Tan(ChaosRules.Value(ChaosKey.PelletSpread) * Mathf.Deg2Rad);
        float range = GameManager.ItemSettings.DuelingPistolMaxShotDistance;
        Dictionary<Hittable, PelletHit> hits = new Dictionary<Hittable, PelletHit>();
        for (int i = 0; i < extra; i++)
        {
            Vector3 pelletDir = PelletDirection(aim, i, extra, cone);
            RaycastHit[] buffer = Physics.RaycastAll(origin, pelletDir, range,
                GameManager.LayerSettings.GunHittablesMask, QueryTriggerInteraction.Collide);
            RaycastHit hit;
            Hittable target;
            bool found = Parse(inventory, buffer, buffer.Length, inventory.PlayerInfo, out hit, out target);
            Vector3 end = found ? hit.point : origin + pelletDir * range;

            PoolableParticleSystem ps;
            // Visuals are skipped in HostOnly mode; a pooled effect without the pistol component
            // goes straight back to the pool.
            if (!ChaosRules.HostOnly && VfxPersistentData.TryGetPooledVfx(VfxType.SingleshotHit, out ps))
            {
                if (ps.TryGetComponent(out DuelingPistolVfx muzzle))
                {
                    ps.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(pelletDir));
                    muzzle.SetMuzzleEffectsEnabled(false);
                    muzzle.SetPoints(origin, end);
                    ps.Play(true);
                }
                else
                {
                    ps.ReturnToPool();
                }
            }

            // Only the server tallies hits, and players with an active electromagnet shield are
            // skipped.
            if (NetworkServer.active && found && target != null && !target.AsEntity.IsDestroyed &&
                (!target.AsEntity.IsPlayer || !target.AsEntity.PlayerInfo.IsElectromagnetShieldActive))
            {
                PelletHit pellet;
                if (!hits.TryGetValue(target, out pellet))
                {
                    hits.Add(target, pellet = new PelletHit());
                }
                pellet.Point += hit.point;
                pellet.Direction += pelletDir;
                pellet.Count++;
            }
        }

        if (!NetworkServer.active)
        {
            return;
        }
        // The local non-HostOnly shooter applies at once; any other shot waits until its item use
        // is accepted.
        if (inventory.isLocalPlayer && !ChaosRules.HostOnly)
        {
            ApplyPellets(inventory, origin, hits);
            return;
        }

        PendingShot shot = pending.GetOrCreateValue(inventory);
        shot.Origin = origin;
        shot.Hits = hits;
        shot.Seen = Time.unscaledTime;
        FinishRemote(inventory, shot);
    }

    [HarmonyPatch(typeof(PlayerMovement), "ServerInformKnockedOut")]
    private static class PistolKnockout
    {
        /// <summary>
        /// After the single InformPlayerKnockedOut call, inserts HotPotato.Interact(PlayerInfo,
        /// argument 1) and PistolReturn.OnKnockout(this, argument 1, argument 2, the ItemUseId
        /// argument).
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            MethodInfo report = AccessTools.Method(typeof(CourseManager), nameof(CourseManager.InformPlayerKnockedOut));
            ParameterInfo use = __originalMethod.GetParameters().Single(p => p.ParameterType == typeof(ItemUseId));
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(report))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(PlayerMovement), "get_PlayerInfo");
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return CodeInstruction.Call(typeof(HotPotato), nameof(HotPotato.Interact));
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Ldarg_2);
                    // Instance method arguments are shifted by one because argument 0 is this.
                    yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)(use.Position + 1));
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(PistolReturn), nameof(PistolReturn.OnKnockout)));
                    matches++;
                }
            }
            // Anything other than exactly one call site throws, so a changed method fails at patch
            // time rather than running unhooked.
            if (matches != 1)
            {
                throw new InvalidOperationException("The server knockout report has changed.");
            }
        }
    }
}
