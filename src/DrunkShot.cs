using HarmonyLib;
using Mirror;
using UnityEngine;

/// <summary>
/// The drunk shot: turns a moving ball's velocity about the ground normal, left or right in alternating spells. The
/// direction comes from the ball's network id, the event's draw and the synchronized clock, so every machine curves a
/// ball the same way.
/// </summary>
internal static class DrunkShot
{
    internal const int FullTurn = 360;

    /// <summary>The rate as a percentage of a full turn.</summary>
    internal static string LevelLabel(float rate) => "Drunk level " + Mathf.RoundToInt(rate * 100f / FullTurn) + "%";

    /// <summary>A random rate between the two configured bounds, inclusive.</summary>
    internal static int RollRate(EventOption option)
    {
        var first = option.Read(5);
        var second = option.Read(2);
        // Integer Random.Range excludes its maximum, hence the +1. The bounds may come in either
        // order.
        return Random.Range(Mathf.Min(first, second), Mathf.Max(first, second) + 1);
    }

    /// <summary>One ball, one draw and one clock, so the direction agrees between machines.</summary>
    internal static float Direction(uint ball, int draw, double clock, int first, int second)
    {
        var low = Mathf.Min(first, second);
        var high = Mathf.Max(first, second);
        // Time is cut into blocks of low plus high milliseconds. For example, 200 and 600 give 800
        // ms blocks, so a clock of 2.5 s falls in block 3 at 100 ms.
        var slice = (double)low + high;
        var time = clock * 1000.0;
        var block = (long)System.Math.Floor(time / slice);
        var key = Mix(ball * 0x9E3779B1u ^ (uint)draw ^ (uint)block);
        var hold = low + (int)(key % (uint)(high - low + 1));
        // For the first hold milliseconds of a block bit 30 picks the direction, then bit 31, so a
        // ball may turn the other way within a block.
        var bit = time - block * slice < hold ? 30 : 31;
        return (key >> bit & 1u) != 0 ? 1f : -1f;
    }

    /// <summary>A 32-bit integer hash.</summary>
    private static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352Du;
        value ^= value >> 15;
        value *= 0x846CA68Bu;
        return value ^ value >> 16;
    }

    /// <summary>Turns the velocity about the ground normal, and leaves a sleeping or nearly stopped ball alone.</summary>
    internal static void Step(GolfBall ball)
    {
        var body = ball.Rigidbody;
        var normal = ball.IsGrounded ? ball.GroundData.normal : Vector3.up;
        var velocity = body.linearVelocity;
        // 0.01 squared means below 0.1 units per second across the ground.
        if (body.IsSleeping() || Vector3.ProjectOnPlane(velocity, normal).sqrMagnitude < 0.01f) return;
        var option = EventCatalog.All[(int)ChaosEvent.Drunk];
        // Rounded to whole hundredths, so every machine gets the same draw.
        var draw = Mathf.RoundToInt(ChaosEvents.End(ChaosEvent.Drunk) * 100);
        var rate = Direction(ball.netId, draw, NetworkTime.predictedTime, option.Read(3), option.Read(4)) * ChaosEvents.Read(ChaosEvents.DrunkRate);
        // AngleAxis takes degrees, so a rate of 180 with a 0.02 s step turns 3.6 degrees.
        body.linearVelocity = Quaternion.AngleAxis(rate * Time.fixedDeltaTime, normal) * velocity;
        // Only when stock ball updates are needed, and once every 0.12 seconds rather than every fixed frame.
        if (ball.isServer && HomeGuidance.NeedsStockBallUpdates && (long)(Time.fixedTimeAsDouble / 0.12) != (long)((Time.fixedTimeAsDouble - Time.fixedDeltaTime) / 0.12)) ball.AsEntity.PredictedRigidbody?.ServerRequestValidation();
    }
}
