/*
 * Shifts a golf hole's terrain cut by copying its holemap pattern to a new cell offset and filling
 * the old rectangle with solid cells. Capture finds the smallest rectangle of hole cells under the
 * hole's ground collider and keeps it as the opening. TryPlace checks that a snapped target lies
 * on the same terrain, inside the holemap, clear of foreign holes and flat enough; Move then
 * stamps the opening there. Offsets are counted in holemap cells from the captured origin, and
 * current is the lower-left corner of the stamped rectangle.
 */
using UnityEngine;

/// <summary>
/// Moves the terrain hole cut around a golf hole by rewriting bounded holemap
/// regions; the heightmap stays unchanged.
/// </summary>
internal sealed class MovingCupTerrain
{
    private readonly TerrainData data;
    private readonly Terrain terrain;
    private readonly float rimOffset;
    private readonly Vector3 origin;
    private readonly Vector2Int source;
    private readonly bool[,] opening;
    /// <summary>
    /// All true and the same size as opening; GetHoles reports true for surface, so stamping this
    /// fills the whole old rectangle.
    /// </summary>
    private readonly bool[,] solid;
    private readonly Vector2 cell;
    private Vector2Int current;

    private MovingCupTerrain(Terrain terrain, Vector3 origin, Vector2Int source, bool[,] opening)
    {
        this.origin = origin;
        this.source = current = source;
        this.opening = opening;
        data = terrain.terrainData;
        this.terrain = terrain;
        // Height of the hole above the terrain surface at its origin, added back in TryPlace so a
        // moved hole sits the same distance above the ground.
        rimOffset = origin.y - terrain.transform.position.y - terrain.SampleHeight(origin);
        // World size of one holemap cell; a 500 m terrain with a holes resolution of 1000 gives
        // 0.5 m.
        cell = new Vector2(data.size.x, data.size.z) / data.holesResolution;
        solid = new bool[opening.GetLength(0), opening.GetLength(1)];
        for (int z = 0; z < solid.GetLength(0); z++)
            for (int x = 0; x < solid.GetLength(1); x++) solid[z, x] = true;
    }

    internal static MovingCupTerrain Capture(GolfHole hole)
    {
        Vector3 origin = hole.transform.position;
        Terrain terrain = TerrainManager.GetTerrainAtPoint(origin);
        if (terrain == null || hole.GroundCollider == null) return null;
        TerrainData data = terrain.terrainData;
        Bounds zone = hole.GroundCollider.bounds;
        Vector3 min = zone.min - terrain.transform.position;
        Vector3 max = zone.max - terrain.transform.position;
        int n = data.holesResolution;
        // Collider bounds are turned into holemap indices and clamped to 0..n-1.
        int x0 = Mathf.Clamp(Mathf.FloorToInt(min.x * n / data.size.x), 0, n - 1);
        int z0 = Mathf.Clamp(Mathf.FloorToInt(min.z * n / data.size.z), 0, n - 1);
        int x1 = Mathf.Clamp(Mathf.FloorToInt(max.x * n / data.size.x), 0, n - 1);
        int z1 = Mathf.Clamp(Mathf.FloorToInt(max.z * n / data.size.z), 0, n - 1);

        bool[,] search = data.GetHoles(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
        // Edges start inverted so the first hole cell found sets all four; hole cells read as
        // false.
        int left = x1 + 1, right = x0 - 1, bottom = z1 + 1, top = z0 - 1;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                if (!search[z - z0, x - x0])
                {
                    left = Mathf.Min(left, x); right = Mathf.Max(right, x);
                    bottom = Mathf.Min(bottom, z); top = Mathf.Max(top, z);
                }
        // No hole cell in the zone leaves right below left.
        if (right < left) return null;
        return new MovingCupTerrain(terrain, origin, new Vector2Int(left, bottom),
            data.GetHoles(left, bottom, right - left + 1, top - bottom + 1));
    }

    private Vector2Int Offset(Vector3 point)
    {
        // With 0.5 m cells, a point 1.3 m east of the origin gives round(2.6) = 3 cells.
        return new Vector2Int(Mathf.RoundToInt((point.x - origin.x) / cell.x),
            Mathf.RoundToInt((point.z - origin.z) / cell.y));
    }

    internal Vector3 Snap(Vector3 point)
    {
        Vector2Int offset = Offset(point);
        return new Vector3(origin.x + offset.x * cell.x, point.y,
            origin.z + offset.y * cell.y);
    }

    internal bool TryPlace(Vector3 guess, CupDimensions cup, out Vector3 point)
    {
        point = Snap(guess);
        if (TerrainManager.GetTerrainAtPoint(point) != terrain) return false;
        Vector2Int place = source + Offset(point);
        int w = opening.GetLength(1), h = opening.GetLength(0);
        // Rejects the current position and any rectangle that would run past the holemap edge.
        if (place == current || place.x < 0 || place.y < 0 ||
            place.x + w > data.holesResolution || place.y + h > data.holesResolution)
            return false;

        // Cells this cup already cuts are skipped; any other hole must be the cup's own.
        for (int z = 0; z < h; z++)
            for (int x = 0; x < w; x++)
            {
                // Position of this cell within the currently stamped cut.
                int ox = place.x + x - current.x, oz = place.y + z - current.y;
                bool common = ox >= 0 && ox < w && oz >= 0 && oz < h && !opening[oz, ox];
                if (!common && data.IsHole(place.x + x, place.y + z) &&
                    !cup.OwnsCutCell(place.x + x, place.y + z)) return false;
            }
        Vector3 local = point - terrain.transform.position;
        Vector3 normal = data.GetInterpolatedNormal(local.x / data.size.x, local.z / data.size.z);
        // Rejects slopes steeper than about 44 degrees.
        if (normal.y < .72f) return false;
        point.y = terrain.SampleHeight(point) + terrain.transform.position.y + rimOffset;
        return true;
    }

    internal void Move(Vector3 target)
    {
        // The target is rounded to whole cells exactly as TryPlace computes its place.
        Vector2Int next = source + Offset(target);
        if (next == current) return;
        // Filling before opening lets the second stamp win, so cells shared by both rectangles end
        // up open.
        data.SetHoles(current.x, current.y, solid);
        data.SetHoles(next.x, next.y, opening);
        current = next;
    }

    /// <summary>
    /// Fills the moved cut and opens the original one again; nothing changes while the cut is at
    /// its origin.
    /// </summary>
    internal void Restore() => Move(origin);
}
