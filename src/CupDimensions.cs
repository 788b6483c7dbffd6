using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Scales each hole by the event's size factor and cuts a matching opening in the terrain under it.
/// </summary>
internal sealed class CupDimensions : MonoBehaviour
{
    /// <summary>
    /// Read through a field accessor, once per hole in Get.
    /// </summary>
    private static readonly AccessTools.FieldRef<GolfHole, Transform> Flag = AccessTools.FieldRefAccess<GolfHole, Transform>("flag");
    /// <summary>
    /// Cups currently scaled below half size. Resize adds a cup and RestoreSize removes it under
    /// the same test, so a cup is never listed twice.
    /// </summary>
    private static readonly List<CupDimensions> smallCups = new();

    /// <summary>The hole this component belongs to.</summary>
    internal GolfHole Hole;

    /// <summary>The terrain edit taken for this hole, captured the first time a resize needs it.</summary>
    internal MovingCupTerrain TerrainOpening;

    private Vector3 nativeScale;
    private Vector3 greenScale;
    private Vector3 flagScale;
    private Transform green;
    private Transform flag;
    private bool captured;
    private GameObject apron;
    private Mesh apronMesh;
    private TerrainData edited;
    private RectInt rect;
    private bool[,] previous;
    private Bounds ground;

    /// <summary>
    /// Runs after the game's Start, so every hole gets this component and its native scales are
    /// read before any resize.
    /// </summary>
    [HarmonyPatch(typeof(GolfHole), "Start")]
    internal static class Install
    {
        private static void Postfix(GolfHole __instance) => Get(__instance);
    }

    internal static CupDimensions Get(GolfHole hole)
    {
        // Returns an existing component, so native scales are read only once and never from an
        // already scaled hole.
        if (hole.TryGetComponent(out CupDimensions dimensions)) return dimensions;
        dimensions = hole.gameObject.AddComponent<CupDimensions>();
        dimensions.Hole = hole;

        dimensions.nativeScale = hole.transform.localScale;
        var trigger = hole.GetComponentInChildren<GolfHoleGreenTrigger>(true);
        // A trigger on the hole's own transform is left out, because it could not be
        // counter-scaled apart from the hole.
        if (trigger != null && trigger.transform != hole.transform)
        {
            dimensions.green = trigger.transform;
            dimensions.greenScale = trigger.transform.localScale;
        }
        dimensions.flag = Flag(hole);
        if (dimensions.flag != null) dimensions.flagScale = dimensions.flag.localScale;

        return dimensions;
    }

    private float size = 1f;
    private float Transition = 1f;
    private double lastSizeTime = double.NaN;

