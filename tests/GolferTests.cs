/*
 * Checks size, jump and gravity rules on one local golfer. Golfer() starts a match, places the
 * golfer at the origin and steps once before any rule changes. A rule is applied with Plugin.Set
 * or an event is started with Events.Test, and the loop is stepped before movement or physics
 * state is read.
 */
using UnityEngine;
using Xunit;

public class GolferTests
{
    static PlayerInfo Golfer()
    {
        T2Match.Start();
        var golfer = Golfers.Local(Vector3.zero);
        EngineLoop.Step();
        return golfer;
    }

    [Fact]
    public void PlayerSizeSettingGrowsGolfersSmoothlyToTheTarget()
    {
        var golfer = Golfer();
        Plugin.Set(ChaosKey.PlayerSize, 2f);

        EngineLoop.Run(10);
        float midway = golfer.Movement.GetEffectiveCharacterScale();
        EngineLoop.Run(150);

        // After 10 steps the scale must lie strictly between 1 and 2, which shows easing rather
        // than a jump. After 150 more it must be 2.
        Assert.InRange(midway, 1.01f, 1.99f);
        Assert.Equal(2f, golfer.Movement.GetEffectiveCharacterScale(), 3);
    }

    [Fact]
    public void HalfSizeGolfersJumpAtHalfSpeed()
    {
        var golfer = Golfer();
        Plugin.Set(ChaosKey.PlayerSize, 0.5f);
        EngineLoop.Run(150);

        Assert.True(golfer.Movement.TryJump());

        // Half size must halve the stock jump upward speed.
        Assert.Equal(GameManager.PlayerMovementSettings.JumpUpwardsSpeed * 0.5f, golfer.GetComponent<Rigidbody>().linearVelocity.y, 3);
    }

    [Fact]
    public void MoonGravityHalvesGravityWhileItRuns()
    {
        Golfer();
        var normal = Physics.gravity;

        Events.Test(ChaosEvent.Moon);
        EngineLoop.Step();

        Assert.Equal(normal.y * 0.5f, Physics.gravity.y, 3);
    }

    [Fact]
    public void InfiniteJumpsAllowJumpingInMidAir()
    {
        var golfer = Golfer();
        // At height 20 the golfer is in the air, so jumping is refused until the event allows it.
        golfer.transform.position = new Vector3(0f, 20f, 0f);
        EngineLoop.Step();
        Assert.False(golfer.Movement.CanJump());

        Events.Test(ChaosEvent.Jumps);
        EngineLoop.Step();

        Assert.True(golfer.Movement.CanJump());
    }
}
