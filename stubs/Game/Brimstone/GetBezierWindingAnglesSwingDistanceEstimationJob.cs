// Stand-in for the game: Brimstone.BallDistanceJobs.GetBezierWindingAnglesSwingDistanceEstimationJob, the job that measures how far each swing-estimate sample winds around each level-boundary curve.
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Splines;

namespace Brimstone.BallDistanceJobs
{
    public struct GetBezierWindingAnglesSwingDistanceEstimationJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<BezierCurve> curves;
        [ReadOnly] public NativeArray<PlayerGolfer.SwingDistanceEstimation> estimatedDistances;
        [WriteOnly] public NativeArray<float> windingAnglesRad;

        public void Execute(int index)
        {
            var world = estimatedDistances[index / curves.Length].worldPosition2d;
            float3 point = new float3(world.x, 0f, world.y);
            BezierCurve curve = curves[index % curves.Length];
            windingAnglesRad[index] = Angle(ref point, ref curve, 0);
        }

        static float Angle(ref float3 point, ref BezierCurve curve, int depth)
        {
            if (depth < 16 && BoundsJobHelper.DoesCurveRequiresSplittingForWindingAngle(ref point, ref curve))
            {
                CurveUtility.Split(curve, 0.5f, out BezierCurve first, out BezierCurve second);
                return Angle(ref point, ref first, depth + 1) + Angle(ref point, ref second, depth + 1);
            }
            return BoundsJobHelper.GetCurveWindingAngleRad(ref point, ref curve.P0, ref curve.P3);
        }
    }
}
