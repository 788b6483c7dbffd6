/*
 * Runs on the server while a frozen source's enabled box collider is present and the freeze and
 * spread-ice rules are on: each physics step it finds hittables overlapping the box and spreads
 * ice from the source to each one that was not inside during the previous step. Two sets swap
 * roles every step, so a target that stays inside is affected once on entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class ChaosIceContact : MonoBehaviour
{
    internal Hittable Source;
    internal BoxCollider Box;
    private Collider[] hits = new Collider[16];
    private HashSet<Hittable> previous = new(), current = new();

    private void OnDisable()
    {
        previous.Clear(); current.Clear();
    }

    private void FixedUpdate()
    {
        if (!Mirror.NetworkServer.active
            || !ChaosRules.Configured(ChaosKey.Freeze)
            || ChaosRules.Value(ChaosKey.SpreadIce) == 0
            || Source == null
            || Source.FrozenState != FrozenState.Frozen
            || Box == null || Box.enabled == false) return;
        var tr = Box.transform;
        var half = Vector3.Scale(Box.size, tr.lossyScale) * .5f;
        var center = tr.TransformPoint(Box.center);
        // A full buffer may mean results were cut off, so the buffer doubles and the query reruns
        // (16, 32, 64…) until it comes back with room to spare.
        int count; while ((count = Physics.OverlapBoxNonAlloc(center, half,
            hits, tr.rotation, GameManager.LayerSettings.FreezeBombHittablesMask,
            QueryTriggerInteraction.Collide)) == hits.Length)
            Array.Resize(ref hits, hits.Length * 2);
        for (var i = 0; i < count; i++)
        {
            var target = hits[i].GetComponentInParent<Hittable>();
            // current.Add also drops a second collider of the same target within one step.
            if (target != null && target != Source && current.Add(target)
                && !previous.Contains(target))
                ChaosGameplay.SpreadIce(Source, target, center);
            hits[i] = null;
        }
        // The old set is emptied and becomes next step's working set, so neither set is
        // reallocated.
        previous.Clear();
        var swap = previous; previous = current; current = swap;
    }
}
