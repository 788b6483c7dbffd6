/*
 * Rescales a pooled particle burst to a requested radius and undoes its changes when the pool
 * takes the burst back. Fit attaches or reuses the component, saves the scaling mode of each child
 * particle system, switches it to hierarchy scaling and hooks Release to the pool's return event.
 * Release restores those modes and unbinds, so each pooled use binds again.
 */
using UnityEngine;

/// <summary>Resizes and restores a reused magnet radius burst.</summary>
internal sealed class MagnetShell : MonoBehaviour
{
    private const float StockRadius = 1.25f;
    private ParticleSystem[] particles;
    private ParticleSystemScalingMode[] modes;
    private bool bound;

    /// <summary>Fit a transient effect and restore pooled state on release.</summary>
    internal static MagnetShell Fit(PoolableParticleSystem effect, Vector3 center, float radius)
    {
        var shell = effect.GetComponent<MagnetShell>() ?? effect.gameObject.AddComponent<MagnetShell>();
        if (!shell.bound)
        {
            // Child systems are collected once per component and reused across later bindings.
            if (shell.particles == null)
            {
                shell.particles = effect.GetComponentsInChildren<ParticleSystem>(true);
                shell.modes = new ParticleSystemScalingMode[shell.particles.Length];
            }
            for (int i = 0; i < shell.particles.Length; ++i)
            {
                var main = shell.particles[i].main;
                shell.modes[i] = main.scalingMode;
                // Generated world-space vectors are then transformed by the parent scale.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            shell.bound = true;
            effect.ReturnedToPool += shell.Release;
        }
        shell.Resize(center, radius);
        return shell;
    }

    /// <summary>Resize only this burst's transform root.</summary>
    internal void Resize(Vector3 center, float radius)
    {
        if (!bound) return;
        var target = transform;
        target.position = center;
        // The stock burst covers 1.25 units, so a radius of 2.5 gives a scale of 2.
        float scale = radius / StockRadius;
        if (target.parent == null)
        {
            target.localScale = Vector3.one * scale;
            return;
        }

        var parent = target.parent;
        var rotation = target.localRotation;
        // Divides by the parent's world length along each local axis so that the world size still
        // matches the scale under a scaled parent. The 0.0001 floor keeps a collapsed parent axis
        // from causing a division by zero.
        target.localScale = new Vector3(
            scale / Mathf.Max(.0001f, parent.TransformVector(rotation * Vector3.right).magnitude),
            scale / Mathf.Max(.0001f, parent.TransformVector(rotation * Vector3.up).magnitude),
            scale / Mathf.Max(.0001f, parent.TransformVector(rotation * Vector3.forward).magnitude));
    }

    private void Release()
    {
        var effect = GetComponent<PoolableParticleSystem>();
        effect.ReturnedToPool -= Release;
        for (int i = 0; i < particles.Length; ++i)
            if (particles[i])
            {
                var main = particles[i].main;
                main.scalingMode = modes[i];
            }
        // Cleared so that the next Fit saves the modes and subscribes again.
        bound = false;
    }
}
