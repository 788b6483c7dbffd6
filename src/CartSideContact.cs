/*
 * Damps a cart's rebound off steep side contacts with static or kinematic geometry, keeping only
 * the SideBounce fraction of the outward speed. Collision callbacks add qualifying contacts to a
 * pending Support. A Harmony prefix on ApplyGravity then calls Step each tick to consume it before
 * gravity. Clients record each tick's Support so that resimulation replays the same damping. The
 * server also requests validation after sharp vertical rebounds, and a second patch makes
 * NeedsReconciliation report true on opposite vertical bounces.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

// Damps bounces off steep side contacts according to the configured side bounce.
[DefaultExecutionOrder(1000)]
internal sealed class CartSideContact : MonoBehaviour {
    private Rigidbody body;
    /// <summary>
    /// Holds contacts summed since the last Step, which takes the value and resets it to default.
    /// </summary>
    private Support pending;
    /// <summary>
    /// Created on clients only when the first non-empty support arrives. Once created, it saves
    /// every tick, including empty supports.
    /// </summary>
    private PredictionHistory<Support> history;
    private float previousVerticalSpeed;
    private double nextImpactValidation;

    private void Awake() {
        body = GetComponent<Rigidbody>();
    }

    // Accumulates side supports during the normal physics contact phase.
    private void OnCollisionEnter(Collision collision) {
        AccumulateSupport(collision);
    }

    // Stay collisions can continue after a missed Enter callback.
    private void OnCollisionStay(Collision collision) {
        AccumulateSupport(collision);
    }

    private void AccumulateSupport(Collision collision) {
        Rigidbody other = collision.rigidbody;
        // Only static colliders or kinematic bodies count, and nothing is collected while this
        // body is kinematic.
        if (body.isKinematic || (other != null && !other.isKinematic)) {
            return;
        }
        // A SideBounce of 1 or more keeps the whole rebound, so there is nothing to damp.
        if (FenviTec.SideBounce >= 1) {
            return;
        }
        Vector3 right = body.rotation * Vector3.right;
        Vector3 normal = Vector3.zero;
        Vector3 position = Vector3.zero;
        int count = 0;
        for (int index = 0; index < collision.contactCount; index++) {
            ContactPoint contact = collision.GetContact(index);
            // A normal must face mostly up (y at least 0.5) and lie mostly along the cart's right
            // axis (at least 0.65 either way). For example, (0.7, 0.71, 0) qualifies on a cart
            // whose right is +x, while a flat floor does not.
            if (contact.thisCollider is WheelCollider || contact.normal.y < 0.5f || Mathf.Abs(Vector3.Dot(contact.normal, right)) < 0.65f) {
                continue;
            }
            normal += contact.normal;
            position += contact.point;
            count++;
        }
        if (count == 0) {
            return;
        }
        pending.Normal += normal;
        if (other != null) {
            // Weighting by count lets Step divide the total by Count to get a per-contact average
            // velocity.
            pending.Velocity += other.GetPointVelocity(position / count) * count;
        }
        // Lets Step reject the support once the cart has moved away from it.
        pending.Position = body.position;
        pending.Count += count;
    }

    // Applies the accumulated side contact, replaying recorded contacts during resimulation.
    private void Step(double tick, GolfCartMovement cart) {
        if (cart.isServer && !BPredictionManager.IsResimulating) {
            float verticalSpeed = body.linearVelocity.y;
            if (previousVerticalSpeed < 0 && verticalSpeed > 0 && tick >= nextImpactValidation && FenviTec.ModActive) {
                float factor = CartDimensions.Factor(cart);
                // Thresholds scale with the size factor. With factor 1, a change from -0.5 to 2
                // passes all three tests, and a change from -0.1 to 2 does not.
                if (previousVerticalSpeed < -0.2f * factor && verticalSpeed > 0.2f * factor
                    && verticalSpeed - previousVerticalSpeed > 2f * factor) {
                    cart.AsEntity.PredictedRigidbody.ServerRequestValidation();
                    // Holds off further requests until 0.15 later in tick units.
                    nextImpactValidation = tick + 0.15;
                }
            }
            previousVerticalSpeed = verticalSpeed;
        }
        Support support;
        if (BPredictionManager.IsResimulating) {
            // During resimulation, only recorded supports are replayed, and ticks without a record
            // apply nothing.
            if (history == null || !history.Find(tick, out support)) {
                return;
            }
        }
        else {
            support = pending;
            pending = default;
            if (!cart.isServer) {
                if (support.Count != 0 && history == null) {
                    history = new PredictionHistory<Support>();
                }
                history?.Save(tick, Time.fixedUnscaledDeltaTime, support);
            }
        }
        if (support.Count == 0 || body.isKinematic || body.IsSleeping()) {
            return;
        }
        Vector3 normal = support.Normal.normalized;
        // Skips a support once the cart has moved over 0.15 × factor along the normal, or when the
        // averaged normal no longer lies mostly sideways.
        if (Mathf.Abs(Vector3.Dot(body.position - support.Position, normal)) > 0.15f * CartDimensions.Factor(cart)
            || Mathf.Abs(Vector3.Dot(normal, body.rotation * Vector3.right)) < 0.65f) {
            return;
        }
        float retained = FenviTec.SideBounce;
        if (retained >= 1) {
            return;
        }
        // Speed is measured relative to the touched body's average velocity, and only motion away
        // from the surface is cut. For example, retained 0.25 and normal speed 4 removes 3,
        // leaving 1.
        float normalSpeed = Vector3.Dot(body.linearVelocity - support.Velocity / support.Count, normal);
        if (normalSpeed > 0) {
            body.linearVelocity -= normal * normalSpeed * (1 - retained);
        }
        Vector3 spin = Vector3.ProjectOnPlane(body.angularVelocity, normal);
        if (spin.sqrMagnitude > 0.00001f) {
            // Damps spin off the normal axis. With retained 0, the spin left after a tick is
            // e^(-20 dt), which gives the same decay per second at any timestep.
            body.angularVelocity -= spin * ((1 - retained) * (1 - Mathf.Exp(-20 * Time.fixedDeltaTime)));
        }
    }

    // Cache structure for simulated supports.
    private struct Support {
        /// <summary>
        /// Normal and Velocity are sums over Count contacts.
        /// </summary>
        internal Vector3 Normal;
        internal Vector3 Velocity;
        internal Vector3 Position;
        internal int Count;
    }

    // Executes before gravity integrates this tick's velocity.
    [HarmonyPatch(typeof(GolfCartMovement), nameof(GolfCartMovement.ApplyGravity))]
    internal static class ContactStep {
        /// <summary>
        /// __0 is the tick argument of ApplyGravity. Carts without this component are left
        /// untouched.
        /// </summary>
        private static void Prefix(GolfCartMovement __instance, double __0) {
            if (__instance.TryGetComponent(out CartSideContact effect)) {
                effect.Step(__0, __instance);
            }
        }
    }

    // Forces reconciliation when predicted and server vertical velocities bounce in opposite directions.
    [HarmonyPatch(typeof(BPredictedRigidbody), nameof(BPredictedRigidbody.NeedsReconciliation))]
    internal static class ValidateBounce {
        /// <summary>
        /// Requires opposite signs, a gap above 2 × factor, and a smaller magnitude above 0.2 ×
        /// factor. With factor 1, predicted 3 and server -1 return true.
        /// </summary>
        private static bool OppositeBounce(BPredictedRigidbody prediction, Vector3 predicted, Vector3 server) {
            if (predicted.y * server.y >= 0 || !prediction.TryGetComponent(out GolfCartMovement cart)
                || !FenviTec.ModActive) {
                return false;
            }
            float factor = CartDimensions.Factor(cart);
            return Mathf.Abs(predicted.y - server.y) > 2f * factor && Mathf.Min(Mathf.Abs(predicted.y),
                Mathf.Abs(server.y)) > 0.2f * factor;
        }

        /// <summary>
        /// Finds the sleeping-flag comparison that ends in ldc.i4.0 and ret. It turns the ldc.i4.0
        /// into ldarg.0 and inserts, before the ret, loads of local 1's linearVelocity and the
        /// remote serverLinearVelocity, then a call to OppositeBounce, so that exit returns
        /// OppositeBounce's result. Patching throws if the pattern is absent.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
            Type snapshot = AccessTools.Inner(typeof(BPredictedRigidbody), "LocalSnapshot");
            return new CodeMatcher(code)
                .MatchForward(false,
                    new CodeMatch(OpCodes.Ldfld, AccessTools.Field(snapshot, "isSleeping")),
                    new CodeMatch(OpCodes.Ldarg_1),
                    new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(BPredictedRigidbody.RemoteSnapshot), nameof(BPredictedRigidbody.RemoteSnapshot.isSleeping))),
                    new CodeMatch(i => i.opcode.FlowControl == FlowControl.Cond_Branch),
                    new CodeMatch(OpCodes.Ldc_I4_0),
                    new CodeMatch(OpCodes.Ret))
                .ThrowIfInvalid("Cart prediction snapshot comparison missing")
                .Advance(4)
                .SetInstruction(new CodeInstruction(OpCodes.Ldarg_0))
                .Advance(1)
                .Insert(new CodeInstruction(OpCodes.Ldloc_1), new CodeInstruction(OpCodes.Ldfld,
                        AccessTools.Field(snapshot, "linearVelocity")),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(BPredictedRigidbody.RemoteSnapshot),
                        nameof(BPredictedRigidbody.RemoteSnapshot.serverLinearVelocity))),
                    CodeInstruction.Call(typeof(ValidateBounce), nameof(OppositeBounce)))
                .InstructionEnumeration();
        }
    }
}
