// Stand-in for UnityEngine: Physics (gravity, the fixed-step Simulate, raycasts, sweeps, overlaps) and its result types.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        /// <summary>
        /// Setting direction keeps the vector as given; Unity's setter normalizes it, as the
        /// constructor here does.
        /// </summary>
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform { get { var body = rigidbody; return body != null ? body.transform : m_Collider != null ? m_Collider.transform : null; } }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static float bounceThreshold { get; set; } = 2f;
        public static float defaultContactOffset { get; set; } = 0.01f;

        /// <summary>
        /// Only GetIgnoreCollision reads this set; no query or integration step here consults it.
        /// </summary>
        static readonly HashSet<(Collider, Collider)> ignored = new();

        // One fixed step: every active rigidbody integrates its forces, gravity and velocity.
        public static void Simulate(float step)
        {
            // Bodies are only integrated: no contacts are resolved and no collision or trigger
            // messages are sent, unlike Unity's Simulate.
            foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                if (body != null && body.gameObject.activeInHierarchy) body.Step(step);
        }

        // Rigidbody poses are the transforms' own, so there is nothing left to push.
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            // Each pair is stored in both orders, so GetIgnoreCollision answers the same whichever
            // collider comes first.
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

        internal static List<(Collider collider, Shape shape)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<(Collider, Shape)>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c == null || !c.enabled || !c.Queryable || !c.gameObject.activeInHierarchy) continue;
                // UseGlobal acts as Collide here; only Ignore drops triggers, and there is no
                // global queriesHitTriggers setting to consult.
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (c.GetShape(out var s)) list.Add((c, s));
            }
            return list;
        }

        // Sorted by distance; hits overlapping the start are kept (distance 0) only when starts is set.
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, bool box, Vector3 boxHalf, float maxDistance,
            int layerMask, QueryTriggerInteraction q, bool starts, Func<Collider, bool> skip = null)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = direction.normalized;
            foreach (var (c, s) in Candidates(layerMask, q))
            {
                if (skip != null && skip(c)) continue;
                int r = s.Cast(origin, d, radius, box, boxHalf, out float t, out Vector3 normal, out Vector3 point);
                if (r == 1 && t <= maxDistance) hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = normal, point = point });
                else if (r == 2 && starts && radius + boxHalf.sqrMagnitude > 0f) hits.Add(new RaycastHit { m_Collider = c, distance = 0f, normal = -d, point = Vector3.zero });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, false, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>
        /// Hits come sorted by distance here, while Unity gives RaycastAll results in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, false, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        /// <summary>
        /// When the buffer is short, the nearest hits are the ones kept, since Cast sorts before
        /// Fill copies; Unity makes no such promise about which hits fit.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0f, false, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, false, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, false, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        /// <summary>
        /// No rotation is handed to Cast; the orientation reaches the sweep only through the half
        /// extents passed on, whereas Unity sweeps the oriented box.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(center, direction, 0f, true, Shape.Box(center, orientation, halfExtents).WorldHalf, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        static Collider[] Overlapping(int layerMask, QueryTriggerInteraction q, Func<Shape, bool> test)
        {
            var found = new List<Collider>();
            foreach (var (c, s) in Candidates(layerMask, q)) if (test(s)) found.Add(c);
            return found.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(layerMask, queryTriggerInteraction, s => s.OverlapsSphere(position, radius));

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(new List<Collider>(OverlapSphere(position, radius, layerMask, queryTriggerInteraction)), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = Shape.Box(center, orientation, halfExtents);
            return Overlapping(layerMask, queryTriggerInteraction, s => s.OverlapsBox(box));
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(new List<Collider>(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction)), results);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(layerMask, queryTriggerInteraction, s => s.OverlapsCapsule(point0, point1, radius));

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!colliderA.GetShape(positionA, rotationA, out var a) || !colliderB.GetShape(positionB, rotationB, out var b)) return false;
            if (Shape.Penetration(a, b, out direction, out distance)) return true;
            direction = Vector3.zero; distance = 0f;
            return false;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider) { this.point = point; this.normal = normal; this.thisCollider = thisCollider; }
    }

    // What a collision message receives: the other collider and body, the closing velocity and the contacts.
    public class Collision
    {
        readonly ContactPoint[] contacts;
        public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.collider = collider; this.relativeVelocity = relativeVelocity; this.contacts = contacts ?? Array.Empty<ContactPoint>();
        }
        public Collider collider { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector3 relativeVelocity { get; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    // One int, the collider's instance id, as in Unity (callers reinterpret int buffers as ColliderHit).
    public struct ColliderHit
    {
        int m_ColliderInstanceID;
        public int instanceID => m_ColliderInstanceID;
        public Collider collider
        {
            get
            {
                foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                    if (c.GetInstanceID() == m_ColliderInstanceID) return c;
                return null;
            }
        }
    }

    // A contact pair handed to contact modification; friction written per contact can be read back.
    public struct ModifiableContactPair
    {
        readonly Vector3[] normals;
        readonly float[] staticFriction, dynamicFriction;
        public ModifiableContactPair(int bodyInstanceID, int otherBodyInstanceID, Vector3[] normals, float staticFriction = 0.6f, float dynamicFriction = 0.6f)
        {
            this.bodyInstanceID = bodyInstanceID; this.otherBodyInstanceID = otherBodyInstanceID; this.normals = normals;
            this.staticFriction = Array.ConvertAll(normals, _ => staticFriction);
            this.dynamicFriction = Array.ConvertAll(normals, _ => dynamicFriction);
        }
        public int bodyInstanceID { get; }
        public int otherBodyInstanceID { get; }
        public int contactCount => normals.Length;
        public Vector3 GetNormal(int i) => normals[i];
        public float GetStaticFriction(int i) => staticFriction[i];
        public void SetStaticFriction(int i, float staticFriction) => this.staticFriction[i] = staticFriction;
        public float GetDynamicFriction(int i) => dynamicFriction[i];
        public void SetDynamicFriction(int i, float dynamicFriction) => this.dynamicFriction[i] = dynamicFriction;
    }
}
