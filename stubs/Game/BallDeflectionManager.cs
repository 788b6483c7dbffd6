// Stand-in for the game: BallDeflectionManager, which records on the server who deflected whose ball, with a per-owner history.
using System;
using System.Collections.Generic;
using Mirror;

public class BallDeflectionManager : SingletonNetworkBehaviour<BallDeflectionManager>
{
    public struct DeflectionEvent : IEquatable<DeflectionEvent>
    {
        public uint ballNetId;
        public uint ballOwnerNetId;
        public double timestamp;

        public bool Equals(DeflectionEvent other) => ballNetId == other.ballNetId && ballOwnerNetId == other.ballOwnerNetId && timestamp == other.timestamp;
        public override bool Equals(object obj) => obj is DeflectionEvent other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(ballNetId, ballOwnerNetId, timestamp);
    }

    public double deflectionCooldown = 1.0;
    readonly SyncHashSet<DeflectionEvent> deflectionEvents = new SyncHashSet<DeflectionEvent>();
    readonly Dictionary<PlayerGolfer, HashSet<DeflectionEvent>> deflectionEventsPerBallOwner = new Dictionary<PlayerGolfer, HashSet<DeflectionEvent>>();

    public int DeflectionEventCount => deflectionEvents.Count;

    public void ServerReportDeflectionEvent(GolfBall ball)
    {
        if (ball == null || ball.Owner == null) return;
        ServerReportDeflectionEventInternal(ball, NetworkTime.time);
    }

    void ServerReportDeflectionEventInternal(GolfBall ball, double time)
    {
        PlayerGolfer owner = ball.Owner;
        if (!CanCreateDeflectionEvent()) return;
        var deflection = new DeflectionEvent { ballNetId = ball.netId, ballOwnerNetId = owner.netId, timestamp = time };
        deflectionEvents.Add(deflection);
        if (!deflectionEventsPerBallOwner.TryGetValue(owner, out HashSet<DeflectionEvent> history))
            deflectionEventsPerBallOwner[owner] = history = new HashSet<DeflectionEvent>();
        history.Add(deflection);

        // One event per owner within the cooldown.
        bool CanCreateDeflectionEvent()
        {
            if (!deflectionEventsPerBallOwner.TryGetValue(owner, out HashSet<DeflectionEvent> previous)) return true;
            foreach (DeflectionEvent entry in previous)
                if (time - entry.timestamp < deflectionCooldown) return false;
            return true;
        }
    }
}
