// Stand-in for UnityEngine.Splines: BezierCurve and CurveUtility.Split (de Casteljau).
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public struct BezierCurve
    {
        public float3 P0, P1, P2, P3;
        public BezierCurve(float3 p0, float3 p1, float3 p2, float3 p3) { P0 = p0; P1 = p1; P2 = p2; P3 = p3; }
    }

    public static class CurveUtility
    {
        public static void Split(BezierCurve curve, float t, out BezierCurve left, out BezierCurve right)
        {
            static float3 L(float3 a, float3 b, float t) => a + (b - a) * t;
            float3 a = L(curve.P0, curve.P1, t), b = L(curve.P1, curve.P2, t), c = L(curve.P2, curve.P3, t);
            float3 d = L(a, b, t), e = L(b, c, t), m = L(d, e, t);
            left = new BezierCurve(curve.P0, a, d, m);
            right = new BezierCurve(m, e, c, curve.P3);
        }
    }
}
