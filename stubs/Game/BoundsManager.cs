// Stand-in for the game: BoundsManager (level bounds, their boundary curves and secondary out-of-bounds hazards), BoundsState, BoundsStateExtensions and BoundsJobHelper (the job-side bounds and winding-angle math).
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

public enum BoundsState { Valid, LeavingValid, OutOfLevelBounds, InOutOfBoundsHazard }

public static class BoundsStateExtensions
{
    public static bool IsInOutOfBoundsHazard(this BoundsState state) => state == BoundsState.InOutOfBoundsHazard;
}

public class BoundsManager : SingletonBehaviour<BoundsManager>
{
    public struct SecondaryOutOfBoundsHazardInstance
    {
        public float3 center;
        public float3 extents;
        public float height;
        public OutOfBoundsHazard type;
    }

    public Bounds levelBounds;
    public bool hasLevelBounds;
    NativeList<SecondaryOutOfBoundsHazardInstance> secondaryHazards = new NativeList<SecondaryOutOfBoundsHazardInstance>(Allocator.Persistent);

    public static NativeList<SecondaryOutOfBoundsHazardInstance> SecondaryOutOfBoundsHazardInstances => HasInstance ? Instance.secondaryHazards : default;

    public static void RegisterSecondaryHazard(SecondaryOutOfBoundsHazardInstance hazard) { if (HasInstance) Instance.secondaryHazards.Add(hazard); }

    public static bool TryGetLevelBounds(ref Bounds bounds)
    {
        if (!HasInstance || !Instance.hasLevelBounds) return false;
        bounds = Instance.levelBounds;
        return true;
    }

    // The level boundary as curves: the four straight edges of the level bounds (none without bounds).
    public static NativeArray<BezierCurve> GetLevelBoundaryCurves(Allocator allocator)
    {
        Bounds bounds = default;
        if (!TryGetLevelBounds(ref bounds)) return new NativeArray<BezierCurve>(0, allocator);
        Vector3 min = bounds.min, max = bounds.max;
        Vector3[] corners = { min, new Vector3(max.x, min.y, min.z), new Vector3(max.x, min.y, max.z), new Vector3(min.x, min.y, max.z) };
        var curves = new NativeArray<BezierCurve>(corners.Length, allocator);
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 a = corners[i], b = corners[(i + 1) % corners.Length];
            curves[i] = new BezierCurve(a, Vector3.Lerp(a, b, 1f / 3f), Vector3.Lerp(a, b, 2f / 3f), b);
        }
        return curves;
    }

    public static bool IsPointInLevelBoundsImmediate(Vector3 point)
    {
        Bounds bounds = default;
        return !TryGetLevelBounds(ref bounds) || bounds.Contains(point);
    }
}

public static class BoundsJobHelper
{
    public static BoundsState IsInOutOfBoundsHazard(ref float3 position, ref NativeList<BoundsManager.SecondaryOutOfBoundsHazardInstance> hazards,
        float mainHazardHeight, OutOfBoundsHazard mainHazardType, out float hazardHeight, out OutOfBoundsHazard hazardType, out int hazardIndex)
    {
        hazardHeight = mainHazardHeight;
        hazardType = mainHazardType;
        hazardIndex = -1;
        if (position.y <= mainHazardHeight) return BoundsState.InOutOfBoundsHazard;
        for (int i = 0; hazards.IsCreated && i < hazards.Length; i++)
        {
            var hazard = hazards[i];
            if (System.MathF.Abs(position.x - hazard.center.x) > hazard.extents.x || System.MathF.Abs(position.z - hazard.center.z) > hazard.extents.z || position.y > hazard.height) continue;
            hazardHeight = hazard.height;
            hazardType = hazard.type;
            hazardIndex = i;
            return BoundsState.InOutOfBoundsHazard;
        }
        return BoundsState.Valid;
    }

    // Signed angle in the horizontal plane swept from a to b as seen from the point.
    public static float GetCurveWindingAngleRad(ref float3 point, ref float3 a, ref float3 b)
    {
        float fx = a.x - point.x, fz = a.z - point.z, tx = b.x - point.x, tz = b.z - point.z;
        return System.MathF.Atan2(fx * tz - fz * tx, fx * tx + fz * tz);
    }

    // A curve needs splitting when its chord angle and its control-polygon angle disagree.
    public static bool DoesCurveRequiresSplittingForWindingAngle(ref float3 point, ref BezierCurve curve)
    {
        float chord = GetCurveWindingAngleRad(ref point, ref curve.P0, ref curve.P3);
        float polygon = GetCurveWindingAngleRad(ref point, ref curve.P0, ref curve.P1)
            + GetCurveWindingAngleRad(ref point, ref curve.P1, ref curve.P2)
            + GetCurveWindingAngleRad(ref point, ref curve.P2, ref curve.P3);
        return System.MathF.Abs(polygon - chord) > 0.01f;
    }
}
