/*
 * Drives the shoot-or-die event in a hosted match with a second, remote golfer and checks its
 * phases, the wheel messages that golfer receives, and the gift or elimination that follows. Begin
 * limits items to coffee, sets event option 1 to 1, starts the event and requires that after one
 * step the challenge names only the local player.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ShootOrDieTests
{
    static HostedMatch.Handles Begin(out Mirror.NetworkConnectionToClient conn)
    {
        var m = Plugin.Match();
        Items.Only(ItemType.Coffee);
        (_, conn) = Golfers.Remote(new Vector3(20, 0, 5), 2);
        Events.Option(ChaosEvent.ShootOrDie, 1, 1);
        Events.Start(ChaosEvent.ShootOrDie);
        EngineLoop.Step();
        Assert.Equal(ShootOrDie.Phase.Challenge, ShootOrDie.View.Phase);
        Assert.Equal(new[] { m.Player.netId }, ShootOrDie.View.Ids);
        return m;
    }

    [Fact]
    public void AGolferWhoDoesNotHitTheirBallIsDrawnAndEliminated()
    {
        var m = Begin(out var conn);
        // 1.2 seconds without a hit move the event to Spin, and 3.6 more settle it: the local
        // player is resolved and the last Result wheel message sent to the remote connection
        // selects them.
        Plugin.Run(1.2f);
        Assert.Equal(ShootOrDie.Phase.Spin, ShootOrDie.View.Phase);
        Plugin.Run(3.6f);
        Assert.True(m.Player.AsGolfer.IsMatchResolved);
        var result = Messages.Got(conn, "Wheel").Last(w => Messages.Field<ShootOrDie.Phase>(w, "Phase") == ShootOrDie.Phase.Result);
        Assert.Equal(m.Player.netId, Messages.Field<uint>(result, "Selected"));
    }

    [Fact]
    public void HittingYourOwnBallMakesYouSafeAndEarnsAGift()
    {
        var m = Begin(out _);
        // Hitting their own ball moves the event to Gift and hands over coffee, the only allowed
        // item; five seconds later the player is still unresolved.
        m.Ball.OnWasHitByGolfSwing(m.Player.AsGolfer, SwingType.Default);
        EngineLoop.Step();
        Assert.Equal(ShootOrDie.Phase.Gift, ShootOrDie.View.Phase);
        Assert.Contains(m.Player.Inventory.Slots, s => s.itemType == ItemType.Coffee);
        Plugin.Run(5f);
        Assert.False(m.Player.AsGolfer.IsMatchResolved);
    }

    [Fact]
    public void SwingStanceAndAdjustAnglePromptsStayHidden()
    {
        var golfer = Plugin.Match().Player.AsGolfer;
        golfer.SetIsAimingSwing(true);
        EngineLoop.Step();
        Assert.False(golfer.SwingStancePromptShown || golfer.AdjustAnglePromptShown);
        // Removing every patch under the mod's Harmony id must bring both prompts back, showing
        // that the hiding comes from those patches.
        new HarmonyLib.Harmony("local.superbattlegolf.fenvitec").UnpatchAll("local.superbattlegolf.fenvitec");
        EngineLoop.Step();
        Assert.True(golfer.SwingStancePromptShown && golfer.AdjustAnglePromptShown);
    }
}
