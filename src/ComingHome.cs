/*
 * Golf balls are steered back at the player who owns them, and when one touches that player it
 * counts as a returned-ball hit. Start reads the tuning, and Step runs once per physics tick for
 * each ball. Step checks eligibility and the rearm delay, creates or reuses a Chase, tests for
 * contact, accelerates, leads the target, advances the phase, turns the heading and sets the
 * velocity, then publishes guidance to HomeGuidance. The chase cycles Approach, Pass, Return and
 * back to Approach. Contact handles real collisions either as hits or as wall bounces. State lives
 * in two static maps, flights keyed by ball and rearmAfter keyed by owner netId.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

internal static class ComingHome
{
        /// <summary>
        /// One Chase per ball; an entry is removed by Forget, by Hit or by Clear.
        /// </summary>
        private static Dictionary<GolfBall, Chase> flights = new Dictionary<GolfBall, Chase>();
        /// <summary>
        /// Per owner netId, the time before which a new chase cannot begin; infinity means waiting
        /// for a knockout to end.
        /// </summary>
        private static Dictionary<uint, double> rearmAfter = new Dictionary<uint, double>();
        // Pass means pass. Steering only starts on the return, so a shallow first
        // approach cannot become a hard turn just because the target drifted.
        internal enum Phase : byte { Stopped, Approach, Pass, Return }
        private sealed class Chase {
            internal PlayerInfo Owner; internal Vector3 Heading, Previous, PreviousTarget, TargetVelocity;
            internal float Speed; internal bool Armed;
            internal Phase Phase; internal float PassTime; internal int ReturnSide;
            internal double NextSync, NextGuidance, NextWallUpdate;
        }
        private static float acceleration, maxSpeed, turnRate;

        internal static void Start(EventOption option) { Clear(); acceleration = option.Read(2); maxSpeed = option.Read(3); turnRate = option.Read(4); }
        internal static void Clear() {
            if (flights.Count > 0) HomeGuidance.StopAll();
            flights.Clear(); rearmAfter.Clear();
        }
        internal static void Forget(GolfBall ball) { if (flights.Remove(ball)) HomeGuidance.Stop(ball, false); }

        internal static CapsuleCollider Target(PlayerMovement movement) {
            // Diving, then upright, then the stable hit capsule when both are disabled.
            return movement.DivingCollider.enabled ? movement.DivingCollider : movement.UprightCollider.enabled ? movement.UprightCollider : movement.HittableCollider;
        }

        internal static void Step(GolfBall ball) {
            var player = ball.Owner?.PlayerInfo;
            // Stops the chase if the owner is no longer playing, the ball is not their own ball,
            // or they are respawning or drowning.
            if (!EventWorld.Playing(player) || player.AsGolfer.OwnBall != ball || player.Movement.IsRespawningOrDrowning) { Forget(ball); return; }
            if (rearmAfter.TryGetValue(player.netId, out var until)) {
                var time = Expansion.Now;
                // Infinity lasts while the owner is knocked out. The first step after recovery, or
                // after a Hit, turns it into now + 2, so recovery at t = 10 rearms at 12. Until
                // then ShotGrace is extended by two fixed steps.
                if (player.Movement.IsKnockedOutOrRecovering) rearmAfter[player.netId] = until = double.PositiveInfinity;
                else if (double.IsPositiveInfinity(until)) rearmAfter[player.netId] = until = time + 2;
                if (time < until) { EventPhysics.ShotGrace(ball, player, time + Time.fixedDeltaTime * 2f); return; }
                rearmAfter.Remove(player.netId);
            }
            var collider = Target(player.Movement);
            if (collider == null || !collider.enabled) { Forget(ball); return; }
            var bounds = collider.bounds; var position = ball.Collider.bounds.center;
            // The aim point sits below the capsule centre by 0.45 of its half-height, so a
            // half-height of 0.9 aims 0.405 lower.
            var toward = bounds.center - Vector3.up * (bounds.extents.y * .45f) - position;
            var direct = toward.magnitude;
            if (!flights.TryGetValue(ball, out var chase) || chase.Owner != player) {
                // A new chase begins at speed 3. Within 3 m it starts unarmed in Pass, heading
                // horizontally away from the target and slightly up, so it cannot hit before
                // turning back. Farther out it starts armed in Approach, heading straight at the
                // target.
                var sideways = Vector3.ProjectOnPlane(-toward, Vector3.up).normalized; if (sideways.sqrMagnitude < .5f) sideways = player.transform.forward;
                flights[ball] = chase = new Chase { Owner = player, Speed = 3f, Previous = position, PreviousTarget = bounds.center, Armed = direct >= 3,
                    Phase = direct < 3 ? Phase.Pass : Phase.Approach, Heading = (direct < 3 ? (sideways + Vector3.up * .3f).normalized : toward.normalized) };
            }
            float dt = Time.fixedDeltaTime;
            // The contact sweep covers the path from last tick's position, which is why Previous
            // is updated only afterwards.
            if (chase.Armed && Touches(collider, bounds, chase.Previous, position, ball.Collider.bounds.extents.x, maxSpeed * dt)) { Hit(ball, chase); return; }
            chase.Previous = position; chase.Speed = Mathf.MoveTowards(chase.Speed, maxSpeed, acceleration * dt);
            var wanted = Lead(bounds.center, toward, chase.Speed, dt, ref chase.PreviousTarget, ref chase.TargetVelocity);
            var oldPhase = chase.Phase;
            // AdvancePhase returns true only on the switch from Pass to Return, and that switch
            // arms the ball.
            if (AdvancePhase(ref chase.Phase, ref chase.PassTime, ref chase.ReturnSide, chase.Heading, wanted, toward, chase.Speed, acceleration, maxSpeed, turnRate, dt)) chase.Armed = true;
            chase.Heading = Guide(chase.Phase, chase.Heading, wanted, toward, chase.Speed, turnRate, chase.ReturnSide, dt); ApplyVelocity(ball, ref chase.Heading, chase.Speed);
            // Guidance goes out on each phase change, and otherwise every 0.2 s, but only while
            // peers exist.
            if (HomeGuidance.Peers.Count > 0 && (chase.Phase != oldPhase || Time.fixedTimeAsDouble >= chase.NextGuidance)) { Publish(ball, chase); chase.NextGuidance = Time.fixedTimeAsDouble + .2; }
            if (HomeGuidance.NeedsStockUpdates && Time.fixedTimeAsDouble >= chase.NextSync) {
                ball.AsEntity.PredictedRigidbody?.ServerRequestValidation(); chase.NextSync = Time.fixedTimeAsDouble + .1; }
        }
        internal static bool AdvancePhase(ref Phase phase, ref float passTime, ref int side, Vector3 heading, Vector3 wanted, Vector3 offset,
                                           float speed, float accel, float limit, float rate, float dt) {
            // The approach counts as passed once the heading points away from the target.
            if (phase == Phase.Approach && Vector3.Dot(heading, offset) < 0) { phase = Phase.Pass; passTime = 0; }
            if (phase == Phase.Pass) {
                // nextSpeed adds a full accel to the current speed, capped at limit.
                passTime += dt; float nextSpeed = Mathf.Min(limit, speed + accel);
                // Turn back once the ball is far enough away for the return arc.
                float nextArm = Mathf.Max(3, 1.4f * nextSpeed / (Mathf.Min(rate, 110) * Mathf.Deg2Rad));
                // The pass lasts at least 0.38 s, and then ends at that distance or after 3 s.
                if (passTime >= .38f && (offset.sqrMagnitude >= nextArm * nextArm || passTime >= 3)) {
                    phase = Phase.Return; side = YawDelta(heading, wanted) >= 0 ? 1 : -1; return true;
                }
            } else if (phase == Phase.Return && Vector3.Dot(heading, wanted.normalized) > .72f) phase = Phase.Approach;
            return false;
        }
        // PlayerMovement has no network velocity. Sample the target, smooth live
        // samples, and drop huge jumps such as respawn teleports.
        internal static Vector3 Lead(Vector3 target, Vector3 offset, float speed, float dt, ref Vector3 previous, ref Vector3 velocity) {
            Vector3 sample = (target - previous) / dt; sample.y = 0; previous = target;
            // Horizontal samples above 60 m/s reset the estimate. Others blend in by dt·9, about
            // 0.18 at a 0.02 s step.
            velocity = sample.sqrMagnitude > 3600 ? Vector3.zero : Vector3.Lerp(velocity, sample, Mathf.Clamp01(dt * 9));
            // The lead time is the flight time at the current speed, capped at 0.85 s.
            return offset + velocity * Mathf.Min(.85f, offset.magnitude / speed); }
        internal static void ApplyVelocity(GolfBall ball, ref Vector3 heading, float speed) {
            if (ball.IsGrounded) {
                CourseEffects.Unground(ball);
                // A grounded ball is given at least 0.22 of upward heading so it lifts off.
                heading = new Vector3(heading.x, Mathf.Max(heading.y, .22f), heading.z).normalized;
            }
            ball.Rigidbody.linearVelocity = heading * speed; }
        private static void Publish(GolfBall ball, Chase chase, NetworkConnectionToClient peer = null) { HomeGuidance.Send(ball, chase.Phase, chase.Heading, chase.Speed, chase.ReturnSide, acceleration, maxSpeed, turnRate, chase.PassTime, peer); }
        internal static void Snapshot(NetworkConnectionToClient peer) { foreach (var flight in flights) if (flight.Key != null) Publish(flight.Key, flight.Value, peer); }
        /// <summary>
        /// Signed yaw difference in degrees, with yaw about +y taken as atan2(x, z).
        /// </summary>
        private static float YawDelta(Vector3 from, Vector3 to) { return Mathf.DeltaAngle(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg); }
        internal static Vector3 Guide(Phase phase, Vector3 heading, Vector3 wanted, Vector3 offset, float speed, float rate, int side, float dt) {
            // Pass keeps its heading unchanged, and so does a near-zero wanted direction.
            if (phase == Phase.Pass || wanted.sqrMagnitude < .0001f) return heading; wanted = wanted.normalized;
            float maxYaw = rate * dt, yaw = YawDelta(heading, wanted);
            if (phase == Phase.Return) {
                // A turn over 100° that goes against the committed side is wrapped by 360° so the
                // ball keeps turning the way it chose.
                if (Mathf.Abs(yaw) > 100 && yaw * side < 0) yaw += 360 * side;
                // Wide enough for a complete long pass, soft around the victim.
                maxYaw = Mathf.Min(rate, Mathf.Min(110, speed * Mathf.Rad2Deg / 3)) * dt;
            }
            float newYaw = Mathf.Atan2(heading.x, heading.z) + Mathf.Clamp(yaw, -maxYaw, maxYaw) * Mathf.Deg2Rad;
            // Close to the target on approach, hold elevation to avoid jitter.
            float near = Mathf.Max(2, speed * .16f);
            // Inside the near radius during Approach the pitch is frozen; otherwise it turns by
            // the same step as yaw.
            float maxPitchStep = offset.x * offset.x + offset.z * offset.z < near * near && phase == Phase.Approach ? 0 : maxYaw * Mathf.Deg2Rad;
            float pitch = Mathf.MoveTowards(Mathf.Asin(Mathf.Clamp(heading.y, -1, 1)), Mathf.Asin(Mathf.Clamp(wanted.y, -1, 1)), maxPitchStep);
            // Rebuilds a unit vector from the yaw and pitch.
            return new Vector3(Mathf.Sin(newYaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(newYaw) * Mathf.Cos(pitch));
        }
        // Sweep the ball centre along its last step and test it against the target
        // collider; the bounds check is only a quick reject. Jumps far beyond one
        // step are treated as teleports.
        private static bool Touches(Collider shape, Bounds bounds, Vector3 from, Vector3 to, float radius, float travelPerStep) {
            var travel = Vector3.Distance(from, to); if (travel > travelPerStep * 2 + 1) { from = to; travel = 0; }
            float loose = radius + travel + .02f; if (bounds.SqrDistance(to) > loose * loose) return false;
            // Samples are spaced at most one radius apart (at least 0.04), and contact means the
            // closest point is within radius + 0.02.
            int steps = Mathf.Max(1, Mathf.CeilToInt(travel / Mathf.Max(radius, .04f))); float contact = radius + .02f;
            for (int i = 0; i <= steps; i++) { var sample = Vector3.Lerp(from, to, i / (float)steps);
                if ((shape.ClosestPoint(sample) - sample).sqrMagnitude <= contact * contact) return true; }
            return false; }
        /// <summary>
        /// Only a ball still chasing its current owner reacts here.
        /// </summary>
        internal static void Contact(GolfBall ball, Collision collision) { if (!flights.TryGetValue(ball, out var flight) || flight.Owner == null || ball.Owner != flight.Owner.AsGolfer) return;
            // Wall bounces always change the heading, but they are published at most every 0.12 s.
            if (flight.Armed && collision.collider.GetComponentInParent<PlayerInfo>() == flight.Owner) Hit(ball, flight); else if (ReflectWall(collision, ref flight.Heading) && Time.fixedTimeAsDouble >= flight.NextWallUpdate) { Publish(ball, flight); flight.NextWallUpdate = Time.fixedTimeAsDouble + .12; } }
        internal static bool ReflectWall(Collision collision, ref Vector3 heading) {
            if (collision.rigidbody != null) return false; // only static geometry reflects the ball
            // Only steep surfaces with |normal.y| ≤ 0.6 that the heading moves into reflect the
            // ball, with 0.65 up added before normalising.
            for (int i = 0; i < collision.contactCount; i++) { var n = collision.GetContact(i).normal; if (Mathf.Abs(n.y) <= .6f && Vector3.Dot(heading, n) < 0) { heading = (Vector3.Reflect(heading, n) + Vector3.up * .65f).normalized; return true; } }
            return false; }
        private static void Hit(GolfBall ball, Chase chase) {
            // The infinite rearm makes Step wait for any knockout to end and then two more
            // seconds.
            flights.Remove(ball); rearmAfter[chase.Owner.netId] = double.PositiveInfinity;
            EventPhysics.ShotGrace(ball, chase.Owner, Expansion.Now + Time.fixedDeltaTime * 2f); Drop(ball); HomeGuidance.Stop(ball, true);
            ball.AsEntity.PredictedRigidbody?.ServerRequestValidation(); chase.Owner.AsEntity.AsHittable.ServerHitWithReturnedBall();
        }
        /// <summary>
        /// Stops the ball dead and wakes the rigidbody so physics takes it up again.
        /// </summary>
        internal static void Drop(GolfBall ball) { ball.Rigidbody.linearVelocity = ball.Rigidbody.angularVelocity = Vector3.zero; ball.Rigidbody.WakeUp(); }
}
