// Stand-in for the physics engine's geometry: collider shapes (sphere, oriented box, flat terrain) and the query tests.
using System;

namespace UnityEngine
{
    internal enum ShapeKind { Sphere, Box, Terrain }

    internal struct Shape
    {
        public ShapeKind Kind;
        public Vector3 Center, Half;
        public Quaternion Rotation;
        public float Radius;
        public TerrainData Data;

        public static Shape Sphere(Vector3 c, float r) => new Shape { Kind = ShapeKind.Sphere, Center = c, Radius = r, Rotation = Quaternion.identity, Half = new Vector3(r, r, r) };
        public static Shape Box(Vector3 c, Quaternion q, Vector3 h) => new Shape { Kind = ShapeKind.Box, Center = c, Rotation = q, Half = Abs(h) };
        public static Shape Terrain(Vector3 origin, TerrainData data) => new Shape { Kind = ShapeKind.Terrain, Center = origin, Data = data, Rotation = Quaternion.identity };

        public static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        public static float MaxAbs(Vector3 v) => MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z)));

        // World axis-aligned half extents.
        public Vector3 WorldHalf
        {
            get
            {
                if (Kind != ShapeKind.Box) return Half;
                Vector3 a = Abs(Rotation * Vector3.right), b = Abs(Rotation * Vector3.up), c = Abs(Rotation * Vector3.forward);
                return a * Half.x + b * Half.y + c * Half.z;
            }
        }

        public Bounds Bounds
        {
            get
            {
                if (Kind != ShapeKind.Terrain) return new Bounds(Center, WorldHalf * 2f);
                Vector3 size = Data.size;
                return new Bounds(Center + new Vector3(size.x * 0.5f, 0f, size.z * 0.5f), new Vector3(size.x, 0f, size.z));
            }
        }

        // Terrain: the surface is the plane at the terrain's height; points over a hole cell have no surface.
        public bool OverSurface(Vector3 p)
        {
            Vector3 size = Data.size;
            float u = (p.x - Center.x) / size.x, v = (p.z - Center.z) / size.z;
            if (!(u >= 0f && u <= 1f && v >= 0f && v <= 1f)) return false;
            int n = Data.holesResolution;
            return !Data.IsHole(Math.Min((int)(u * n), n - 1), Math.Min((int)(v * n), n - 1));
        }

        public Vector3 Closest(Vector3 p)
        {
            switch (Kind)
            {
                case ShapeKind.Sphere:
                    Vector3 d = p - Center;
                    return d.sqrMagnitude <= Radius * Radius ? p : Center + d.normalized * Radius;
                case ShapeKind.Box:
                    Vector3 l = Quaternion.Inverse(Rotation) * (p - Center);
                    l = new Vector3(Math.Clamp(l.x, -Half.x, Half.x), Math.Clamp(l.y, -Half.y, Half.y), Math.Clamp(l.z, -Half.z, Half.z));
                    return Center + Rotation * l;
                default:
                    return p;
            }
        }

        // Ray against an axis-aligned box at the origin; tin < 0 means the ray starts inside.
        public static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float tin, out Vector3 n)
        {
            tin = float.NegativeInfinity; float tout = float.PositiveInfinity; n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < -h[i] || o[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i], s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tin) { tin = t1; n = Vector3.zero; n[i] = s; }
                tout = MathF.Min(tout, t2);
                if (tin > tout) return false;
            }
            return tout >= 0f;
        }

        // Sweeps a sphere of radius r (r = 0: a ray) or, when box is set, an axis-aligned box of half
        // extents boxHalf, from o along the unit direction d. 0: no hit, 1: hit at t, 2: overlapping at the start.
        public int Cast(Vector3 o, Vector3 d, float r, bool box, Vector3 boxHalf, out float t, out Vector3 normal, out Vector3 point)
        {
            t = 0f; normal = -d; point = Vector3.zero;
            Vector3 n;
            if (Kind == ShapeKind.Terrain)
            {
                float y0 = Center.y, lift = box ? boxHalf.y : r;
                if (o.y < y0) return 0;
                if (o.y - lift <= y0) return OverSurface(o) ? 2 : 0;
                if (d.y >= 0f) return 0;
                t = (o.y - lift - y0) / -d.y;
                Vector3 p = o + d * t;
                if (!OverSurface(p)) return 0;
                normal = Vector3.up; point = new Vector3(p.x, y0, p.z);
                return 1;
            }
            if (!box && Kind == ShapeKind.Sphere)
            {
                float rr = Radius + r;
                Vector3 m = o - Center;
                float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - rr * rr;
                if (c <= 0f) return 2;
                if (b > 0f) return 0;
                float disc = b * b - c;
                if (disc < 0f) return 0;
                t = -b - MathF.Sqrt(disc);
                normal = (o + d * t - Center).normalized;
                point = Center + normal * Radius;
                return 1;
            }
            if (!box)
            {
                Quaternion inv = Quaternion.Inverse(Rotation);
                Vector3 lo = inv * (o - Center), ld = inv * d;
                // The box is grown by r on every axis, so a sphere sweep meets a larger box with
                // sharp corners and can hit near edges and corners earlier than an exact sphere
                // cast, as in Unity, would against the rounded shape.
                if (!Slab(lo, ld, Half + new Vector3(r, r, r), out t, out n)) return 0;
                if (t < 0f) return 2;
                Vector3 lp = lo + ld * t;
                lp = new Vector3(Math.Clamp(lp.x, -Half.x, Half.x), Math.Clamp(lp.y, -Half.y, Half.y), Math.Clamp(lp.z, -Half.z, Half.z));
                normal = Rotation * n; point = Center + Rotation * lp;
                return 1;
            }
            // A box query is swept as an axis-aligned box against this shape's world axis-aligned
            // extents, so a rotated box on either side reports hits where its enclosing box
            // begins, not at its true faces as in Unity's oriented box casts.
            Vector3 h = WorldHalf;
            if (!Slab(o - Center, d, h + boxHalf, out t, out n)) return 0;
            if (t < 0f) return 2;
            Vector3 q = o + d * t - Center;
            normal = n;
            point = Center + new Vector3(Math.Clamp(q.x, -h.x, h.x), Math.Clamp(q.y, -h.y, h.y), Math.Clamp(q.z, -h.z, h.z));
            return 1;
        }

        public bool OverlapsSphere(Vector3 c, float r)
        {
            if (Kind == ShapeKind.Terrain) return c.y - r <= Center.y && OverSurface(c);
            return (Closest(c) - c).sqrMagnitude <= r * r;
        }

        public bool OverlapsCapsule(Vector3 a, Vector3 b, float r)
        {
            // The capsule is tested as n + 1 spheres about r / 2 apart from a to b, not exactly as
            // in Unity: a segment 2 long with r = 0.5 gives n = 8 and nine spheres; n is capped at
            // 64, so long capsules can miss thin shapes between samples.
            int n = Math.Clamp((int)MathF.Ceiling((b - a).magnitude / MathF.Max(r * 0.5f, 1e-4f)), 1, 64);
            for (int i = 0; i <= n; i++)
                if (OverlapsSphere(a + (b - a) * (i / (float)n), r)) return true;
            return false;
        }

        public bool OverlapsBox(Shape query)
        {
            switch (Kind)
            {
                case ShapeKind.Sphere: return (query.Closest(Center) - Center).sqrMagnitude <= Radius * Radius;
                case ShapeKind.Terrain: return query.Center.y - query.WorldHalf.y <= Center.y && OverSurface(query.Center);
                default: return Sat(query, this, out _, out _);
            }
        }

        // Separating axis test of two oriented boxes; axis points from b towards a, depth is the smallest overlap.
        public static bool Sat(Shape a, Shape b, out Vector3 axis, out float depth)
        {
            Vector3[] A = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] B = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 L = a.Center - b.Center;
            float best = float.PositiveInfinity; Vector3 bestAxis = Vector3.up;
            bool Test(Vector3 n)
            {
                if (n.sqrMagnitude < 1e-8f) return true;
                n = n.normalized;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += MathF.Abs(Vector3.Dot(A[i], n)) * a.Half[i]; rb += MathF.Abs(Vector3.Dot(B[i], n)) * b.Half[i]; }
                float dist = Vector3.Dot(L, n), overlap = ra + rb - MathF.Abs(dist);
                if (overlap < 0f) return false;
                if (overlap < best) { best = overlap; bestAxis = dist < 0f ? -n : n; }
                return true;
            }
            axis = Vector3.up; depth = 0f;
            for (int i = 0; i < 3; i++) if (!Test(A[i]) || !Test(B[i])) return false;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (!Test(Vector3.Cross(A[i], B[j]))) return false;
            axis = bestAxis; depth = best;
            return true;
        }

        // Direction and distance that move a out of b.
        public static bool Penetration(Shape a, Shape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (b.Kind == ShapeKind.Terrain || a.Kind == ShapeKind.Terrain)
            {
                bool below = b.Kind == ShapeKind.Terrain;
                Shape body = below ? a : b, ground = below ? b : a;
                if (!ground.OverSurface(body.Center)) return false;
                distance = ground.Center.y - (body.Center.y - body.WorldHalf.y);
                direction = below ? Vector3.up : Vector3.down;
            }
            else if (a.Kind == ShapeKind.Sphere && b.Kind == ShapeKind.Sphere)
            {
                Vector3 d = a.Center - b.Center;
                distance = a.Radius + b.Radius - d.magnitude;
                direction = d.sqrMagnitude > 0f ? d.normalized : Vector3.up;
            }
            else if (a.Kind == ShapeKind.Sphere || b.Kind == ShapeKind.Sphere)
            {
                bool sphereFirst = a.Kind == ShapeKind.Sphere;
                Shape s = sphereFirst ? a : b, box = sphereFirst ? b : a;
                Vector3 v = s.Center - box.Closest(s.Center);
                if (v.sqrMagnitude > 1e-12f) { distance = s.Radius - v.magnitude; direction = v.normalized; }
                else if (!Sat(Box(s.Center, Quaternion.identity, s.Half), box, out direction, out distance)) return false;
                if (!sphereFirst) direction = -direction;
            }
            else if (!Sat(a, b, out direction, out distance)) return false;
            return distance > 0f;
        }
    }
}
