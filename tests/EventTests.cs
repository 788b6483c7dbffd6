/*
 * Exercises chaos events on a hosted match. Options are set first, then Events.Test starts the
 * event, and the engine loop is advanced before rules, clocks, relocation messages or the conflict
 * table are read. The conflict test needs no match. The others begin with T3.Host(), and each
 * option must be set before Events.Test so the roll can use it.
 */
using Mirror;
using UnityEngine;
using Xunit;

public class EventTests
{
    [Theory]
    [InlineData((int)ChaosEvent.Blur, 100, 35, 26120)]
    [InlineData((int)ChaosEvent.RandomHole, 250, 250, 26123)]
    public void RolledEventsStoreTheirRollWithBoundsInEitherOrder(int e, int a, int b, int rule)
    {
        var id = (ChaosEvent)e;
        T3.Host();
        Events.Option(id, 2, a);
        Events.Option(id, 3, b);
        Assert.StartsWith("Testing", Events.Test(id));
        Assert.InRange(ChaosEvents.Read((MatchSetupRules.Rule)rule), System.Math.Min(a, b), System.Math.Max(a, b));
    }

    [Fact]
    public void TimeWarpRunsTheChaosClockAndTheGameAtTheRolledRate()
    {
        T3.Host();
        Events.Option(ChaosEvent.Warp, 2, 150);
        Events.Option(ChaosEvent.Warp, 3, 150);
        Assert.StartsWith("Testing", Events.Test(ChaosEvent.Warp));
        // One step lets the warp take effect before the baseline times are read, so all 50
        // measured steps run at the rolled rate.
        EngineLoop.Step();
        double start = Expansion.Now, real = NetworkTime.time;
        EngineLoop.Run(50);
        Assert.Equal(1.5f, Time.timeScale, 3);
        // With both bounds at 150 the rate is fixed at 1.5. Over the same steps, the chaos clock
        // must advance 1.5 times as far as network time.
        Assert.Equal(1.5 * (NetworkTime.time - real), Expansion.Now - start, 2);
    }

    [Theory]
    [InlineData((int)ChaosEvent.IceAge, (int)ChaosEvent.GettingHot, true)]
    [InlineData((int)ChaosEvent.Seek, (int)ChaosEvent.Drone, true)]
    [InlineData((int)ChaosEvent.Protection, (int)ChaosEvent.JustFinish, true)]
    [InlineData((int)ChaosEvent.Communist, (int)ChaosEvent.Scammer, true)]
    [InlineData((int)ChaosEvent.IceAge, (int)ChaosEvent.Drone, false)]
    public void ConflictingEventsConflictInEitherOrder(int a, int b, bool conflict)
    {
        // Each pair is checked with its arguments swapped, so the table must give the same answer
        // in both directions.
        Assert.Equal(conflict, Expansion.Conflict((ChaosEvent)a, (ChaosEvent)b));
        Assert.Equal(conflict, Expansion.Conflict((ChaosEvent)b, (ChaosEvent)a));
    }

    [Fact]
    public void TeleportToBallWarnsThreeSecondsThenSendsEachGolferToTheirBall()
    {
        T3.Host();
        var (guest, conn) = Golfers.Remote(new Vector3(20, 0, 5), 2);
        guest.AsGolfer.ServerSpawnBall(new Vector3(40, 0.05f, 5), Quaternion.identity);
        Assert.StartsWith("Testing", Events.Test(ChaosEvent.Teleport));
        // The warning is due 3 s after the current network time, checked to one decimal.
        Assert.Equal(NetworkTime.time + 3, TeleportWarning.Due(ChaosEvent.Teleport), 1);
        // 140 steps must pass with no Relocate, and 20 more must bring exactly one with ToBall
        // set. At the 0.02 s step the recharge test converts with, that is 2.8 s and 3.2 s, on
        // either side of the 3 s warning.
        EngineLoop.Run(140);
        Assert.Empty(Messages.Got(conn, "Relocate"));
        EngineLoop.Run(20);
        Assert.True(Messages.Field<bool>(Assert.Single(Messages.Got(conn, "Relocate")), "ToBall"));
    }
}
