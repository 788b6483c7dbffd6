using HarmonyLib;
using Mirror;
using UnityEngine;
using System.Runtime.CompilerServices;

// Remembers the velocity, position and force changes applied to a ball at each
// predicted tick and applies them again when that tick is resimulated.
static class BallPhysicsReplay {
    internal sealed class History : PredictionHistory<Input> { }

    /// <summary>
    /// Entries are held only as long as the ball object itself is reachable, so balls need no
    /// explicit cleanup here.
    /// </summary>
    static readonly ConditionalWeakTable<GolfBall, History> history = new();

    internal struct Input {
        internal Vector3 Velocity;
        internal Vector3 Position;
        internal Vector3 Force;
        internal bool SetVelocity;
        internal bool SetPosition;
    }

    /// <summary>
    /// Entries are made only when something is to be applied; an all-zero input with no history for
    /// the ball creates nothing.
    /// </summary>
    internal static void Record(GolfBall ball, Input input) {
        if (input.SetVelocity || input.SetPosition || input.Velocity != Vector3.zero
            || input.Position != Vector3.zero || input.Force != Vector3.zero) {
            history.GetOrCreateValue(ball)
                .Save(NetworkTime.predictedTime, Time.fixedUnscaledDeltaTime, input);
        }
        else if (history.TryGetValue(ball, out History record)) {
            // A bounce changes the velocity without another instant recording
            // an entry, so an old one must not survive to be replayed on top
            // of the velocity the physics produced itself.
            record.Save(NetworkTime.predictedTime, Time.fixedUnscaledDeltaTime, default);
        }
    }

    /// <summary>
    /// On clients, applies the input recorded for the resimulated tick to the
    /// ball's rigidbody, unless the ball is in the hole or cannot be moved.
    /// </summary>
    [HarmonyPatch(typeof(GolfBall), nameof(GolfBall.OnResimulateRigidbody))]
    internal static class Replay {
        /// <summary>
        /// __0 is the time of the tick being resimulated. Servers never replay.
        /// </summary>
        static void Postfix(GolfBall __instance, double __0, bool ___isInHole) {
            if (__instance.isServer || ___isInHole ||
                !history.TryGetValue(__instance, out History record) ||
                !record.Find(__0, out Input input) || !CourseEffects.Movable(__instance)) {
                return;
            }
            Rigidbody body = __instance.Rigidbody;
            // Without SetPosition or SetVelocity, Position and Velocity are offsets added to the
            // current values rather than replacements.
            if (input.SetPosition) {
                body.position = input.Position;
            }
            else if (input.Position != Vector3.zero) {
                body.position += input.Position;
            }
            if (input.SetVelocity) {
                body.linearVelocity = input.Velocity;
            }
            else if (input.Velocity != Vector3.zero) {
                body.linearVelocity += input.Velocity;
            }
            // ForceMode.Force is a continuous force, so its effect depends on the body's mass and
            // the step length.
            if (input.Force != Vector3.zero) {
                body.AddForce(input.Force, ForceMode.Force);
            }
        }
    }

    /// <summary>
    /// A teleport discards the ball's whole recorded history, so no recorded
    /// input is replayed across the jump.
    /// </summary>
    [HarmonyPatch(typeof(GolfBall), nameof(GolfBall.OnWillTeleport))]
    internal static class Teleport {
        static void Prefix(GolfBall __instance) => history.Remove(__instance);
    }
}
