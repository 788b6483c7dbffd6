/*
 * Runs the cart hunt on the server. Enrolled carts are switched to server-to-client movement sync
 * and given a BlindedCart that hunts players; on release their earlier sync direction is restored.
 * Carts join when the event starts, when they spawn while it runs, or when a hit tags them. Stop
 * releases only untagged carts, and CheckTag releases the rest once their tags expire. Harmony
 * patches also turn a cart's loss to water into a deferred return near the splash, or, in the
 * driving range with the lobby option on, into removing the cart after teleporting its passengers
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class NeedARide
{
    /// <summary>
    /// True between Start and Stop; while set, newly spawned carts enroll.
    /// </summary>
    private static bool active;
    /// <summary>
    /// Carts lost out of bounds and waiting to be put back; an entry holds off their destruction.
    /// </summary>
    private static readonly Dictionary<GolfCartInfo, WaterReturn> waterReturns =
        new Dictionary<GolfCartInfo, WaterReturn>();
    /// <summary>
    /// Holds the sync direction to restore on release; a key here means the cart is enrolled.
    /// </summary>
    private static readonly Dictionary<GolfCartInfo, SyncDirection> resumeDirection =
        new Dictionary<GolfCartInfo, SyncDirection>();
    /// <summary>
    /// Calls the game's own setter, which the SeatDirection prefix also intercepts.
    /// </summary>
    private static readonly Action<GolfCartInfo, SyncDirection> SetDirection =
        AccessTools.MethodDelegate<Action<GolfCartInfo, SyncDirection>>(AccessTools.Method(
            typeof(GolfCartInfo), "ServerSetMovementSyncDirectionForAllClients"), null, true);

    private sealed class WaterReturn
    {
        internal GolfHole Hole;
        internal Vector3 Splash;
        /// <summary>
        /// Search progress passed by reference to CartSpawn.FindReturnPosition, so a failed attempt
        /// resumes where it stopped.
        /// </summary>
        internal int Ring, Sample;
        internal double NextAttempt;
    }

    internal static float Speed, Acceleration, TurnSpeed;

    internal static void Install(Harmony h)
    {
        h.PatchAll(typeof(Spawn)); h.PatchAll(typeof(Despawn));
        h.PatchAll(typeof(SeatDirection));
        h.PatchAll(typeof(CartWaterBounds)); h.PatchAll(typeof(LobbyCartWaterCheck));
        h.PatchAll(typeof(WaterDisappearance));
    }

    private static IEnumerable<GolfCartInfo> Carts()
    {
        foreach (NetworkIdentity id in NetworkServer.spawned.Values)
        {
            GolfCartInfo cart;
            if (id != null && id.TryGetComponent(out cart) && !cart.AsEntity.IsDestroyed)
                yield return cart;
        }
    }

    internal static bool HasCart()
    {
        return Carts().Any();
    }

    internal static void Start(EventOption option)
    {
        // Settings 2 and 3 are divided by 100, so a value of 150 becomes 1.5; turn speed is used
        // as read.
        Speed = option.Read(2) / 100f; Acceleration = option.Read(3) / 100f; TurnSpeed = option.Read(4);
        active = true;
        foreach (GolfCartInfo cart in Carts()) Enroll(cart);
    }

    private static void Enroll(GolfCartInfo cart)
    {
        // A second enrollment would record ServerToClient as the direction to restore.
        if (resumeDirection.ContainsKey(cart)) return;
        SyncDirection current = cart.Movement.syncDirection;
        // Runs before the Add below, so the SeatDirection prefix lets this change through.
        if (current != SyncDirection.ServerToClient) SetDirection(cart, SyncDirection.ServerToClient);
        resumeDirection.Add(cart, current);
        (cart.GetComponent<BlindedCart>() ?? cart.gameObject.AddComponent<BlindedCart>()).StartHunt(cart);
    }

    internal static void Tag(GolfCartInfo cart, PlayerInfo hitter)
    {
        // Tagging needs a hitter who is playing and the DriverHunt setting configured at 0.5 or
        // more.
        if (cart == null || !EventWorld.Playing(hitter) ||
            !ChaosRules.Configured(ChaosKey.DriverHunt) || ChaosRules.Value(ChaosKey.DriverHunt) < .5f)
            return;
        CourseEffectNetwork.Mark(cart, hitter);
        Enroll(cart);
    }

    internal static void CheckTag(GolfCartInfo cart)
    {
        // While the event still runs, a cart whose tag expired stays enrolled and is released by
        // Stop instead.
        if (CourseEffectNetwork.Expire(cart) && !active) Release(cart);
    }

    internal static void Stop()
    {
        active = false;
        // Copied to an array because Release removes entries; tagged carts stay enrolled until
        // CheckTag sees their tag expire.
        foreach (GolfCartInfo cart in resumeDirection.Keys.ToArray())
            if (cart == null || !CourseEffectNetwork.Tagged(cart)) Release(cart);
    }

    private static void Release(GolfCartInfo cart)
    {
        // A pending water return ends first, destroying the cart it had kept.
        FinishWaterLoss(cart);
        SyncDirection direction;
        if (!resumeDirection.TryGetValue(cart, out direction)) return;
        // Removed before SetDirection, so the SeatDirection prefix passes the restored direction
        // through.
        resumeDirection.Remove(cart);
        if (cart == null || cart.AsEntity.IsDestroyed) return;
        BlindedCart driver;
        if (cart.TryGetComponent(out driver)) driver.StopHunt();
        if (NetworkServer.active && cart.Movement.syncDirection != direction) SetDirection(cart, direction);
    }

    private static bool LobbyWaterCleanup
    {
        get
        {
            // In the driving range with lobby-water despawn on, carts reaching water are removed
            // instead of returned.
            return NetworkServer.active && SingletonBehaviour<DrivingRangeManager>.HasInstance &&
                   FenviTec.ModActive && !BNetworkManager.IsChangingSceneOrShuttingDown &&
                   MatchSetupRules.GetValueAsBool((MatchSetupRules.Rule)ChaosKey.DespawnLobbyWaterCarts);
        }
    }

    private static void RemoveLobbyCart(GolfCartInfo cart)
    {
        if (cart.AsEntity.IsDestroyed) return;
        // Passengers are teleported out before the cart is destroyed.
        SyncList<PlayerInfo> passengers = FenviTec.Passengers(cart);
        for (int i = 0; i < passengers.Count; i++)
        {
            PlayerInfo player = passengers[i];
            if (player != null) player.ExitGolfCart(GolfCartExitType.TeleportOutOfCart);
        }
        cart.AsEntity.DestroyEntity();
    }

    /// <summary>
    /// A return needs the server, no lobby cleanup, either the driving range or a running
    /// non-practice match with a main hole, and an enrolled cart covered by the active Ride event
    /// or by a tag.
    /// </summary>
    private static bool CanReturn(GolfCartInfo cart)
    {
        return NetworkServer.active && !LobbyWaterCleanup &&
               (SingletonBehaviour<DrivingRangeManager>.HasInstance ||
                (ChaosEvents.InPlay && !ChaosEvents.Practice && GolfHoleManager.MainHole != null)) &&
               !BNetworkManager.IsChangingSceneOrShuttingDown && resumeDirection.ContainsKey(cart) &&
               (active && ChaosEvents.Active(ChaosEvent.Ride) || CourseEffectNetwork.Tagged(cart));
    }

    /// <summary>
    /// Returns false only when the cart has no pending return; otherwise the return is finished,
    /// retried later or completed here.
    /// </summary>
    internal static bool HandleWaterReturn(GolfCartInfo cart, BlindedCart driver)
    {
        WaterReturn pending;
        if (!waterReturns.TryGetValue(cart, out pending)) return false;
        // If the conditions lapsed or the main hole changed since the splash, the held-off
        // destruction happens now.
        if (!CanReturn(cart) || pending.Hole != GolfHoleManager.MainHole) { FinishWaterLoss(cart); return true; }
        double now = Expansion.Now;
        if (now < pending.NextAttempt) return true;
        Vector3 position;
        Quaternion rotation;
        // On failure the next try waits 0.5 while the search is still in ring 0, otherwise 0.05.
        if (!CartSpawn.FindReturnPosition(cart, pending.Splash, ref pending.Ring, ref pending.Sample, out position, out rotation))
        { pending.NextAttempt = now + (pending.Ring == 0 ? .5 : .05); return true; }
        waterReturns.Remove(cart);
        // The same cart object is moved back in bounds, its physics woken and its hunt restarted.
        cart.AsEntity.LevelBoundsTracker.ServerReturnToBounds(position, rotation);
        cart.AsEntity.Rigidbody.WakeUp();
        cart.AsEntity.PredictedRigidbody?.ServerRequestValidation();
        driver.StartHunt(cart);
        return true;
    }

    private static void FinishWaterLoss(GolfCartInfo cart)
    {
        // Destroys only when an entry was pending, which is the destruction Finish had held back.
        if (waterReturns.Remove(cart) && NetworkServer.active && cart != null && !cart.AsEntity.IsDestroyed)
            cart.AsEntity.DestroyEntity();
    }

    internal static bool Targetable(PlayerInfo p, GolfCartInfo cart)
    {
        return EventWorld.Playing(p) && !CourseEffectNetwork.Immune(cart, p) &&
               !p.Movement.IsRespawningOrDrowning && p.ActiveGolfCartSeat.golfCart != cart;
    }

    /// <summary>
    /// Keeps current unless another targetable player is strictly closer, comparing squared
    /// distances.
    /// </summary>
    internal static PlayerInfo Nearest(GolfCartInfo cart, Vector3 position, PlayerInfo current)
    {
        PlayerInfo best = Targetable(current, cart) ? current : null;
        float bestDistance = best == null ? float.PositiveInfinity : (best.transform.position - position).sqrMagnitude;
        foreach (PlayerInfo p in EventWorld.Players())
        {
            if (!Targetable(p, cart)) continue;
            float distance = (p.transform.position - position).sqrMagnitude;
            if (distance >= bestDistance) continue;
            best = p;
            bestDistance = distance;
        }
        return best;
    }

    [HarmonyPatch(typeof(GolfCartInfo), "OnStartServer")]
    private static class Spawn
    {
        private static void Postfix(GolfCartInfo __instance) { if (active) Enroll(__instance); }
    }

    [HarmonyPatch(typeof(GolfCartInfo), "OnStopServer")]
    private static class Despawn
    {
        /// <summary>
        /// Drops the cart's records without restoring its direction, since the cart is leaving the
        /// server.
        /// </summary>
        private static void Prefix(GolfCartInfo __instance)
        {
            waterReturns.Remove(__instance); resumeDirection.Remove(__instance);
            CourseEffectNetwork.Forget(__instance);
        }
    }

    [HarmonyPatch]
    private static class CartWaterBounds
    {
        /// <summary>
        /// The bounds handler is a local function, found by Expansion.LocalFunction from the outer
        /// and inner names.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return Expansion.LocalFunction(typeof(LevelBoundsTracker),
                "OnAuthoritativeBoundsStateChanged",
                "OnServerAuthoritativeBoundsStateChanged");
        }

        private static bool Prefix(LevelBoundsTracker __instance, Entity ___asEntity)
        {
            if (___asEntity == null || !___asEntity.IsGolfCart || !LobbyWaterCleanup) return true;
            BoundsState state = __instance.AuthoritativeBoundsState;
            // Valid and leaving-valid states run the game's code; any other state removes the cart
            // and skips it.
            if (state == BoundsState.Valid || state == BoundsState.LeavingValid) return true;
            RemoveLobbyCart(___asEntity.AsGolfCart);
            return false;
        }
    }

    [HarmonyPatch]
    private static class LobbyCartWaterCheck
    {
        private static MethodBase TargetMethod()
        {
            return Expansion.LocalFunction(typeof(GolfCartInfo), "OnUpdate",
                "ServerUpdateOutOfBounds");
        }

        private static bool Prefix(GolfCartInfo __instance)
        {
            if (!LobbyWaterCleanup || __instance.AsEntity.IsDestroyed ||
                !SingletonBehaviour<BoundsManager>.HasInstance) return true;
            // Repeats the game's hazard query at the centre of mass; with no main hazard the
            // height is negative infinity, so only secondary hazards can match, and the type
            // defaults to water.
            Unity.Mathematics.float3 position =
                __instance.AsEntity.Rigidbody.worldCenterOfMass;
            float height = SingletonBehaviour<MainOutOfBoundsHazard>.HasInstance
                ? MainOutOfBoundsHazard.Height : float.NegativeInfinity;
            OutOfBoundsHazard hazardType = SingletonBehaviour<MainOutOfBoundsHazard>.HasInstance
                ? MainOutOfBoundsHazard.Type : OutOfBoundsHazard.Water;
            var hazards = BoundsManager.SecondaryOutOfBoundsHazardInstances;
            // Without created hazard data the game's check runs unchanged.
            if (!hazards.IsCreated) return true;
            OutOfBoundsHazard type;
            float hazardHeight;
            int hazardIndex;
            if (!BoundsStateExtensions.IsInOutOfBoundsHazard(
                    BoundsJobHelper.IsInOutOfBoundsHazard(ref position, ref hazards, height,
                        hazardType, out hazardHeight, out type, out hazardIndex)) ||
                type != OutOfBoundsHazard.Water) return true;  // no water
            RemoveLobbyCart(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(GolfCartInfo), "ServerDisappearOutOfBounds")]
    private static class WaterDisappearance
    {
        /// <summary>
        /// Each call to Entity.DestroyEntity, whose entity is already on the stack, becomes a push
        /// of the method's first parameter and a call to Finish(entity, reason); labels move along
        /// so jumps still land there.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo destroy = AccessTools.Method(typeof(Entity), "DestroyEntity", new Type[0]);
            foreach (CodeInstruction i in instructions)
                if (i.Calls(destroy)) { yield return new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(i); yield return CodeInstruction.Call(typeof(WaterDisappearance), "Finish"); }
                else yield return i;
        }

        private static void Finish(Entity entity, EliminationReason reason)
        {
            GolfCartInfo cart = entity.AsGolfCart;
            // Distance-chaos bounds losses anywhere, and cart out-of-bounds losses outside the
            // driving range, are deferred when CanReturn allows it.
            if ((reason == EliminationReason.LevelBoundsDuringDistanceChaos ||
                 (reason == EliminationReason.GolfCartOutOfBounds &&
                  !SingletonBehaviour<DrivingRangeManager>.HasInstance)) && CanReturn(cart))
            {
                // An existing entry keeps its first splash point and search progress.
                if (!waterReturns.ContainsKey(cart))
                {
                    Vector3 splash = entity.Rigidbody.worldCenterOfMass;
                    // The splash height is the hazard surface height from the local tracker.
                    splash.y = entity.LevelBoundsTracker.CurrentOutOfBoundsHazardWorldHeightLocalOnly;
                    waterReturns.Add(cart, new WaterReturn { Hole = GolfHoleManager.MainHole, Splash = splash });
                }
                return;   // keep the same object and its passengers
            }
            // Every other case destroys the entity at once.
            entity.DestroyEntity();
        }
    }

    [HarmonyPatch(typeof(GolfCartInfo), "ServerSetMovementSyncDirectionForAllClients")]
    private static class SeatDirection
    {
        /// <summary>
        /// Only enrolled carts are affected; __0 is the requested direction.
        /// </summary>
        private static void Prefix(GolfCartInfo __instance, ref SyncDirection __0)
        {
            if (!resumeDirection.ContainsKey(__instance)) return;
            resumeDirection[__instance] = __0;   // remember the new direction
            __0 = SyncDirection.ServerToClient;  // server keeps driving the cart
        }
    }
}
