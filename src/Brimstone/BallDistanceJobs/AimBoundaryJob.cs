/*
 * Fills one winding angle per pairing of a sampled swing-distance position with a Bezier curve, in
 * parallel. Schedule reuses the buffers of an existing estimation job; Execute splits the flat
 * index into sample and curve, and Angle halves curves recursively where the helper asks, summing
 * the pieces' angles.
 */
using System;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Splines;

namespace Brimstone.BallDistanceJobs;

internal struct AimBoundaryJob : Unity.Jobs.IJobParallelFor
{
    [Unity.Collections.ReadOnly]
    public Unity.Collections.NativeArray<UnityEngine.Splines.BezierCurve> Curves;
    [Unity.Collections.ReadOnly]
    public Unity.Collections.NativeArray<PlayerGolfer.SwingDistanceEstimation> Samples;
    [Unity.Collections.WriteOnly]
    public Unity.Collections.NativeArray<float> Angles;

    internal static JobHandle Schedule(GetBezierWindingAnglesSwingDistanceEstimationJob job, int length, int batch, JobHandle dependency)
    {
        var task = new AimBoundaryJob { Curves = job.curves, Samples = job.estimatedDistances, Angles = job.windingAnglesRad };
        return IJobParallelForExtensions.Schedule(task, length, batch, dependency);
    }

    public void Execute(int index)
    {
        // Indices run sample-major: with 4 curves, index 9 is sample 2, curve 1; the 2D position's
        // y becomes z.
        var world = Samples[index / Curves.Length].worldPosition2d;
        float3 point = new(world.x, 0f, world.y);
        var curve = Curves[index % Curves.Length];
        // Shared by reference through the recursion, this caps one pairing at 100 splits in all,
        // beside the depth limit of 16.
        var splits = 100;
        // Non-finite positions yield 0.
        Angles[index] = math.all(math.isfinite(world)) ? Angle(ref point, ref curve, 0, ref splits) : 0f;
    }

    private static float Angle(ref float3 point, ref BezierCurve curve, int depth, ref int splits)
    {
        if (depth < 16 && splits > 0 && BoundsJobHelper.DoesCurveRequiresSplittingForWindingAngle(ref point, ref curve))
        {
            CurveUtility.Split(curve, 0.5f, out BezierCurve a, out BezierCurve b);
            splits--;
            return Angle(ref point, ref b, depth + 1, ref splits) + Angle(ref point, ref a, depth + 1, ref splits);
        }
        return BoundsJobHelper.GetCurveWindingAngleRad(ref point, ref curve.P0, ref curve.P3);
    }
}
