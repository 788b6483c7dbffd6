/*
 * Keeps a client's predicted ball on its recall path between the server's fixed-rate guidance
 * updates. The server builds updates in Send, Stop and StopAll and Broadcast delivers them to
 * Peers. Receive ages each update to the present and stores it per ball. Step then advances that
 * stored state every fixed tick, and Contact bends its heading on wall hits. Install must run
 * before any update is written or read, and StartClient registers the handler that feeds Receive.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

// Exact follow-whilst-drawn for the recall phase.  The owner still predicts its ball ordinarily; these are
// fixed-rate updates from the event anchor, during which it follows instead of accumulating input
// against a stale frozen direction.
internal static class HomeGuidance
{
    /// <summary>
    /// Broadcast sends only to these connections; NeedsStockUpdates reports whether any remote
    /// connection is missing from this set.
    /// </summary>
    internal static readonly HashSet<NetworkConnectionToClient> Peers = new();
    internal static readonly HashSet<NetworkConnectionToClient> BallPredictionPeers = new();
    /// <summary>
    /// Keyed by ball netId and emptied by ClearClient or by a message whose Ball is 0.
    /// </summary>
    static readonly Dictionary<uint, Prediction> predictions = new();

    private sealed class Prediction
    {
        internal Update State;
        internal Vector3 PreviousTarget;
        internal Vector3 TargetVelocity;
        internal bool HasTarget;
        /// <summary>
        /// Extra velocity that closes the gap between the aged server position and the local
        /// rigidbody, spread over CorrectionTime seconds.
        /// </summary>
        internal Vector3 Correction;
        internal float CorrectionTime;
    }

    struct Update : NetworkMessage
    {
        internal uint Ball;
        // Zero is stopped, so a clean late join cannot inherit a stale direction into the wrong phase.
        internal ComingHome.Phase Phase;
        internal bool Drop;
        internal Vector3 Heading;
        internal float Speed;
        internal float Acceleration;
        internal float MaxSpeed;
        internal float TurnRate;
        internal float PassTime;
        internal int Side;
        internal double SentAt;
        internal Vector3 Position;
    }

    /// <summary>
    /// The host's local connection is not counted. For example, with four connections including the
    /// host and two Peers, RemoteCount is 3, so NeedsStockUpdates is true.
    /// </summary>
    static int RemoteCount => NetworkServer.connections.Count - (NetworkServer.localConnection != null ? 1 : 0);
    internal static bool NeedsStockUpdates => RemoteCount > Peers.Count;
    internal static bool NeedsStockBallUpdates => RemoteCount > BallPredictionPeers.Count;

    internal static void Install()
    {
        // Handwritten so an ended update carries only the ball and an optional drop flag.
        Writer<Update>.write = (w, m) =>
        {
            w.WriteUInt(m.Ball);
            w.WriteByte((byte)m.Phase);
            // A stopped update is only the uint and the phase byte, plus one bool when Drop is
            // set; the reader treats a missing bool as false.
            if (m.Phase == ComingHome.Phase.Stopped) {
                if (m.Drop) w.WriteBool(true);
                return;
            }
            w.WriteVector3(m.Heading);
            w.WriteFloat(m.Speed);
            w.WriteInt(m.Side);
            w.WriteFloat(m.Acceleration);
            w.WriteFloat(m.MaxSpeed);
            w.WriteFloat(m.TurnRate);
            w.WriteDouble(m.SentAt);
            w.WriteVector3(m.Position);
            w.WriteFloat(m.PassTime);
        };
        Reader<Update>.read = r => {
            var m = new Update { Ball = r.ReadUInt(), Phase = (ComingHome.Phase)r.ReadByte() };
            if (m.Phase != ComingHome.Phase.Stopped) {
                m.Heading = r.ReadVector3(); m.Speed = r.ReadFloat(); m.Side = r.ReadInt(); m.Acceleration = r.ReadFloat();
                m.MaxSpeed = r.ReadFloat(); m.TurnRate = r.ReadFloat();
                // 20 bytes is the double SentAt (8) plus the Vector3 Position (12), and 4 is the
                // PassTime float. A shorter message leaves these at zero, and SentAt 0 then skips
                // aging in Receive.
                if (r.Remaining >= 20) { m.SentAt = r.ReadDouble(); m.Position = r.ReadVector3(); }
                if (r.Remaining >= 4) m.PassTime = r.ReadFloat();
            } else if (r.Remaining > 0) m.Drop = r.ReadBool();
            return m;
        };
    }

    internal static void StartClient() => NetworkClient.RegisterHandler<Update>(Receive, true);

    internal static void ClearClient() => predictions.Clear();

    // Samples older than the current one are discarded outright.  The client continues a sample only by
    // bounded real elapsed time, so late or repeated samples cannot overshoot.
    static void Receive(Update m)
    {
        // Ball 0 is the default message sent by StopAll.
        if (m.Ball == 0) { predictions.Clear(); return; }
        if (m.Phase == ComingHome.Phase.Stopped) {
            predictions.Remove(m.Ball);
            if (m.Drop && NetworkClient.spawned.TryGetValue(m.Ball, out var dropped) && dropped.TryGetComponent(out GolfBall droppedBall) && CourseEffects.Movable(droppedBall)) ComingHome.Drop(droppedBall);
            return;
        }
        if (!predictions.TryGetValue(m.Ball, out var p)) predictions.Add(m.Ball, p = new Prediction());
        // An update whose SentAt is 0 passes this check and replaces the stored state.
        if (m.SentAt > 0 && m.SentAt < p.State.SentAt) return;
        p.Correction = Vector3.zero; p.CorrectionTime = 0;
        // An update without a timestamp is taken as it is, without aging.
        if (m.SentAt > 0 && NetworkClient.spawned.TryGetValue(m.Ball, out var identity) && identity.TryGetComponent(out GolfBall ball)) {
            // If the sample is 0.5 s old it is clamped to 0.2; a negative age becomes 0.
            var elapsed = Mathf.Clamp((float)(NetworkTime.predictedTime - m.SentAt) * Time.timeScale, 0, 0.2f);
            if (m.Phase == ComingHome.Phase.Pass) m.PassTime += elapsed;
            // With Speed 10, Acceleration 20, MaxSpeed 12 and elapsed 0.2, nextSpeed is min(12,
            // 14) = 12, and the displacement is (10 + 12) × 0.5 × 0.2 = 2.2.
            var nextSpeed = Mathf.Min(m.MaxSpeed, m.Speed + m.Acceleration * elapsed);
            // Distance covered over the elapsed time at the average of the old and new speed.
            var displacement = (m.Speed + nextSpeed) * 0.5f * elapsed;
            if (p.HasTarget && p.State.Phase == m.Phase && p.State.Side == m.Side) {
                // Within the same phase and side, turn towards the current heading and move along the average direction.
                var nextHeading = Vector3.RotateTowards(m.Heading, p.State.Heading, m.TurnRate * Mathf.Deg2Rad * elapsed, 0);
                m.Position += (m.Heading + nextHeading) * (displacement * .5f);
                m.Heading = nextHeading;
            } else m.Position += m.Heading * displacement;
            var gap = m.Position - ball.Rigidbody.position;
            p.CorrectionTime = .2f;
            // Dividing the gap by 0.2 gives the velocity that closes it in 0.2 s. For example, a 3
            // m gap needs 15 m/s, which is capped at 8 when MaxSpeed is at least 16.
            p.Correction = Vector3.ClampMagnitude(gap / p.CorrectionTime, Mathf.Min(8, m.MaxSpeed * .5f));
            m.Speed = nextSpeed;
        }
        p.State = m;
    }

    static void Broadcast(Update m)
    {
        foreach (var peer in Peers) peer.Send(m);
    }

    internal static void Stop(GolfBall ball, bool drop = false)
    {
        // Skipped for an unspawned ball, whose netId of 0 would otherwise tell every client to
        // clear all predictions.
        if (ball.netId != 0) Broadcast(new Update { Ball = ball.netId, Drop = drop });
    }

    // A disturbed, expired or corrupt referee state has no safe per-ball continuation.
    internal static void StopAll() => Broadcast(default);

    internal static void Send(GolfBall ball, ComingHome.Phase phase, Vector3 heading, float speed, int side,
        float acceleration, float maxSpeed, float turnRate, float passTime, NetworkConnectionToClient peer)
    {
        var update = new Update {
            Ball = ball.netId, Phase = phase, Heading = heading, Speed = speed, Side = side,
            Acceleration = acceleration, MaxSpeed = maxSpeed, TurnRate = turnRate, PassTime = passTime,
            SentAt = NetworkTime.predictedTime,
            Position = ball.Rigidbody.position,
        };
        // A given peer gets a single-connection update; otherwise the update goes to all Peers.
        if (peer != null) peer.Send(update);
        else Broadcast(update);
    }

    internal static void Contact(GolfBall ball, Collision collision)
    {
        // Ignored during resimulation, so replayed collisions do not reflect the stored heading
        // again.
        if (!BPredictionManager.IsResimulating && predictions.TryGetValue(ball.netId, out var p))
            ComingHome.ReflectWall(collision, ref p.State.Heading);
    }

    internal static bool Step(GolfBall ball)
    {
        // Returns false when no guidance applies to this ball this tick, and true after it has set
        // the ball's velocity.
        if (predictions.Count == 0 || !predictions.TryGetValue(ball.netId, out var p) || ball.Owner == null || !CourseEffects.Movable(ball)) return false;
        var player = ball.Owner.PlayerInfo;
        if (!EventWorld.Playing(player) || player.AsGolfer.OwnBall != ball || player.Movement.IsRespawningOrDrowning) return false;
        var target = ComingHome.Target(player.Movement);
        if (target == null || !target.enabled) return false;
        var bounds = target.bounds;
        // Seeds the previous target centre so the first Lead call starts from the current position
        // rather than the origin.
        if (!p.HasTarget) { p.PreviousTarget = bounds.center; p.HasTarget = true; }
        ref var state = ref p.State;
        var delta = Time.fixedDeltaTime;
        state.Speed = Mathf.MoveTowards(state.Speed, state.MaxSpeed, state.Acceleration * delta);
        // Aims 45% of the target's half-height below its centre, measured from the ball collider's
        // centre.
        var aim = bounds.center - Vector3.up * (bounds.extents.y * .45f) - ball.Collider.bounds.center;
        var lead = ComingHome.Lead(bounds.center, aim, state.Speed, delta, ref p.PreviousTarget, ref p.TargetVelocity);

        // The phase is advanced before Guide turns the heading, so the heading uses the new phase;
        // the velocity is applied last.
        ComingHome.AdvancePhase(ref state.Phase, ref state.PassTime, ref state.Side, state.Heading,
            lead, aim, state.Speed, state.Acceleration, state.MaxSpeed, state.TurnRate, delta);
        state.Heading = ComingHome.Guide(state.Phase, state.Heading, lead, aim, state.Speed, state.TurnRate, state.Side, delta);
        ComingHome.ApplyVelocity(ball, ref state.Heading, state.Speed);
        if (p.CorrectionTime > 0) {
            // At a delta of 0.02, each of ten ticks adds the full Correction, so the total extra
            // travel is Correction × 0.2, which equals the original gap. Only the last, shorter
            // remainder is scaled down.
            ball.Rigidbody.linearVelocity += p.Correction * Mathf.Min(1, p.CorrectionTime / delta);
            p.CorrectionTime -= delta;
        }
        return true;
    }
}
