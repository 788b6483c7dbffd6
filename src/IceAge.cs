/*
 * While the ice-age event is active, the server freezes every playing golfer solid on a 0.1-second
 * unscaled schedule and records the frozen state each had before. A Harmony prefix on the
 * frozen-state setter redirects later writes for tracked players into that record, so their true
 * state is the one restored. Players who stop playing, respawn or drown are restored on the next
 * scan, and Clear restores everyone. On clients, PreserveMomentum keeps the local player's
 * velocity across the freeze callback, and ReleaseFrozenRider throws a frozen player out of a golf
 * cart with the cart's velocity.
 */
using System.Collections.Generic;

internal static class IceAge {
    /// <summary>
    /// The frozen state each tracked hittable would have without the freeze.
    /// </summary>
    static readonly Dictionary<Hittable, FrozenState> underlying = new Dictionary<Hittable, FrozenState>();
    static readonly List<Hittable> retired = new List<Hittable>();
    static double nextScan;

    internal static void FreezeGolfers() {
        nextScan = UnityEngine.Time.unscaledTimeAsDouble + 0.1;
        foreach (var player in EventWorld.Players()) {
            var hittable = player.AsHittable;
            if (hittable == null || underlying.ContainsKey(hittable)
                || player.Movement.IsRespawningOrDrowning)
                continue;
            var original = hittable.FrozenState;
            // The state must be written before the hittable is added to the map, because the
            // setter patch swallows writes for hittables that are already tracked.
            hittable.NetworkfrozenState = FrozenState.Solid;
            underlying.Add(hittable, original);
        }
        // Hittables are collected into retired rather than removed here, since removing keys while
        // enumerating them would break the loop.
        foreach (var frozen in underlying.Keys)
            if (frozen == null || !EventWorld.Playing(frozen.AsEntity.PlayerInfo)
                || frozen.AsEntity.PlayerInfo.Movement.IsRespawningOrDrowning)
                retired.Add(frozen);
        RestoreRetired();
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.NetworkfrozenState), HarmonyLib.MethodType.Setter)]
    static class PreserveOtherFreezes {
        /// <summary>
        /// Returning false skips the real setter for tracked hittables and stores the value as the
        /// one to restore.
        /// </summary>
        static bool Prefix(Hittable __instance, FrozenState __0) {
            if (!underlying.ContainsKey(__instance)) return true;
            underlying[__instance] = __0;
            return false;
        }
    }
    internal static void ServerTick() {
        if (ChaosEvents.Active(ChaosEvent.IceAge) && UnityEngine.Time.unscaledTimeAsDouble >= nextScan)
            FreezeGolfers();
    }
    internal static void Clear() {
        retired.AddRange(underlying.Keys);
        RestoreRetired();
    }
    [HarmonyLib.HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.OnLocalPlayerFrozenStateChanged))]
    static class PreserveMomentum {
        /// <summary>
        /// Velocity is captured only when the player turns solid during the event with a
        /// non-kinematic body; otherwise Body stays null and the postfix does nothing.
        /// </summary>
        static void Prefix(PlayerMovement __instance, out Motion __state) {
            __state = default;
            var player = __instance.PlayerInfo;
            if (player.AsHittable.FrozenState != FrozenState.Solid
                || !ChaosEvents.Active(ChaosEvent.IceAge))
                return;
            var body = player.AsEntity.Rigidbody;
            if (body == null || body.isKinematic) return;
            __state = new Motion { Body = body, Linear = body.linearVelocity,
                Angular = body.angularVelocity };
        }
        static void Postfix(Motion __state) {
            if (__state.Body == null || __state.Body.isKinematic) return;
            __state.Body.linearVelocity = __state.Linear;
            __state.Body.angularVelocity = __state.Angular;
        }
    }

    struct Motion { internal UnityEngine.Rigidbody Body; internal UnityEngine.Vector3 Linear, Angular; }

    static void RestoreRetired() {
        foreach (var hittable in retired) {
            var original = underlying[hittable];
            // The entry is removed first so that the following write passes through
            // PreserveOtherFreezes.
            underlying.Remove(hittable);
            if (hittable != null && Mirror.NetworkServer.active)
                hittable.NetworkfrozenState = original;
        }
        retired.Clear();
    }
    internal static void ReleaseFrozenRider() {
        if (!ChaosEvents.Active(ChaosEvent.IceAge)) return;
        var player = GameManager.LocalPlayerInfo;
        if (!EventWorld.Playing(player) || player.AsHittable.FrozenState != FrozenState.Solid) return;
        var cart = player.ActiveGolfCartSeat.golfCart;
        if (cart == null) return;
        // The velocity is sampled at the rider's position, so it includes the cart's spin.
        var velocity = cart.AsEntity.Rigidbody.GetPointVelocity(player.transform.position);
        player.ExitGolfCart(GolfCartExitType.Default);
        var body = player.AsEntity.Rigidbody;
        if (!body.isKinematic) body.linearVelocity = velocity;
    }
}
