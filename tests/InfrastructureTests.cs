/*
 * Covers the plug-in's network behaviour: which peers receive event streams, what the messages
 * carry, how client requests are checked, and how the client answers the host's Hello. Server
 * tests start from W5.Match(), add remote golfers whose connections record what they are sent,
 * start an event and read each connection's messages. The client test uses T3.Client() and feeds
 * in server messages with MirrorHost.FromServer. A peer needs a matching Hello before streams
 * reach it, and subscribing is what puts it on them.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

internal static class W5
{
    // The example's hosted match with cheat tests allowed during the round.
    internal static HostedMatch.Handles Match()
    {
        var h = Plugin.Match();
        h.Rules.SetValue((MatchSetupRules.Rule)18444, 1f);
        return h;
    }
}

public class InfrastructureTests
{
    [Theory]
    [InlineData((int)ChaosEvent.Moon, "Announcement")]
    [InlineData((int)ChaosEvent.DriveThrough, "Meal")]
    [InlineData((int)ChaosEvent.Size, "Curve")]
    [InlineData((int)ChaosEvent.ComingHome, "Update")]
    [InlineData((int)ChaosEvent.Scammer, "Motion")]
    public void EventStreamsReachSubscribedPeersOnly(int effect, string message)
    {
        W5.Match();
        // Rival 2 is subscribed by default. Rival 3 passes subscribe: false, so it must receive
        // none of the stream's messages.
        var (_, subscribed) = Golfers.Rival(2);
        var (_, plain) = Golfers.Rival(3, subscribe: false);
        Assert.StartsWith("Testing", Events.Test((ChaosEvent)effect));
        EngineLoop.Run(30);
        Assert.NotEmpty(Messages.Got(subscribed, message));
        Assert.Empty(Messages.Got(plain, message));
    }

    [Fact]
    public void AnnouncementCarriesTheEffectAndItsEnd()
    {
        W5.Match();
        var (_, conn) = Golfers.Rival();
        Events.Test(ChaosEvent.Moon);
        var card = Assert.Single(Messages.Got(conn, "Announcement"));
        Assert.Equal(ChaosEvent.Moon, Messages.Field<ChaosEvent>(card, "Id"));
        // End is cast to float because the deadline is read from the message as a float; the two
        // are compared to two decimals.
        Assert.Equal((float)ChaosEvents.End(ChaosEvent.Moon), Messages.Field<float>(card, "Deadline"), 2);
    }

    [Fact]
    public void DriveThroughServesEveryGolferOneNumberedMeal()
    {
        W5.Match();
        var (_, conn) = Golfers.Rival();
        Events.Test(ChaosEvent.DriveThrough);
        var meals = Messages.Got(conn, "Meal");
        // Golfers 1 and 2 each get exactly one meal, and every order number must be above
        // 0x40000000.
        Assert.Equal(new ulong[] { 1, 2 }, meals.Select(m => Messages.Field<ulong>(m, "Golfer")).OrderBy(g => g));
        Assert.All(meals, m => Assert.True(Messages.Field<int>(m, "Order") > 0x40000000));
    }

    [Fact]
    public void LateSubscriberGetsRunningSizeCurvesOnlyOnceVerified()
    {
        var h = W5.Match();
        Golfers.Rival();
        Events.Test(ChaosEvent.Size);
        EngineLoop.Run(5);
        // The late client subscribes before sending Hello and receives no Curve. Only after its
        // Hello does a repeated Subscribe deliver the running curve for the host.
        var late = MirrorHost.AddClient();
        Messages.Send(late, typeof(ChaosCoffee), "Subscribe", true);
        Assert.Empty(Messages.Got(late, "Curve"));
        MirrorHost.FromClient(late, new ExpansionNetwork.Hello { Version = "4.0.0" });
        Messages.Send(late, typeof(ChaosCoffee), "Subscribe", true);
        Assert.Contains(Messages.Got(late, "Curve"), c => ((SizeEvents.Curve)c).Id == h.Player.netId);
    }

    [Fact]
    public void DisconnectedPeerLeavesEveryStream()
    {
        W5.Match();
        var (_, conn) = Golfers.Rival();
        // One disconnect must remove the connection from course effect peers, from verification
        // and from home guidance.
        Assert.Contains(conn, CourseEffectNetwork.Peers);
        conn.Disconnect();
        Assert.DoesNotContain(conn, CourseEffectNetwork.Peers);
        Assert.False(ExpansionNetwork.Verified(conn));
        Assert.DoesNotContain(conn, HomeGuidance.Peers);
    }

    [Fact]
    public void DroneRelaysAClientsAimToOtherPeersOnly()
    {
        W5.Match();
        var (a, connA) = Golfers.Rival(2);
        var (_, connB) = Golfers.Rival(3);
        MirrorHost.FromClient(connA, new ExpansionNetwork.Look { Direction = Vector3.left });
        // Before the Drone event starts, a Look is not relayed.
        Assert.Empty(Messages.Got(connB, "Look"));
        Events.Test(ChaosEvent.Drone);
        MirrorHost.FromClient(connA, new ExpansionNetwork.Look { Direction = Vector3.right });
        var relayed = (ExpansionNetwork.Look)Assert.Single(Messages.Got(connB, "Look"));
        Assert.Equal(a.netId, relayed.Player);
        Assert.Equal(Vector3.right, relayed.Direction);
        // The relay keeps the direction, stamps the sender's netId, and sends nothing back to the
        // sender.
        Assert.Empty(Messages.Got(connA, "Look"));
    }

    [Fact]
    public void DodgeballKnockoutConfirmedByTheVictimPaysTheShooter()
    {
        var h = W5.Match();
        var (guest, conn) = Golfers.Rival();
        Events.Test(ChaosEvent.Doge);
        CourseManager.InformPlayerKnockedOut(guest.Movement, h.Player, KnockoutType.BallToCollider, true, default);
        int before = Golfers.Score(1);
        float draw = (float)ChaosEvents.End(ChaosEvent.Doge);
        // A BallKO whose Draw is one past the event's end must not score. The exact end value adds
        // 15 to golfer 1, the shooter, and sends one Dodgeball notice.
        MirrorHost.FromClient(conn, new ExpansionNetwork.BallKO { Ball = h.Ball.netId, Shooter = h.Player.netId, Draw = draw + 1 });
        Assert.Equal(before, Golfers.Score(1));
        MirrorHost.FromClient(conn, new ExpansionNetwork.BallKO { Ball = h.Ball.netId, Shooter = h.Player.netId, Draw = draw });
        Assert.Equal(before + 15, Golfers.Score(1));
        var notice = (ExpansionNetwork.Notice)Assert.Single(Messages.Got(conn, "Notice"));
        Assert.Equal((1ul, 15, "Dodgeball"), (notice.Player, notice.Points, notice.Reason));
    }

    [Theory]
    [InlineData("4.0.0", true)]
    [InlineData("3.9", false)]
    public void ClientSaysHelloOnceAndSubscribesOnlyToAMatchingChaosHost(string hostVersion, bool stays)
    {
        T3.Client();
        var rules = new GameObject("MatchSetupRules").AddComponent<MatchSetupRules>();
        MirrorHost.ClientSpawn(rules.gameObject, 3);
        FenviTec.StoredRules(rules)[(MatchSetupRules.Rule)18432] = 1f;
        var sent = NetworkClient.connection.Sent;
        // Rule 18432 is set to 1 in the client's stored rules before these steps, which must
        // produce exactly one Hello carrying 4.0.0.
        EngineLoop.Run(3);
        Assert.Equal("4.0.0", ((ExpansionNetwork.Hello)Assert.Single(sent)).Version);
        // A host answering 4.0.0 keeps the client active and draws one Subscribe. A host answering
        // 3.9 leaves the client inactive with only its Hello sent.
        MirrorHost.FromServer(new ExpansionNetwork.Hello { Version = hostVersion });
        EngineLoop.Run(3);
        Assert.Equal(stays, NetworkClient.active);
        Assert.Equal(stays ? new[] { "Hello", "Subscribe" } : new[] { "Hello" }, sent.Select(m => m.GetType().Name));
        // Subscribe is a non-public nested type, so its fields are read by reflection, and every
        // one must be true.
        if (stays) Assert.All(typeof(ChaosCoffee).GetNestedType("Subscribe", System.Reflection.BindingFlags.NonPublic).GetFields(),
            f => Assert.True((bool)f.GetValue(sent[1])));
    }

    [Theory]
    [InlineData(5, "+5 Leader")]
    [InlineData(-3, "-3 Leader")]
    public void ClientPopsReceivedScoreNoticesOverTheGolfer(int points, string text)
    {
        Plugin.Match();
        MirrorHost.FromServer(new ExpansionNetwork.Notice { Player = 1, Points = points, Reason = "Leader" });
        EngineLoop.Run(2);
        // Points are shown with a sign and then the reason: 5 and Leader give "+5 Leader", and −3
        // gives "-3 Leader".
        Assert.Equal(text, Assert.Single(TextPopupManager.Instance.GetComponentsInChildren<TextPopupUi>(true)).Text);
    }

    [Fact]
    public void SelfProtectionShieldGoesToEachRemoteGolfersOwnConnection()
    {
        W5.Match();
        var (_, mine) = Golfers.Rival(2);
        var (_, other) = Golfers.Rival(3, subscribe: false);
        // Both golfers must get a shield, including the unsubscribed one. The two messages share
        // one sequence number with bit 30 set.
        Assert.StartsWith("Testing", Events.Test(ChaosEvent.SelfProtection));
        var a = Assert.Single(Messages.Got(mine, "ShieldUse"));
        var b = Assert.Single(Messages.Got(other, "ShieldUse"));
        Assert.Equal(1 << 30, Messages.Field<int>(a, "Sequence") & (1 << 30));
        Assert.Equal(Messages.Field<int>(a, "Sequence"), Messages.Field<int>(b, "Sequence"));
    }

    [Fact]
    public void FollowThroughLaunchesARemoteGolferAfterItsShot()
    {
        W5.Match();
        var (guest, conn) = Golfers.Rival();
        guest.AsGolfer.ServerSpawnBall(new Vector3(16, 0.05f, 6), Quaternion.identity);
        Assert.StartsWith("Testing", Events.Test(ChaosEvent.Follow));
        var ball = guest.AsGolfer.OwnBall;
        ball.Rigidbody.linearVelocity = new Vector3(0, 2, 10);
        // The ball is given velocity (0, 2, 10) before the shot is reported. No launch may arrive
        // within 45 steps, exactly one must arrive by step 55, and its velocity must point within
        // 1° of the ball's.
        ball.OnWasHitByGolfSwing(guest.AsGolfer, SwingType.Default);
        Assert.Empty(Messages.Got(conn, "Launch"));
        EngineLoop.Run(45);
        Assert.Empty(Messages.Got(conn, "Launch"));
        EngineLoop.Run(10);
        var launch = Assert.Single(Messages.Got(conn, "Launch"));
        Assert.Equal(guest.netId, Messages.Field<uint>(launch, "Player"));
        Assert.True(Vector3.Angle(new Vector3(0, 2, 10), Messages.Field<Vector3>(launch, "Velocity")) < 1f);
    }

    [Fact]
    public void GolfBallFollowsItsOwnersSize()
    {
        var h = W5.Match();
        float sleep = h.Ball.Rigidbody.sleepThreshold;
        h.Rules.SetValue((MatchSetupRules.Rule)ChaosKey.PlayerSize, 2f);
        EngineLoop.Run(200);
        Assert.Equal(2f, h.Player.Movement.GetEffectiveCharacterScale(), 3);
        Assert.Equal(2f, h.Ball.transform.localScale.x, 3);
        // At size 2 the sleep threshold must be four times its starting value, the square of the
        // scale.
        Assert.Equal(sleep * 4f, h.Ball.Rigidbody.sleepThreshold, 4);
    }

    [Fact]
    public void RemoteDriverAirJumpsOnlyTheCartItDrives()
    {
        T2Match.Start();
        Plugin.Set(18250, 1f);
        var cart = T2Match.Cart(Vector3.zero);
        var (guest, conn) = Golfers.Remote(new Vector3(0, 0, 5), 2);
        cart.ServerTryAssignPassengerToSeat(guest);
        var body = cart.Movement.AsEntity.Rigidbody;
        body.position = new Vector3(0f, 8f, 0f);
        body.linearVelocity = new Vector3(0f, -3f, 0f);
        // The first request names a cart id one past the driven cart, so the fall speed must stay
        // at −3. The correct id sets the rise speed to 12 and echoes it in AirJumpAccepted.
        Messages.Send(conn, typeof(FenviTec), "AirJumpRequest", ("CartId", cart.netId + 1));
        Assert.Equal(-3f, body.linearVelocity.y, 3);
        Messages.Send(conn, typeof(FenviTec), "AirJumpRequest", ("CartId", cart.netId));
        Assert.Equal(12f, body.linearVelocity.y, 3);
        Assert.Equal(12f, Messages.Field<float>(Assert.Single(Messages.Got(conn, "AirJumpAccepted")), "RiseSpeed"), 3);
    }

    [Fact]
    public void UprightRequestStandsUpTheSendersCart()
    {
        T2Match.Start();
        Plugin.Set(18248, 0f);
        // The cart is rolled 90° about z with a yaw of 90°. The request must bring its up vector
        // back to vertical while keeping that yaw.
        var cart = T2Match.Cart(Vector3.zero, Quaternion.Euler(0f, 90f, 90f));
        var (guest, conn) = Golfers.Remote(new Vector3(0, 0, 5), 2);
        cart.ServerTryAssignPassengerToSeat(guest);
        var body = cart.Movement.AsEntity.Rigidbody;
        Assert.True(Vector3.Angle(body.rotation * Vector3.up, Vector3.up) > 45f);
        Messages.Send(conn, typeof(UprightRequest), "UprightRequest");
        Assert.Equal(0f, Vector3.Angle(body.rotation * Vector3.up, Vector3.up), 1);
        Assert.Equal(90f, body.rotation.eulerAngles.y, 1);
    }

    [Theory]
    [InlineData(300f, 3.2f, true)]
    [InlineData(0f, 3.2f, false)]
    public void FasterPickupsRechargeEmptyBoxesSooner(float bonus, float wait, bool refilled)
    {
        W5.Match();
        var go = new GameObject("Item box");
        var spawner = go.AddComponent<ItemSpawner>();
        var visuals = new GameObject("Box").AddComponent<ItemSpawnerVisuals>();
        HarmonyLib.Traverse.Create(visuals).Field("type").SetValue(ItemSpawnerVisualType.Box);
        HarmonyLib.Traverse.Create(spawner).Field("visuals").SetValue(visuals);
        NetworkServer.Spawn(go);
        spawner.NetworkhasItemBox = false;
        // The box is emptied with its taken time set to now, so the refill wait starts with the
        // event. 3.2 s is 160 steps of 0.02 s: with a bonus of 300 the box must refill within that
        // time, and with no bonus it must not.
        HarmonyLib.Traverse.Create(spawner).Field("itemTakenTimestamp").SetValue(NetworkTime.time);
        Events.Option(ChaosEvent.FasterPickups, 2, bonus);
        Assert.StartsWith("Testing", Events.Test(ChaosEvent.FasterPickups));
        EngineLoop.Run((int)(wait / 0.02f));
        Assert.Equal(refilled, spawner.NetworkhasItemBox);
    }

    [Theory]
    [InlineData(1f, 10f, 8, 12)]
    [InlineData(1f, 0f, 0, 0)]
    [InlineData(0f, 250f, 0, 30)]
    public void CustomWindHoldsTheMatchWindNearTheChosenSpeed(float custom, float speed, int min, int max)
    {
        var h = W5.Match();
        h.Rules.SetValue(MatchSetupRules.Rule.Wind, (float)WindRule.Strong);
        h.Rules.SetValue((MatchSetupRules.Rule)ChaosKey.CustomWind, custom);
        h.Rules.SetValue((MatchSetupRules.Rule)ChaosKey.WindSpeed, speed);
        var wind = SingletonNetworkBehaviour<WindManager>.Instance;
        // Three windows of 550 steps each are checked. Speed 10 must stay within 8–12 and speed 0
        // must stay at 0. With custom wind off, the 250 setting must not push the wind outside
        // 0–30.
        for (int i = 0; i < 3; i++)
        {
            EngineLoop.Run(550);
            Assert.InRange(wind.NetworkcurrentWindSpeed, min, max);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HoleShieldKeepsAGolferOutsideItsRadius(bool shield)
    {
        var host = T3.Host();
        Events.Option(ChaosEvent.Protection, 2, 4f);
        Assert.StartsWith("Testing", Events.Test(shield ? ChaosEvent.Protection : ChaosEvent.Moon));
        Vector3 cup = EventWorld.Cup;
        var body = host.GetComponent<Rigidbody>();
        body.position = cup + new Vector3(6f, 0f, 0f);
        float nearest = float.MaxValue;
        // The golfer starts 6 from the cup on x and is pushed 0.2 inward per step for 40 steps, 8
        // units in all, a path through the cup. The nearest horizontal distance must stay above
        // 3.5 with the radius-4 shield and drop below it under the Moon control event.
        for (int i = 0; i < 40; i++)
        {
            body.position += new Vector3(-0.2f, 0f, 0f);
            EngineLoop.Step();
            nearest = Mathf.Min(nearest, Vector3.ProjectOnPlane(body.position - cup, Vector3.up).magnitude);
        }
        Assert.Equal(shield, nearest > 3.5f);
    }
}
