/*
 * Shows and enforces the WrongWay arc shield around the cup. On clients, Draw keeps a mesh arc
 * centred on the cup and turning with time. Intercept tests a ball's next physics step against the
 * same arc and, when it crosses, pushes the ball back out. Both take the heading from Heading, and
 * option 2 gives the arc's width in degrees.
 */
using System;
using UnityEngine;

static class CupArc
{
    const float Radius = 1.5f;
    const float Height = .65f;
    const int Segments = 32;
    static GameObject field;
    static Mesh mesh;
    static Material material;
    static int drawnAngle;

    /// <summary>
    /// One full turn every option-3 time units. With a period of 8 and a time of 10, 2 * 360 / 8 =
    /// 90 degrees.
    /// </summary>
    static float Heading(EventOption option)
    {
        return (float)(Expansion.Now % option.Read(3)) * 360 / option.Read(3);
    }

    internal static void Clear()
    {
        if (field != null) UnityEngine.Object.Destroy(field);
        if (mesh != null) UnityEngine.Object.Destroy(mesh);
        if (material != null) UnityEngine.Object.Destroy(material);
        field = null;
        mesh = null;
        material = null;
        drawnAngle = 0;
    }

    internal static void Draw()
    {
        // Tears the mesh down whenever the client is not running or the event has ended.
        if (!Mirror.NetworkClient.active || !ChaosEvents.Active(ChaosEvent.WrongWay))
        {
            if (field != null || mesh != null)
                Clear();
            return;
        }
        EventOption option = EventCatalog.All[(int)ChaosEvent.WrongWay];
        if (field == null)
        {
            Clear();
            // Falls back to a URP particle shader; with neither shader found, nothing is drawn
            // this call.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
                return;
            field = new GameObject("Wrong Way Round");
            mesh = new()
            {
                name = "Magnetic cup shield"
            };
            material = new Material(shader);
            field.AddComponent<MeshFilter>().sharedMesh = mesh;
            field.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        int degrees = option.Read(2);
        // The mesh is rebuilt only when the configured width changes; the position and turn are
        // updated every call.
        if (drawnAngle != degrees)
            Build(degrees);
        field.transform.SetPositionAndRotation(EventWorld.Cup, Quaternion.Euler(0, Heading(option), 0));
    }

    static void Build(int degrees)
    {
        Vector3[] vertices = new Vector3[(Segments + 1) * 4];
        Color[] colours = new Color[vertices.Length];
        int[] triangles = new int[Segments * 3 * 12];
        int at = 0;
        for (int segment = 0; segment <= Segments; segment++)
        {
            // The arc is centred on +z. At 90 degrees, segment 0 sits at -45 and segment 32 at
            // +45, using the same sin/cos convention as CrossesShield.
            float angle = (segment / (float)Segments - .5f) * degrees * Mathf.Deg2Rad;
            Vector3 ring = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * Radius;
            int index = segment * 4;
            vertices[index] = ring;
            vertices[index + 1] = ring + Vector3.up * .055f;
            vertices[index + 2] = ring + Vector3.up * .595f;
            vertices[index + 3] = ring + Vector3.up * Height;
            // The bottom and top rows are bright and nearly opaque; the two inner rows are faint,
            // giving a glowing rim.
            colours[index] = colours[index + 3] = new Color(.55f, 1, 1, .95f);
            colours[index + 1] = colours[index + 2] = new Color(.1f, .72f, 1, .38f);
            if (segment == Segments) continue;
            for (int band = 0; band < 3; band++)
            {
                int lowerHere = index + band;
                int upperHere = lowerHere + 1;
                int lowerNext = lowerHere + 4;
                int upperNext = upperHere + 4;
                // Each band gets a quad in one winding and again in the reverse, so the arc is
                // visible from both sides. 32 segments of 3 bands with 12 indices fill all 1152
                // slots.
                triangles[at++] = lowerHere;
                triangles[at++] = upperHere;
                triangles[at++] = lowerNext;
                triangles[at++] = lowerNext;
                triangles[at++] = upperHere;
                triangles[at++] = upperNext;
                triangles[at++] = lowerNext;
                triangles[at++] = upperHere;
                triangles[at++] = lowerHere;
                triangles[at++] = upperNext;
                triangles[at++] = upperHere;
                triangles[at++] = lowerNext;
            }
        }
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.colors = colours;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        drawnAngle = degrees;
    }

    /// <summary>
    /// Intersects the horizontal step with the circle of radius 1.5 (radius squared 2.25) using the
    /// half-b quadratic. It reports a hit only for an inward crossing within this step, between -.5
    /// and .72 in height, inside the arc's half-width of the heading.
    /// </summary>
    internal static bool CrossesShield(Vector3 offset, Vector3 step, float heading, float degrees, out Vector3 hit)
    {
        hit = default;
        Vector2 origin = new(offset.x, offset.z);
        Vector2 motion = new(step.x, step.z);
        float a = motion.sqrMagnitude;
        float b = Vector2.Dot(origin, motion);
        // Rejects zero motion, motion moving away from the cup (b not negative), and balls already
        // inside the circle.
        if (a < .0000001f || b >= 0 || origin.sqrMagnitude - 2.25f < 0)
            return false;
        float discriminant = b * b - a * (origin.sqrMagnitude - 2.25f);
        if (discriminant < 0) return false;
        // The smaller root is the first entry into the circle; 0 to 1 means it happens during this
        // step.
        float fraction = (-b - Mathf.Sqrt(discriminant)) / a;
        if (fraction < 0 || fraction > 1) return false;
        hit = offset + fraction * step;
        if (hit.y < -.5f || hit.y > .72f) return false;
        // Atan2(x, z) measures from +z, matching the angles the mesh is built with.
        float angle = Mathf.Atan2(hit.x, hit.z) * Mathf.Rad2Deg;
        return Mathf.Abs(Mathf.DeltaAngle(angle, heading)) <= degrees * .5f;
    }

    internal static void Intercept(GolfBall ball)
    {
        Vector3 cup = EventWorld.Cup;
        Rigidbody body = ball.Rigidbody;
        EventOption option = EventCatalog.All[(int)ChaosEvent.WrongWay];
        if (!CrossesShield(body.position - cup, body.linearVelocity * Time.fixedDeltaTime, Heading(option), option.Read(2), out Vector3 hit))
            return;
        // The ball is put 0.04 outside the ring. Its radial velocity is removed, and option 4 sets
        // its outward speed.
        Vector3 side = new Vector3(hit.x, 0, hit.z).normalized;
        CourseEffects.Unground(ball);
        body.WakeUp();
        body.position = cup + hit + side * .04f;
        body.linearVelocity = Vector3.ProjectOnPlane(body.linearVelocity, side) + side * option.Read(4);
        if (ball.isServer)
            ball.AsEntity.PredictedRigidbody?.ServerRequestValidation();
    }
}
