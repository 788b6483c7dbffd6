// Stand-in for UnityEngine: Rigidbody (pose shared with its Transform, forces integrated in Physics.Simulate), ForceMode, CollisionDetectionMode.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public class Rigidbody : Component
    {
        Vector3 velocity, spin, force, impulse, movePosition;
        Quaternion moveRotation;
        bool moving, turning, asleep;
        int calm;

        /// <summary>
        /// Pose reads and writes go straight to the Transform, so a new position shows on
        /// transform.position at once; in Unity, setting Rigidbody.position reaches the Transform
        /// only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get => velocity; set { velocity = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 angularVelocity { get => spin; set { spin = value; if (value != Vector3.zero) WakeUp(); } }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public float sleepThreshold { get; set; } = 0.005f;
        public float maxDepenetrationVelocity { get; set; } = 10f;
        /// <summary>
        /// centerOfMass and inertiaTensor keep fixed defaults here (zero and one) instead of being
        /// computed from the attached colliders as Unity does, so this point is the transform's
        /// position until centerOfMass is set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        public bool IsSleeping() => asleep;
        public void WakeUp() { asleep = false; calm = 0; }
        public void Sleep() { asleep = true; velocity = spin = Vector3.zero; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            WakeUp();
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: this.force += force * mass; break;
                case ForceMode.Impulse: impulse += force; break;
                case ForceMode.VelocityChange: impulse += force * mass; break;
            }
        }

        // Force added since the last step, impulses spread over the given step.
        public Vector3 GetAccumulatedForce(float step) => force + impulse / step;
        public Vector3 GetAccumulatedForce() => GetAccumulatedForce(Time.fixedDeltaTime);

        public void MovePosition(Vector3 position) { movePosition = position; moving = true; WakeUp(); }
        public void MoveRotation(Quaternion rotation) { moveRotation = rotation; turning = true; WakeUp(); }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(spin, worldPoint - worldCenterOfMass);

        // Sweeps this body's own solid colliders along direction; its own colliders and ignored pairs are skipped.
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var own in GetComponentsInChildren<Collider>())
            {
                if (!own.enabled || own.isTrigger || !own.Queryable || own.attachedRigidbody != this || !own.GetShape(out var s)) continue;
                bool sphere = s.Kind == ShapeKind.Sphere;
                var hits = Physics.Cast(s.Center, direction, sphere ? s.Radius : 0f, !sphere, sphere ? Vector3.zero : s.WorldHalf, maxDistance, -1, queryTriggerInteraction, false,
                    c => c.attachedRigidbody == this || Physics.GetIgnoreCollision(own, c));
                if (hits.Count > 0 && (!found || hits[0].distance < hitInfo.distance)) { hitInfo = hits[0]; found = true; }
            }
            return found;
        }

        // One fixed step: pending moves, then forces, gravity and damping into velocity, then velocity into the pose.
        internal void Step(float step)
        {
            var t = transform;
            if (moving) { t.position = movePosition; moving = false; }
            if (turning) { t.rotation = moveRotation; turning = false; }
            if (isKinematic || asleep || step <= 0f) { force = impulse = Vector3.zero; return; }
            Vector3 v = velocity + (force * step + impulse) / mass;
            if (useGravity) v += Physics.gravity * step;
            if (linearDamping > 0f) v *= 1f / (1f + step * linearDamping);
            velocity = v; force = impulse = Vector3.zero;
            t.position += v * step;
            float turn = spin.magnitude;
            if (turn > 0f) t.rotation = Quaternion.AngleAxis(turn * step * (180f / MathF.PI), spin / turn) * t.rotation;
            if (0.5f * (v.sqrMagnitude + spin.sqrMagnitude) >= sleepThreshold) calm = 0;
            else if (++calm >= 10) { asleep = true; velocity = spin = Vector3.zero; }
        }
    }
}
