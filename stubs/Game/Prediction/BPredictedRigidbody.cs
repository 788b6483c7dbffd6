// Stand-in for the game: BPredictedRigidbody (client prediction of a rigidbody against server snapshots, with reconciliation) and BPredictionManager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public static class BPredictionManager
{
    public static bool IsResimulating { get; internal set; }
}

public class BPredictedRigidbody : NetworkBehaviour
{
    struct LocalSnapshot
    {
        public double timestamp;
        public Vector3 position;
        public Vector3 linearVelocity;
        public bool isSleeping;
    }

    public struct RemoteSnapshot
    {
        public double timestamp;
        public Vector3 serverPosition;
        public Vector3 serverLinearVelocity;
        public bool isSleeping;
    }

    readonly List<LocalSnapshot> history = new List<LocalSnapshot>();
    Rigidbody body;
    public float positionTolerance = 0.05f;
    public float velocityTolerance = 0.1f;
    public bool IsReconciling { get; private set; }
    public int ValidationRequests { get; private set; }
    public event Action<double> Resimulating;

    Rigidbody Body { get { if (body == null) body = GetComponent<Rigidbody>(); return body; } }

    void FixedUpdate()
    {
        if (Body == null) return;
        history.Add(new LocalSnapshot { timestamp = NetworkTime.predictedTime, position = Body.position, linearVelocity = Body.linearVelocity, isSleeping = Body.IsSleeping() });
        if (history.Count > 64) history.RemoveAt(0);
    }

    public void ServerRequestValidation() => ValidationRequests++;

    public void ClientRequestValidation() => ValidationRequests++;

    public RemoteSnapshot ServerCaptureSnapshot() => new RemoteSnapshot
    {
        timestamp = NetworkTime.time, serverPosition = Body.position, serverLinearVelocity = Body.linearVelocity, isSleeping = Body.IsSleeping(),
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool NeedsReconciliation(RemoteSnapshot remote)
    {
        int count = history.Count;
        LocalSnapshot local = count > 0 ? history[count - 1] : default;
        if (count == 0) return false;
        if ((local.position - remote.serverPosition).sqrMagnitude > positionTolerance * positionTolerance) return true;
        if ((local.linearVelocity - remote.serverLinearVelocity).sqrMagnitude > velocityTolerance * velocityTolerance) return true;
        if (local.isSleeping == remote.isSleeping) return false;
        return true;
    }

    public void ClientReceiveSnapshot(RemoteSnapshot remote)
    {
        if (!NeedsReconciliation(remote)) return;
        BeginReconcile(remote);
        int ticks = Mathf.Max(0, (int)Math.Round((NetworkTime.predictedTime - remote.timestamp) / Time.fixedDeltaTime));
        for (int i = 1; i <= ticks; i++) Resimulating?.Invoke(remote.timestamp + i * Time.fixedDeltaTime);
        EndReconcile();
    }

    void BeginReconcile(RemoteSnapshot remote)
    {
        IsReconciling = true;
        BPredictionManager.IsResimulating = true;
        Body.position = remote.serverPosition;
        Body.linearVelocity = remote.serverLinearVelocity;
        history.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void EndReconcile()
    {
        IsReconciling = false;
        BPredictionManager.IsResimulating = false;
    }
}