    /// <summary>
    /// The size this cup should have right now, ramping toward the event's target and never narrower than any
    /// golfer's ball needs to fit.
    /// </summary>
    internal float Desired
    {
        get
        {
            // With the mod off, the clock resets so the idle time is not counted as elapsed on the
            // next activation, and the ramp snaps back to full size.
            if (!FenviTec.ModActive) { lastSizeTime = double.NaN; return Transition = 1f; }
            var live = ChaosEvents.Read(Expansion.RolledHoleSize);
            // A live value above zero wins over the configured one. Both are percentages, so 150
            // becomes a factor of 1.5.
            var target = (live > 0 ? live : ChaosRules.Value(ChaosKey.HoleSize)) * 0.01f;
            var now = Expansion.Now;
            // The first read after a reset gets zero elapsed, so the size cannot jump.
            var elapsed = double.IsNaN(lastSizeTime) ? 0 : Mathf.Max(0, (float)(now - lastSizeTime));
            lastSizeTime = now;
            // The step passed is elapsed seconds times the speed percentage, so 0.25 s at 40 gives
            // 0.1.
            Transition = SizeEvents.Approach(Transition, target, elapsed * ChaosRules.Value(ChaosKey.ScalingSpeed) * 0.01f);
            // A configured size of ten percent or less, with no live value, skips the ball-fit
            // floor.
            if (live <= 0 && target <= 0.10001f) return Transition;
            if (!SingletonBehaviour<GameManager>.HasInstance) return Transition;
            target = Transition;
            var lossy = transform.lossyScale;
            // Half of the narrower horizontal scale at a factor of one. For example, a lossy width
            // of 0.3 at size 0.5 gives 0.3.
            var mouth = 0.5f * Mathf.Min(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z)) / size;
            if (mouth <= 0f) return target;
            foreach (var info in EventWorld.Players())
            {
                var ball = info.AsGolfer?.OwnBall;
                if (ball == null || ball.IsHidden) continue;
                var belt = BallAppearance.HorizontalRadius(ball) * SizeEvents.BallClearanceMargin(ball) * 1.02f;
                // Rounded up to the next 0.05. For example, a belt of 0.11 over a mouth of 0.3 is
                // 0.367, which becomes 0.4.
                target = Mathf.Max(target, Mathf.Ceil(belt / mouth * 20f) / 20f);
            }
            return target;
        }
    }

    /// <summary>
    /// Captures this hole's terrain edit on first use rather than on Start.
    /// </summary>
    internal MovingCupTerrain Capture()
    {
        // Once taken, the edit is kept until OnDestroy restores it.
        TerrainOpening ??= MovingCupTerrain.Capture(Hole);
        return TerrainOpening;
    }

    private void LateUpdate()
    {
        // Resizing restores and re-cuts the terrain, so it runs at most twelve times a second.
        if (Time.timeAsDouble < nextSizeUpdate) return;
        nextSizeUpdate = Time.timeAsDouble + 1.0 / 12.0;
        Resize(Desired);
    }

    private double nextSizeUpdate;

    /// <summary>Restores the hole, then scales it and cuts the terrain for the given factor unless that factor is one.</summary>
    internal void Resize(float factor)
    {
        // The same factor returns early and cuts nothing again, and a hole without a ground
        // collider is never resized.
        if (Hole == null || Mathf.Approximately(size, factor) || Hole.GroundCollider == null) return;
        // The restore must come first, so the saved terrain holes are the untouched ones and the
        // ground bounds are read at native scale.
        RestoreSize();
        if (Mathf.Approximately(factor, 1f)) return;

        var position = transform.position;
        if (!captured)
        {
            // Read once, relative to the hole's position, while the hole is at native scale.
            ground = Hole.GroundCollider.bounds;
            ground.center -= position;
            captured = true;
        }

        var terrain = SingletonBehaviour<TerrainManager>.HasInstance ? TerrainManager.GetTerrainAtPoint(position) : null;
        if (terrain != null && Capture() != null) CutTerrain(terrain, position, factor);

        size = factor;
        if (size < 0.5f) smallCups.Add(this);
        // The green trigger keeps its world position and scale while the hole scales.
        var greenPosition = green != null ? green.position : default;
        transform.localScale = Vector3.Scale(nativeScale, new(size, 1f, size));
        // The flag is counter-scaled to keep its width. At size 0.5 its x and z double.
        if (flag != null) flag.localScale = Vector3.Scale(flagScale, new(1f / size, 1f, 1f / size));
        if (green != null)
        {
            green.localScale = Vector3.Scale(greenScale, new(1f / size, 1f, 1f / size));
            green.position = greenPosition;
        }
    }

    private void CutTerrain(Terrain terrain, Vector3 pos, float factor)
    {
        var data = terrain.terrainData;
        var local = pos - terrain.transform.position;
        var min = local + ground.min * factor;
        var max = local + ground.max * factor;
        // Here cellWidth is the width of one holes cell.
        var cellWidth = data.size.x / data.holesResolution;
        var cellDepth = data.size.z / data.holesResolution;
        // The edited area covers both the scaled and the native ground bounds.
        var minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(min.x, local.x + ground.min.x) / cellWidth), 0, data.holesResolution - 1);
        var minZ = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(min.z, local.z + ground.min.z) / cellDepth), 0, data.holesResolution - 1);
        // Clamped to at least one cell on each axis, so the rectangle is never empty.
        var maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(max.x, local.x + ground.max.x) / cellWidth), minX + 1, data.holesResolution);
        var maxZ = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(max.z, local.z + ground.max.z) / cellDepth), minZ + 1, data.holesResolution);

        rect = new RectInt(minX, minZ, maxX - minX, maxZ - minZ);
        // Holes arrays are indexed row first, by z then x.
        previous = data.GetHoles(minX, minZ, rect.width, rect.height);
        edited = data;
        // An all-false array marks every cell in the rectangle as a hole.
        data.SetHoles(minX, minZ, new bool[rect.height, rect.width]);

        if (apron == null)
        {
            // On the ground collider's layer, in the hole's scene but not under the hole itself.
            apron = new GameObject("Cup rim extension");
            apron.layer = Hole.GroundCollider.gameObject.layer;
            SceneManager.MoveGameObjectToScene(apron, gameObject.scene);
            apronMesh = new() { name = "Cup rim extension" };
            apron.AddComponent<MeshFilter>().sharedMesh = apronMesh;
            var drawn = apron.AddComponent<MeshRenderer>();
            var holeRenderer = Hole.GetComponentInChildren<MeshRenderer>();
            if (holeRenderer != null) drawn.sharedMaterial = holeRenderer.sharedMaterial;
            apron.AddComponent<MeshCollider>().sharedMaterial = Hole.GroundCollider.sharedMaterial;
        }
        // A strip from the scaled rim out to the edge of the cut terrain cells.
        var points = new Vector3[8];
        var sampled = new Vector2[8];
        for (var corner = 0; corner < 4; corner++)
        {
            // Corners 0 to 3 go round the rectangle, and each outer corner is the inner one plus
            // four.
            var farX = corner >= 2;
            var farZ = corner == 1 || corner == 2;
            var inner = terrain.transform.position + new Vector3(farX ? max.x : min.x, 0f, farZ ? max.z : min.z);
            var outer = terrain.transform.position + new Vector3((farX ? maxX : minX) * cellWidth, 0f, (farZ ? maxZ : minZ) * cellDepth);
            // The inner ring sits at the top of the ground bounds, and the outer ring at the
            // sampled terrain height, so the strip meets the ground.
            inner.y = pos.y + ground.max.y;
            outer.y = terrain.transform.position.y + terrain.SampleHeight(outer);
            points[corner] = inner - pos;
            points[corner + 4] = outer - pos;
            // UVs come from world x and z, so the material lines up with the surrounding course.
            sampled[corner] = new Vector2(inner.x, inner.z);
            sampled[corner + 4] = new Vector2(outer.x, outer.z);
        }
        apron.transform.position = pos;
        apronMesh.Clear();
        apronMesh.vertices = points;
        apronMesh.uv = sampled;
        // Four quads, each joining one inner edge to its outer edge with two triangles.
        apronMesh.triangles = new[] { 4, 5, 1, 4, 1, 0, 5, 6, 2, 5, 2, 1, 6, 7, 3, 6, 3, 2, 7, 4, 0, 7, 0, 3 };
        apronMesh.RecalculateNormals();
        // Assigned again after the edit, so the collider uses the new vertices.
        apron.GetComponent<MeshCollider>().sharedMesh = apronMesh;
        apron.SetActive(true);
    }

    /// <summary>
    /// True only for cells that were solid before this cup cut them.
    /// </summary>
    internal bool OwnsCutCell(int x, int z) =>
        edited != null && rect.Contains(new Vector2Int(x, z)) && previous[z - rect.y, x - rect.x];

    internal bool OwnsApron(Collider collider) => apron != null && collider.gameObject == apron;

    /// <summary>Puts the terrain back and returns the hole to its native scale.</summary>
    internal void RestoreSize()
    {
        // The saved holes go back before the references are dropped.
        if (edited != null) edited.SetHoles(rect.x, rect.y, previous);
        edited = null;
        previous = null;
        if (apron != null) apron.SetActive(false);
        // A size of one means nothing is scaled. The list removal uses the same test as the add.
        if (size == 1f) return;
        if (size < 0.5f) smallCups.Remove(this);
        var greenPosition = green != null ? green.position : default;
        transform.localScale = nativeScale;
        if (flag != null) flag.localScale = flagScale;
        if (green != null)
        {
            green.localScale = greenScale;
            green.position = greenPosition;
        }
        size = 1f;
    }

    /// <summary>
    /// How far from the cup's centre the ball's centre may be and still fit inside, from the cup's own scale.
    /// </summary>
    internal static float Clearance(GolfHole hole, GolfBall ball)
    {
        var size = hole.transform.lossyScale;
        return 0.5f * Mathf.Min(Mathf.Abs(size.x), Mathf.Abs(size.z)) - BallAppearance.HorizontalRadius(ball);
    }

    /// <summary>
    /// Reports a ball as holed when it sits inside the mouth of a cup scaled below half size.
    /// </summary>
    internal static void CheckSmallCup(GolfBall ball)
    {
        if (smallCups.Count == 0 || ball.IsHidden) return;
        var position = ball.Rigidbody.position;
        foreach (var cup in smallCups)
        {
            if (!cup.isActiveAndEnabled || !cup.Hole.isActiveAndEnabled) continue;
            var to = position - cup.transform.position;
            var mouth = Clearance(cup.Hole, ball);
            if (mouth <= 0f) continue;
            // The fit test uses horizontal distance only.
            if (to.x * to.x + to.z * to.z > mouth * mouth) continue;
            var radius = ball.Collider.bounds.extents.y;
            // The height window runs from one radius below the cup's origin to 0.035 above one
            // radius.
            if (to.y < -radius || to.y > radius + 0.035f) continue;
            cup.Hole.ServerInformFellIn(ball.AsEntity);
            // At most one cup is reported per call.
            return;
        }
    }

    private void OnDestroy()
    {
        // The terrain and scale are restored before the edit and the apron objects go. The mesh is
        // destroyed on its own because it is not an asset.
        RestoreSize();
        TerrainOpening?.Restore();
        if (apron != null) Destroy(apron);
        if (apronMesh != null) Destroy(apronMesh);
    }
}
