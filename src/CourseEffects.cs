/*
 * Steers the match's chaos events through Harmony patches on GolfBall. The swing postfix arms Bank
 * state and queues Follow launches; Tick launches queued golfers once they are due. The
 * fixed-update postfix runs per-ball effects and keeps each banked ball's velocity current. The
 * collision postfix reflects a banked ball off a wall. Bank state lives in dictionaries keyed by
 * GolfBall, which Step, Wall, Despawn, End and Reset remove. The server always runs the effects; a
 * client runs them only when PredictCourse holds, and then records each step's changes for
 * BallPhysicsReplay.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HarmonyLib;
using UnityEngine;
using Mirror;

/// <summary>Host-authoritative steering for the match's live chaos events.</summary>
internal static class CourseEffects
{
    /// <summary>
    /// When true, clients run ball effects locally. When false, only the server runs them.
    /// </summary>
    internal static bool PredictCourse
        => ChaosEvents.Read(ChaosEvents.PredictedBallEffects) >= 2;

    /// <summary>
    /// The scene handle is captured at swing time, so Tick drops a launch that comes due after a
    /// scene change.
    /// </summary>
    private sealed class Flight { internal PlayerInfo Player; internal Vector3 Velocity; internal double Due; internal int Scene; }
    private static readonly List<Flight> flights = [];

    /// <summary>
    /// Holds golfer netIds already queued during the current Follow event. Each golfer launches at
    /// most once until End(Follow) or Reset.
    /// </summary>
    private static readonly HashSet<uint> launched = [];
    /// <summary>
    /// The Bank end value seen when a ball was banked. If it later differs, Step discards the stale
    /// bank.
    /// </summary>
    private static readonly Dictionary<GolfBall, float> bankDraw = [];
    internal static readonly Action<GolfBall> Unground = AccessTools.MethodDelegate<Action<GolfBall>>(
        AccessTools.Method(typeof(GolfBall), "Unground", null, null));

    /// <summary>
    /// The latest velocity of each banked ball. Wall uses it as the incoming direction.
    /// </summary>
    private static readonly Dictionary<GolfBall, Vector3> banks = [];

    internal static void CancelPendingLaunches() => flights.Clear();

    internal static void Install(Harmony h)
    {
        CourseEffectNetwork.Install(h);
        CatchBoxes.Install(h);
        LostItems.Install(h);
        h.PatchAll(typeof(Swing));
        h.PatchAll(typeof(Step));
        h.PatchAll(typeof(Wall));
        h.PatchAll(typeof(Despawn));
        h.PatchAll(typeof(BallPhysicsReplay.Replay));
        h.PatchAll(typeof(BallPhysicsReplay.Teleport));
    }

    /// <summary>
    /// Clears only the state belonging to the event that ended.
    /// </summary>
    internal static void End(ChaosEvent id)
    {
        if (id == ChaosEvent.Follow) launched.Clear();
        if (id == ChaosEvent.Bank) { banks.Clear(); bankDraw.Clear(); }
        if (id == ChaosEvent.ComingHome) ComingHome.Clear();
        if (id == ChaosEvent.WrongWay) CupArc.Clear();
    }

    internal static void Reset()
    {
        flights.Clear(); launched.Clear(); banks.Clear(); bankDraw.Clear();
        ComingHome.Clear(); CupArc.Clear();
    }

    /// <summary>Launches golfers whose follow delay has elapsed.</summary>
    internal static void Tick()
    {
        CupArc.Draw();
        // Iterating backwards lets RemoveAt run without skipping the next entry.
        for (int i = flights.Count - 1; i >= 0; i--)
        {
            Flight f = flights[i];
            if (Expansion.Now < f.Due) continue;
            flights.RemoveAt(i);
            // A launch whose scene changed, or whose golfer is no longer playing, is removed
            // without launching.
            if (f.Scene == EventWorld.SceneHandle && EventWorld.Playing(f.Player))
                CourseEffectNetwork.LaunchGolfer(f.Player, f.Velocity);
        }
    }

    internal static bool Movable(GolfBall ball)
        => !ball.IsHidden && !ball.Rigidbody.isKinematic && !ball.AsEntity.IsDestroyed
            && ball.OutOfBoundsReturnState == BallOutOfBoundsReturnState.None
            && ball.AsEntity.AsHittable.FrozenState != FrozenState.Solid;

    [HarmonyPatch(typeof(GolfBall), nameof(GolfBall.OnWasHitByGolfSwing))]
    private static class Swing
    {
        private static void Postfix(GolfBall __instance, PlayerGolfer __0)
        {
            // Shoot-or-die is notified on the server only, and only when golfers hit their own
            // ball.
            if (__instance.isServer && __0 != null && __0.OwnBall == __instance)
                ShootOrDie.Shot(__0.PlayerInfo);
            if ((!__instance.isServer && !PredictCourse) || __0 == null || !Movable(__instance)) return;
            BallEffects.Swing(__instance, __0);
            Vector3 velocity = __instance.Rigidbody.linearVelocity;
            // Speeds under 0.1 (sqrMagnitude 0.01) arm neither Bank nor Follow.
            if (velocity.sqrMagnitude < 0.01f) return;

            if (ChaosEvents.Active(ChaosEvent.Bank))
            {
                banks[__instance] = velocity;
                bankDraw[__instance] = ChaosEvents.End(ChaosEvent.Bank);
            }

            // Follow is queued only by the server, and only for the first swing of each golfer.
            if (!__instance.isServer || !ChaosEvents.Active(ChaosEvent.Follow) || !launched.Add(__0.netId)) return;
            EventOption option = EventCatalog.All[(int)ChaosEvent.Follow];
            // For example, if option values 2, 3 and 4 are 500, 50 and 20, Due is Now+0.5. A
            // velocity of (30,10,0) halves to (15,5,0), about 15.8, which is under the cap of 20
            // and kept.
            flights.Add(new Flight
            {
                Player = __0.PlayerInfo, Scene = EventWorld.SceneHandle,
                Due = Expansion.Now + option.Read(2) / 1000.0,
                Velocity = Vector3.ClampMagnitude(velocity * (option.Read(3) / 100f), option.Read(4))
            });
        }
    }

    [HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
    private static class Step
    {
        private static void Prefix(GolfBall __instance)
            => PersonalEquipment.ResizeBall(__instance);

        private static void Postfix(GolfBall __instance, bool ___isInHole)
        {
            BallEffects.UpdateDecoyLook(__instance);
            if (!___isInHole && __instance.isServer) CupDimensions.CheckSmallCup(__instance);
            BallAppearance.Update(__instance);
            PersonalEquipment.UpdateFlagContacts(__instance, BallAppearance.ContactShape(__instance));
            // A ball in the hole or not movable loses its bank, and on the server its ComingHome
            // state, then skips all effects.
            if (___isInHole || !Movable(__instance))
            { banks.Remove(__instance); bankDraw.Remove(__instance); if (__instance.isServer) ComingHome.Forget(__instance); return; }

            bool client = !__instance.isServer;
            bool predict = client && PredictCourse;
            Rigidbody body = __instance.Rigidbody;
            // Predicting clients snapshot velocity, position and accumulated force before the
            // effects, so Record can store what the effects changed.
            Vector3 before = predict ? body.linearVelocity : default;
            Vector3 position = predict ? body.position : default;
            Vector3 force = predict ? body.GetAccumulatedForce() : default;
            bool homing = false;

            if (__instance.isServer || ChaosEvents.Read(ChaosEvents.PredictedBallEffects) > 0f)
            {
                if (ChaosEvents.Active(ChaosEvent.Drunk)) DrunkShot.Step(__instance);
            }
            // Clients use HomeGuidance. The server runs ComingHome only while that event is
            // active.
            if (client) homing = HomeGuidance.Step(__instance);
            else if (ChaosEvents.Active(ChaosEvent.ComingHome)) ComingHome.Step(__instance);

            if (!__instance.isServer && !PredictCourse) return;
            bool impulse = BallEffects.Step(__instance);
            EventWorld.PracticeWindStep(__instance);
            // A changed Bank end means a different Bank event, so the old bank is dropped.
            if (bankDraw.TryGetValue(__instance, out float drawn) && drawn != ChaosEvents.End(ChaosEvent.Bank))
            { banks.Remove(__instance); bankDraw.Remove(__instance); }
            HoleBarrier.ShieldStep(__instance);

            if (banks.ContainsKey(__instance))
            {
                Vector3 velocity = __instance.Rigidbody.linearVelocity;
                // A bank ends once the ball is stationary and slower than 0.1.
                if (__instance.IsStationary && velocity.sqrMagnitude < 0.01f) banks.Remove(__instance);
                else banks[__instance] = velocity;
            }
            if (ChaosEvents.Active(ChaosEvent.WrongWay)) CupArc.Intercept(__instance);
            // Homing or an impulse stores absolute velocity; otherwise the velocity change is
            // stored. Position is absolute only for an impulse. Force is always a difference.
            if (predict) BallPhysicsReplay.Record(__instance, new BallPhysicsReplay.Input {
                SetVelocity = homing || impulse, Velocity = (homing || impulse) ? body.linearVelocity : body.linearVelocity - before,
                SetPosition = impulse, Position = impulse ? body.position : body.position - position,
                Force = body.GetAccumulatedForce() - force});
        }
    }

    /// <summary>Reflects a banked ball off the first wall contact it strikes head-on.</summary>
    [HarmonyPatch(typeof(GolfBall), "OnCollisionEnter")]
    private static class Wall
    {
        private static void Postfix(GolfBall __instance, Collision __0, bool ___isInHole)
        {
            BallEffects.Hit(__instance, __0, ___isInHole);
            if (!___isInHole) BallAppearance.Bounce(__instance, __0);
            if (__instance.isServer && !___isInHole && ChaosEvents.Active(ChaosEvent.ComingHome))
                ComingHome.Contact(__instance, __0);
            else if (!__instance.isServer && !___isInHole) HomeGuidance.Contact(__instance, __0);
            // Only banked, movable balls during Bank hitting a collider without a rigidbody on a
            // ball-groundable layer are reflected.
            if ((!__instance.isServer && !PredictCourse) || ___isInHole || !banks.TryGetValue(__instance, out Vector3 incoming)
                || !ChaosEvents.Active(ChaosEvent.Bank) || !Movable(__instance) || __0.rigidbody != null
                || (GameManager.LayerSettings.BallGroundableMask.value & (1 << __0.collider.gameObject.layer)) == 0) return;

            for (int i = 0; i < __0.contactCount; i++)
            {
                Vector3 normal = __0.GetContact(i).normal;
                // Contacts whose normal has a vertical part above 0.45 are floor- or ceiling-like
                // and are skipped.
                if (Mathf.Abs(normal.y) > 0.45f) continue;
                // Only contacts the ball moves into pass. Incoming (10,0,0) against normal
                // (-1,0,0) gives -10.
                if (Vector3.Dot(incoming, normal) >= -0.1f) continue;
                banks.Remove(__instance); bankDraw.Remove(__instance);
                EventOption bank = EventCatalog.All[(int)ChaosEvent.Bank];
                Unground(__instance);
                // The reflection is scaled by option value 2 as a percentage and capped at option
                // value 3.
                __instance.Rigidbody.linearVelocity = Vector3.ClampMagnitude(
                    Vector3.Reflect(incoming, normal) * (bank.Read(2) / 100f), bank.Read(3));
                if (__instance.isServer) __instance.AsEntity.PredictedRigidbody?.ServerRequestValidation();
                // Only the first qualifying contact reflects, and the bank is spent.
                break;
            }
        }
    }

    /// <summary>Removes a destroyed ball's event state.</summary>
    [HarmonyPatch(typeof(GolfBall), nameof(GolfBall.OnWillBeDestroyed))]
    private static class Despawn
    {
        /// <summary>
        /// Runs before destruction so no dictionary keeps a reference to the destroyed ball.
        /// </summary>
        private static void Prefix(GolfBall __instance)
        { banks.Remove(__instance); bankDraw.Remove(__instance);
          if (__instance.isServer) ComingHome.Forget(__instance);
          BallEffects.Forget(__instance); BallAppearance.Forget(__instance); RubberBalls.Forget(__instance); }
    }
}
