/*
 * Runs a version handshake and a few custom Mirror messages. Clients report ball knockouts, send
 * their aim and receive score popups and teleport requests, while the server checks each sender
 * before acting. Install must register the serializers first, then Server or Client registers the
 * handlers, Tick is called every frame, and Disconnect and Clear drop per-connection and session
 * state. The static collections are shared by the host's server and client sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

// The v4.0.0 messages: the ball crediting the player whose shot launched it,
// every player's aim while the Drone is airborne, and the scoreboard and
// teleport messages. Clients decide nothing: the server handlers validate the
// sender and draw the reward.
internal static class ExpansionNetwork {
    /// <summary>
    /// Knockout report from a client. Draw must equal the server's own
    /// ChaosEvents.End(ChaosEvent.Doge) result, or the report is dropped.
    /// </summary>
    internal struct BallKO : NetworkMessage { public uint Ball, Shooter; public float Draw; }
    internal struct Hello : NetworkMessage { public string Version; }
    internal struct Look : NetworkMessage { public uint Player; public Vector3 Direction; }
    internal struct Notice : NetworkMessage { public ulong Player; public int Points; public string Reason; }
    internal struct Relocate : NetworkMessage { public Vector3 Point; public bool ToBall; public Quaternion? Facing; }
    /// <summary>
    /// The connection the last Hello went out on; when it changes, the client sends Hello again.
    /// </summary>
    private static NetworkConnectionToServer sent;
    private static bool accepted;
    /// <summary>
    /// sentAt starts the client's 15 s reply timeout, nextLook throttles aim messages, and
    /// nextCheck limits the server's unverified-connection scan to once a second.
    /// </summary>
    private static double sentAt, nextLook, nextCheck;
    /// <summary>
    /// When an authenticated but unverified connection was first seen; after 20 s it is
    /// disconnected.
    /// </summary>
    private static readonly Dictionary<NetworkConnectionToClient, double> waiting = new();
    /// <summary>
    /// Player adds held back until Hello arrives, with the manager needed to replay them.
    /// </summary>
    private static readonly Dictionary<NetworkConnectionToClient, BNetworkManager> joining = new();
    private static readonly HashSet<NetworkConnectionToClient> verified = new();
    /// <summary>
    /// Latest aim per player netId, used by Aim.
    /// </summary>
    private static readonly Dictionary<uint, Vector3> directions = new();
    private static readonly Action<PlayerInfo, string, bool> Popup
        = AccessTools.MethodDelegate<Action<PlayerInfo, string, bool>>(
            AccessTools.Method(typeof(PlayerInfo), "PopUpText"));
    private static readonly Func<PlayerInfo, bool> CanPopUp
        = AccessTools.MethodDelegate<Func<PlayerInfo, bool>>(
            Expansion.LocalFunction(typeof(PlayerInfo), "PopUpInternal", "CanPopUp"));
    /// <summary>
    /// Each notice keeps the CourseManager current when it was queued, so it is dropped if the
    /// course changes before it can be shown.
    /// </summary>
    private static readonly List<(CourseManager Manager, Notice Value)> pendingScores = new();

    // A player joins only once its client has answered the version handshake.
    [HarmonyPatch(typeof(BNetworkManager), "OnServerAddPlayer")]
    internal static class RequireVersion {
        /// <summary>
        /// The host's own connection and verified ones go through. Any other connection is
        /// remembered and the original add is skipped; the Hello handler replays it.
        /// </summary>
        private static bool Prefix(BNetworkManager __instance, NetworkConnectionToClient __0) {
            if (ReferenceEquals(__0, NetworkServer.localConnection) || verified.Contains(__0)) return true;
            joining[__0] = __instance;
            return false;
        }
    }

    /// <summary>
    /// A client that was not accepted sends nothing, so its knockouts are not scored.
    /// </summary>
    internal static void BallKnockout(PlayerInfo victim, PlayerInfo shooter, GolfBall ball) {
        if (NetworkServer.active) {
            MatchScores.Record(victim.netId, shooter.netId, false);
        } else if (accepted) {
            NetworkClient.Send(new BallKO {
                Ball = ball.netId, Shooter = shooter.netId, Draw = ChaosEvents.End(ChaosEvent.Doge)
            });
        }
    }

    /// <summary>
    /// Each Writer and Reader is paired field for field and must be in place before any of these
    /// messages is sent or received.
    /// </summary>
    internal static void Install() {
        BallEffects.Install();
        Writer<BallKO>.write = (w, m) => {
            w.WriteUInt(m.Ball); w.WriteUInt(m.Shooter); w.WriteFloat(m.Draw); };
        Reader<BallKO>.read = r => new BallKO {
            Ball = r.ReadUInt(), Shooter = r.ReadUInt(), Draw = r.ReadFloat() };
        Writer<Hello>.write = (w, m) => w.WriteString(m.Version);
        Reader<Hello>.read = r => new Hello { Version = r.ReadString() };
        Writer<Notice>.write = (w, m) => { w.WriteULong(m.Player); w.WriteInt(m.Points); w.WriteString(m.Reason); };
        Reader<Notice>.read = r => new Notice {
            Player = r.ReadULong(), Points = r.ReadInt(), Reason = r.ReadString() };
        Writer<Look>.write = (w, m) => { w.WriteUInt(m.Player); w.WriteVector3(m.Direction); };
        Reader<Look>.read = r => new Look { Player = r.ReadUInt(), Direction = r.ReadVector3() };
        // Facing is written only when present, and the reader spots it by leftover bytes, so it
        // must stay the last field.
        Writer<Relocate>.write = (w, m) => {
            w.WriteVector3(m.Point); w.WriteBool(m.ToBall);
            if (m.Facing.HasValue) w.WriteQuaternion(m.Facing.Value); };
        Reader<Relocate>.read = r => new Relocate {
            Point = r.ReadVector3(), ToBall = r.ReadBool(),
            Facing = r.Remaining > 0 ? r.ReadQuaternion() : null };
    }

    internal static void Server() {
        NetworkServer.RegisterHandler<Hello>((c, m) => {
            // The server replies before checking, so a mismatched client also learns the version
            // and rejects itself.
            c.Send(new Hello { Version = "4.0.0" });
            if (m.Version != "4.0.0") {
                Debug.LogWarning("Crazy Battle Golf version mismatch");
                c.Disconnect();
            } else {
                verified.Add(c); waiting.Remove(c);
                if (joining.TryGetValue(c, out var manager)) {
                    joining.Remove(c);
                    // Skipped if the manager was destroyed or the connection already has a player,
                    // so no player is added twice.
                    if (manager != null && c.identity == null) manager.OnServerAddPlayer(c);
                }
            }
        }, true);
        NetworkServer.RegisterHandler<BallKO>((c, m) => {
            // The victim is always the sender's own identity, so a client can only report its own
            // knockout.
            if (c.identity == null || !verified.Contains(c)) return;
            if (m.Draw != ChaosEvents.End(ChaosEvent.Doge)
                || !NetworkServer.spawned.TryGetValue(m.Shooter, out NetworkIdentity player)) return;
            if (player.TryGetComponent<PlayerInfo>(out var shooter)
                && NetworkServer.spawned.TryGetValue(m.Ball, out NetworkIdentity ballIdentity)
                && ballIdentity.TryGetComponent<GolfBall>(out var ball) && BallEffects.CountsForGolfer(ball, shooter.AsGolfer))
                MatchScores.Record(c.identity.netId, m.Shooter, false);
        }, true);
        NetworkServer.RegisterHandler<Look>((c, m) => {
            // Only near-unit vectors pass: (0.6, 0, 0.8) has squared length 1 and is kept, (1, 1,
            // 0) has 2 and is dropped.
            if (!verified.Contains(c) || c.identity == null
                || Mathf.Abs(m.Direction.sqrMagnitude - 1f) >= 0.02f) return;
            var shooter = c.identity.GetComponent<PlayerInfo>();
            if (shooter != null) {
                // Player is overwritten with the sender's id, so a client cannot set another
                // player's aim. Aim is always stored but only relayed during the Drone event.
                m.Player = shooter.netId; directions[shooter.netId] = m.Direction;
                if (!ChaosEvents.Active(ChaosEvent.Drone)) return;
                foreach (var peer in verified)
                    if (!ReferenceEquals(peer, c)) peer.Send(m, Channels.Unreliable);
            }
        }, true);
    }

    internal static void Client() {
        NetworkClient.RegisterHandler<Hello>(m => {
            accepted = m.Version == "4.0.0";
            if (!accepted) Reject();
        }, true);
        BallEffects.Listen();
        NetworkClient.RegisterHandler<Look>(m => {
            // A host's client skips this because the server handler already wrote the shared
            // dictionary.
            if (!NetworkServer.active) directions[m.Player] = m.Direction;
        }, true);
        NetworkClient.RegisterHandler<Notice>(Show, true);
        NetworkClient.RegisterHandler<Relocate>(m => {
            if (m.ToBall) {
                EventPhysics.Teleport(GameManager.LocalPlayerInfo);
            } else
                TeleportLocal(GameManager.LocalPlayerInfo, m.Point, m.Facing);
        }, true);
    }
    internal static bool Verified(NetworkConnectionToClient c) => verified.Contains(c);
    internal static bool Accepted => accepted;

    internal static void Disconnect(NetworkConnectionToClient c) {
        verified.Remove(c);
        joining.Remove(c);
        waiting.Remove(c);
        // Per-player data is keyed by netId, so it is cleared only while the identity still
        // exists.
        if (c.identity != null) { directions.Remove(c.identity.netId); SizeEvents.Forget(c.identity.netId); }
    }

    internal static void Clear() {
        pendingScores.Clear();
        joining.Clear(); waiting.Clear(); verified.Clear(); directions.Clear();
        // Resetting sent makes the next connection send Hello again.
        nextCheck = 0; sent = null; accepted = false; nextLook = 0;
    }

    private static void Reject() {
        Debug.LogWarning("All golfers need Crazy Battle Golf 4.0.0");
        NetworkClient.Disconnect();
    }
    internal static void Tick() {
        // Score popups are handled first, before either branch can return early.
        ShowPendingScores();
        double now = Time.unscaledTimeAsDouble;
        if (NetworkServer.active && now >= nextCheck) {
            nextCheck = now + 1;
            // Wait briefly so normal hiccups do not eject players.
            foreach (var c in NetworkServer.connections.Values.ToArray())
                if (!ReferenceEquals(c, NetworkServer.localConnection) && c.isAuthenticated
                    && !verified.Contains(c)) {
                    if (!waiting.TryGetValue(c, out double since)) waiting[c] = now; else if (now - since >= 20) {
                        Debug.LogWarning("Missing required Crazy Battle Golf 4.0.0");
                        c.Disconnect();
                    }
                }
        }

        if (NetworkServer.active) {
            // The host has no Look message to itself.
            if (now >= nextLook && ChaosEvents.Active(ChaosEvent.Drone) && GameManager.LocalPlayerInfo != null
                && GameManager.Camera != null) {
                var look = new Look { Player = GameManager.LocalPlayerInfo.netId,
                    Direction = GameManager.Camera.transform.forward };
                foreach (var c in verified) c.Send(look, Channels.Unreliable);
                nextLook = now + 0.08;
            }
            // Returning here keeps the host from running the client handshake.
            return;
        }
        var server = NetworkClient.connection;
        if (!NetworkClient.isConnected || server == null || !server.isAuthenticated) return;
        // A new manager is not enough: loading can replace the connection.
        if (!ReferenceEquals(sent, server)) {
            sent = server; sentAt = now; accepted = false;
            NetworkClient.Send(new Hello { Version = "4.0.0" });
        }
        // No reply within 15 s of the last Hello disconnects the client.
        if (!accepted && now - sentAt > 15) { Reject(); return; }
        if (accepted && now >= nextLook && FenviTec.ModActive && GameManager.LocalPlayerInfo != null
            && GameManager.Camera != null) {
            NetworkClient.Send(new Look { Direction = GameManager.Camera.transform.forward },
                Channels.Unreliable);
            // Aim is sent every 0.2 s, or every 0.08 s while the Drone event is active.
            nextLook = now + (ChaosEvents.Active(ChaosEvent.Drone) ? 0.08 : 0.2);
        }
    }

    /// <summary>
    /// For the local player this uses its own camera; otherwise the last stored direction, else the
    /// player's facing.
    /// </summary>
    internal static Vector3 Aim(PlayerInfo p)
        => p.isLocalPlayer && GameManager.Camera != null
            ? GameManager.Camera.transform.forward
            : directions.TryGetValue(p.netId, out Vector3 stored) ? stored : p.transform.forward;

    internal static void Score(ulong playerGuid, int points, string reason) {
        var m = new Notice { Player = playerGuid, Points = points, Reason = reason };
        // A host that also runs a client shows the popup itself, because its local connection is
        // skipped below.
        if (NetworkClient.active) Show(m);
        foreach (var c in verified)
            if (!ReferenceEquals(c, NetworkServer.localConnection)) c.Send(m);
    }

    private static void Show(Notice m) {
        if (SingletonNetworkBehaviour<CourseManager>.HasInstance)
            pendingScores.Add((SingletonNetworkBehaviour<CourseManager>.Instance, m));
    }

    private static void ShowPendingScores() {
        // The index only moves on when an entry is kept for a later tick; removing an entry shifts
        // the next one into the same slot.
        for (int index = 0; index < pendingScores.Count;) {
            var score = pendingScores[index];
            var m = score.Value;
            if (score.Manager == null || score.Manager != SingletonNetworkBehaviour<CourseManager>.Instance)
                pendingScores.RemoveAt(index);
            else if (!CourseManager.TryGetPlayerState(m.Player, out var state) || state.isConnected) {
                if (!GameManager.TryFindPlayerByGuid(m.Player, out var golfer) || !golfer.Movement.IsVisible
                    || golfer.HeadBone == null || !CanPopUp(golfer))
                    index++;
                else {
                    // Positive points get a "+", so 5 shows as "+5" and -3 as "-3" with the
                    // negative flag set.
                    Popup(golfer, $"{(m.Points > 0 ? "+" : "")}{m.Points} {m.Reason}", m.Points < 0);
                    pendingScores.RemoveAt(index);
                }
            } else
                pendingScores.RemoveAt(index);
        }
    }

    // Teleports are local position changes; the server changing another
    // GolfStateMachine would not propagate to its owner, so only the owner
    // does the move (through the game's own routine).
    internal static void Teleport(PlayerInfo p, Vector3 point, Quaternion? facing = null) {
        // Without a client connection, a remote player's request is silently dropped. A null
        // facing keeps the current rotation.
        if (p.isLocalPlayer) TeleportLocal(p, point, facing);
        else p.connectionToClient?.Send(new Relocate { Point = point, Facing = facing });
    }
    internal static void TeleportToBall(PlayerInfo p) {
        if (p.isLocalPlayer) EventPhysics.Teleport(p);
        else p.connectionToClient?.Send(new Relocate { ToBall = true });
    }
    private static void TeleportLocal(PlayerInfo p, Vector3 point, Quaternion? facing) {
        if (!EventWorld.Playing(p)) return;
        // The player leaves a golf cart seat before the move.
        if (p.ActiveGolfCartSeat.golfCart != null) p.ExitGolfCart();

        p.Movement.Teleport(point, facing ?? p.transform.rotation, true);
    }
}
