/*
 * A railgun afterglow is drawn as a wide translucent blue halo and a narrow near-white core
 * between two points. Both lines thin linearly to nothing over the given seconds. The object then
 * destroys itself, or sooner if the BeamFade rule is no longer configured.
 */
using UnityEngine;

internal sealed class RailAfterglow : MonoBehaviour
{
    private static Material material;
    private LineRenderer halo;
    private LineRenderer core;
    private float startTime;
    private float duration;
    private float diameter;

    internal static void Draw(Vector3 from, Vector3 to, float radius, float seconds)
    {
        // Segments shorter than about 0.03 units are not drawn.
        if ((to - from).sqrMagnitude < 0.001f) return;
        if (material == null)
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // Without either shader nothing is drawn, and the material stays unset, so the lookup
            // is retried next time.
            if (shader == null) return;
            material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }
        var shot = new GameObject("Railgun afterglow").AddComponent<RailAfterglow>();
        shot.startTime = Time.time;
        shot.duration = seconds;
        // The width is floored at 0.25: radius 0.05 gives 0.25, and radius 0.5 gives 1.
        shot.diameter = Mathf.Max(0.25f, 2f * radius);
        shot.halo = Line(shot.transform, from, to, new Color(0.13f, 0.70f, 1f, 0.52f));
        shot.core = Line(shot.transform, from, to, new Color(0.85f, 1f, 1f, 1f));
        // The initial width is set now, so the first frame before Update is not drawn at the line
        // default.
        shot.Fade(1f);
    }

    private static LineRenderer Line(Transform parent, Vector3 from, Vector3 to, Color color)
    {
        var line = new GameObject("Beam").AddComponent<LineRenderer>();
        line.transform.SetParent(parent, false);
        line.sharedMaterial = material;
        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startColor = line.endColor = color;
        line.numCapVertices = 6;
        return line;
    }

    private void Fade(float remaining)
    {
        halo.widthMultiplier = diameter * remaining;
        core.widthMultiplier = diameter * 0.32f * remaining;
    }

    private void Update()
    {
        // The fraction left falls linearly: for a 2 s glow, 0.5 s elapsed gives 0.75.
        float remaining = 1f - (Time.time - startTime) / duration;
        if (remaining <= 0f || !ChaosRules.Configured(ChaosKey.BeamFade)) { Destroy(gameObject); return; }
        Fade(remaining);
    }
}
