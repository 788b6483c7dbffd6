// Stand-in for UnityEngine: Collider and its shapes (sphere, box, capsule, mesh, terrain, wheel), PhysicsMaterial and wheel settings.
using System;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = Physics.defaultContactOffset;
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual bool Queryable => true;

        // The shape in world space with the transform at the given pose (its scale stays the transform's).
        internal virtual bool GetShape(Vector3 position, Quaternion rotation, out Shape shape) { shape = default; return false; }
        internal bool GetShape(out Shape shape) => GetShape(transform.position, transform.rotation, out shape);
        internal Vector3 At(Vector3 position, Quaternion rotation, Vector3 local) => position + rotation * Vector3.Scale(local, transform.lossyScale);

        public Bounds bounds => GetShape(out var s) ? s.Bounds : new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => GetShape(out var s) ? s.Closest(position) : position;

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds; Vector3 min = b.min, max = b.max;
            return new Vector3(Math.Clamp(position.x, min.x, max.x), Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !GetShape(out var s) || ray.direction.sqrMagnitude < 1e-12f) return false;
            if (s.Cast(ray.origin, ray.direction.normalized, 0f, false, Vector3.zero, out float t, out Vector3 normal, out Vector3 point) != 1 || t > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = t, normal = normal, point = point };
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        internal override bool GetShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            shape = Shape.Sphere(At(position, rotation, center), radius * Shape.MaxAbs(transform.lossyScale));
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        internal override bool GetShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            shape = Shape.Box(At(position, rotation, center), rotation, Vector3.Scale(size * 0.5f, transform.lossyScale));
            return true;
        }
    }

    // Queried as its bounding box (radius across, height along the axis).
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }
        internal override bool GetShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            Vector3 half = new Vector3(radius, radius, radius);
            half[direction] = Math.Max(height * 0.5f, radius);
            shape = Shape.Box(At(position, rotation, center), rotation, Vector3.Scale(half, transform.lossyScale));
            return true;
        }
    }

    // Queried as the mesh's bounding box.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override bool GetShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            shape = default;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            shape = Shape.Box(At(position, rotation, b.center), rotation, Vector3.Scale(b.extents, transform.lossyScale));
            return true;
        }
    }

    // The terrain on the same GameObject, as the flat plane at its height.
    public class TerrainCollider : Collider
    {
        internal override bool GetShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            var terrain = GetComponent<Terrain>();
            shape = terrain != null && terrain.terrainData != null ? Shape.Terrain(position, terrain.terrainData) : default;
            return terrain != null && terrain.terrainData != null;
        }
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
    }

    public struct WheelFrictionCurve
    {
        public float extremumValue { get; set; }
        public float asymptoteValue { get; set; }
        public float stiffness { get; set; }
    }

    public struct WheelHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    // Holds the vehicle settings; ground contact is a downward ray over radius plus suspension travel.
    public class WheelCollider : Collider
    {
        float substepThreshold; int stepsBelow, stepsAbove;
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;
        public JointSpring suspensionSpring { get; set; } = new JointSpring { spring = 35000f, damper = 4500f };
        public bool suspensionExpansionLimited { get; set; }
        public WheelFrictionCurve forwardFriction { get; set; } = new WheelFrictionCurve { extremumValue = 1f, asymptoteValue = 0.5f, stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction { get; set; } = new WheelFrictionCurve { extremumValue = 1f, asymptoteValue = 0.75f, stiffness = 1f };
        public float wheelDampingRate { get; set; } = 0.25f;
        /// <summary>
        /// Torques and steer angle are only stored; nothing here turns them into wheel forces or
        /// steering as Unity's wheel solver does.
        /// </summary>
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        internal override bool Queryable => false;

        public float sprungMass
        {
            get
            {
                // The body's mass is split evenly over every wheel under it, whereas Unity weighs
                // each wheel's share by its position against the centre of mass.
                var body = attachedRigidbody;
                return body == null ? 0f : body.mass / Math.Max(1, body.GetComponentsInChildren<WheelCollider>().Length);
            }
        }

        public bool isGrounded => GetGroundHit(out _);

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            var body = attachedRigidbody;
            // The ray is cast from the current pose at call time, whereas Unity reports the
            // contact found in the last simulation step.
            Vector3 origin = transform.TransformPoint(center), down = -transform.up;
            float reach = (radius + suspensionDistance) * Math.Abs(transform.lossyScale.y);
            var hits = Physics.Cast(origin, down, 0f, false, Vector3.zero, reach, -1, QueryTriggerInteraction.Ignore, false,
                c => body != null && c.attachedRigidbody == body);
            if (hits.Count == 0) return false;
            hit = new WheelHit { point = hits[0].point, normal = hits[0].normal, collider = hits[0].collider };
            return true;
        }

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
            // The values are only stored; no wheel simulation here reads them.
            substepThreshold = speedThreshold; stepsBelow = stepsBelowThreshold; stepsAbove = stepsAboveThreshold;
        }

        internal override bool GetShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            shape = Shape.Sphere(At(position, rotation, center), radius * Math.Abs(transform.lossyScale.y));
            return true;
        }
    }
}
