/*
 * Exercises the mod's network layer over an in-process Mirror host and client: the version
 * handshake, parked joins, the idle kick, aim messages, teleport relocation and rule syncing to
 * pure clients. Each test builds a fresh world through T3. It feeds messages in with
 * MirrorHost.FromClient or FromServer. It reads what a connection received through Messages.Got or
 * the connection's Sent log. The last test records messages on the host and then rebuilds a
 * pure-client world once per remote to replay them.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void ClientWithAnotherModVersionIsToldOursAndDropped()
    {
        T3.Host();
        var conn = MirrorHost.AddClient(addPlayer: true);
        MirrorHost.FromClient(conn, new ExpansionNetwork.Hello { Version = "3.9" });
        // Assert.Single requires exactly one Hello back, and the version it carries is the host's,
        // not the client's "3.9".
        Assert.Equal("4.0.0", Assert.IsType<ExpansionNetwork.Hello>(Assert.Single(Messages.Got(conn, "Hello"))).Version);
        Assert.DoesNotContain(conn, NetworkServer.connections.Values);
    }

    [Fact]
    public void ParkedJoinIsReplayedOnceTheVersionMatches()
    {
        T3.Host();
        var conn = MirrorHost.AddClient(addPlayer: true);
        // Before any Hello the join is held back, so no player GUID is mapped to the connection
        // yet; a matching Hello must replay it.
        Assert.False(BNetworkManager.singleton.ServerTryGetPlayerGuidFromConnection(conn, out _));
        MirrorHost.FromClient(conn, new ExpansionNetwork.Hello { Version = "4.0.0" });
        Assert.True(BNetworkManager.singleton.ServerTryGetPlayerGuidFromConnection(conn, out _));
    }

    [Fact]
    public void SilentClientIsKickedAboutTwentySecondsAfterJoining()
    {
        T3.Host();
        var conn = MirrorHost.AddClient();
        // No player and no Hello: the connection has to survive 950 steps and be gone by 1150,
        // which brackets the kick.
        EngineLoop.Run(950);
        Assert.Contains(conn, NetworkServer.connections.Values);
        EngineLoop.Run(200);
        Assert.DoesNotContain(conn, NetworkServer.connections.Values);
    }

    [Fact]
    public void AimIsStoredForTheSenderOnlyAndBadDirectionsAreDropped()
    {
        var host = T3.Host();
        var (guest, conn) = Golfers.Remote(new Vector3(5, 0, 0), 2);
        // The Look names the host's netId as Player, yet the aim is stored on the guest, so the
        // message's Player field is not what decides whose aim changes.
        MirrorHost.FromClient(conn, new ExpansionNetwork.Look { Player = host.netId, Direction = Vector3.right });
        Assert.Equal(Vector3.right, ExpansionNetwork.Aim(guest));
        // A direction of length 1.2 is not a unit vector; it is dropped and the earlier
        // Vector3.right stays.
        MirrorHost.FromClient(conn, new ExpansionNetwork.Look { Direction = new Vector3(0, 0, 1.2f) });
        Assert.Equal(Vector3.right, ExpansionNetwork.Aim(guest));
    }

    [Fact]
    public void TeleportOfARemoteGolferGoesToItsOwnerWithFacing()
    {
        T3.Host();
        var (guest, conn) = Golfers.Remote(new Vector3(5, 0, 0), 2);
        var facing = Quaternion.Euler(0, 90, 0);
        // The remote golfer is not moved on the server; its owning connection gets one Relocate
        // with the point, ToBall false and the given facing.
        ExpansionNetwork.Teleport(guest, new Vector3(10, 0, 5), facing);
        var m = Assert.IsType<ExpansionNetwork.Relocate>(Assert.Single(Messages.Got(conn, "Relocate")));
        Assert.Equal(new Vector3(10, 0, 5), m.Point);
        Assert.False(m.ToBall);
        Assert.Equal(facing, m.Facing);
    }

    [Fact]
    public void PureClientRelocatesItsGolferOutOfTheCart()
    {
        T3.Client();
        var p = Golfers.ClientOwn();
        MirrorHost.ClientSpawn(p.gameObject, 5, isLocalPlayer: true);
        var cart = T3.Cart(new Vector3(3, 0.5f, 0));
        MirrorHost.ClientSpawn(cart.gameObject, 6);
        // Seating the golfer first means the Relocate must also clear the seat, which the null
        // golfCart below proves.
        p.SetActiveGolfCartSeat(new GolfCartSeat(cart, 0));
        MirrorHost.FromServer(new ExpansionNetwork.Relocate { Point = new Vector3(10, 0, 5) });
        Assert.Null(p.ActiveGolfCartSeat.golfCart);
        Assert.Equal(new Vector3(10, 0, 5), p.transform.position);
    }

    [Fact]
    public void PureClientsDrawTheHostsEventFromTheSyncedRulesOfASubscriberAndOfALateJoiner()
    {
        var m = Plugin.Match();
        // The subscriber joins before the hole starts, so the match state reaches it as a change.
        var course = SingletonNetworkBehaviour<CourseManager>.Instance;
        // Setting the state to None before the remote joins makes the hole start reach that client
        // as a change, not inside its spawn.
        course.NetworkmatchState = MatchState.None;
        var (_, early) = Golfers.Remote(new Vector3(5, 0, 0), 2);
        course.ServerStartNextHole();
        EngineLoop.Step();
        // Options 2 and 3 both get 150, so whichever one the event reads, the drawn text at the
        // end must be 150%.
        Events.Option(ChaosEvent.Speed, 2, 150);
        Events.Option(ChaosEvent.Speed, 3, 150);
        // Marks the Sent log so that only messages caused by starting the event are searched.
        int before = early.Sent.Count;
        Events.Start(ChaosEvent.Speed);
        Assert.Contains(early.Sent.Skip(before), x => x is EntityStateMessage s && s.netId == m.Rules.netId);
        // This client connects after the rules changed, so it can learn them only from spawn
        // payloads.
        var late = MirrorHost.AddClient();
        // Copied into a new dictionary so the expected rules stay fixed while later steps run.
        var host = new Dictionary<MatchSetupRules.Rule, float>(FenviTec.StoredRules(m.Rules));
        uint id = m.Rules.netId, courseId = course.netId;
        // What each remote was sent for the rules and course objects by now: the subscriber's spawns and changes, the
        // late joiner's spawns.
        var sent = new[] { early, late }.Select(c => c.Sent.Where(x => x is SpawnMessage s ? s.netId == id || s.netId == courseId
            : x is EntityStateMessage e && (e.netId == id || e.netId == courseId)).ToArray()).ToArray();
        // The late joiner gets exactly two spawns, one for the rules object and one for the course
        // object.
        Assert.Equal(2, sent[1].Count(x => x is SpawnMessage));
        foreach (object[] messages in sent)
        {
            // Each pass builds an empty pure client with blank rules and course objects under the
            // host's netIds, then replays one remote's messages in their original order.
            T3.Client();
            MirrorHost.ClientSpawn(new GameObject("CourseManager").AddComponent<CourseManager>().gameObject, courseId);
            var rules = new GameObject("MatchSetupRules").AddComponent<MatchSetupRules>();
            MirrorHost.ClientSpawn(rules.gameObject, id);
            foreach (object x in messages)
                if (x is SpawnMessage s) MirrorHost.FromServer(s); else MirrorHost.FromServer((EntityStateMessage)x);
            Assert.Equal(host, FenviTec.StoredRules(rules));
            EngineLoop.Step();
            Assert.Contains(GUIDriver.Frame, d => d.Text == "Player Speed  150%");
        }
    }
}
