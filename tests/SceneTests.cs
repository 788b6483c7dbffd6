/*
 * Exercises scene-level behaviour in a hosted match from Plugin.Match and checks physical, visual
 * and HUD results after stepping the engine with EngineLoop or Plugin.Run. Rules and event options
 * are set before an event starts or the loop advances, since each assertion reads the state those
 * following frames produce.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Jobs that reach the scene parts the start holds: the rocket prefab, effect pools, the ball's model, the setup
// menu's controller navigation and the HUD.
public class SceneTests
{
    [Fact]
    public void ABlindedCartTouchingAGolferBlastsThem()
    {
        var m = Plugin.Match();
        // Contact blast is turned on before the cart is blinded, and the golfer at (4, 0, 1.5)
        // must be pushed faster than 1 within one step.
        Plugin.Set(ChaosKey.CartContactBlast, 1f);
        m.Cart.gameObject.AddComponent<BlindedCart>().Blind(m.Cart, 5f, false);
        m.Player.transform.position = new Vector3(4f, 0f, 1.5f);
        EngineLoop.Step();
        Assert.True(m.Player.AsEntity.Rigidbody.linearVelocity.magnitude > 1f);
    }

    [Fact]
    public void ABigGolfersStormSpiritGrowsWithTheBodyOnceEachTimeItIsTaken()
    {
        var m = Plugin.Match();
        Plugin.Set(ChaosKey.PlayerSize, 2f);
        // After 150 frames at size 2 the spirit's world scale must be 2; dropping and retaking it
        // must still give 2, not 4, so growth is not stacked on each retake.
        EngineLoop.Run(150);
        var bag = m.Player.Inventory;
        var spirit = Traverse.Create(bag).Field<ThunderstormSpiritVfx>("thunderstormSpiritVfx");
        bag.NetworknetworkedHasThunderstormSpirit = true;
        Assert.Equal(2f, spirit.Value.transform.lossyScale.x, 3);
        bag.NetworknetworkedHasThunderstormSpirit = false;
        bag.NetworknetworkedHasThunderstormSpirit = true;
        Assert.Equal(2f, spirit.Value.transform.lossyScale.x, 3);
    }

    [Fact]
    public void CommunistBallsDrawTheBallsPlainWhiteAndHideTheRivalsNameTag()
    {
        var m = Plugin.Match();
        // The rival, id 2, and its ball sit 10 units away, so the event acts on a ball other than
        // the local one.
        var (rival, _) = Golfers.Rival(new Vector3(10, 0, 0), 2);
        rival.AsGolfer.ServerSpawnBall(new Vector3(10, 0.05f, 1), Quaternion.identity);
        var ball = rival.AsGolfer.OwnBall;
        Events.Start(ChaosEvent.Communist);
        Plugin.Run(0.1f);
        var look = ball.Collider.transform.Find("Chaos ball shape").GetComponent<MeshRenderer>();
        Assert.Equal(Color.white, look.sharedMaterial.color);
        // The shape's white material must not be the model's shared material, so the model's
        // material stays untouched; the model itself is hidden through forceRenderingOff.
        Assert.NotSame(ball.transform.Find("Model").GetComponent<MeshRenderer>().sharedMaterial, look.sharedMaterial);
        Assert.True(ball.transform.Find("Model").GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.False(ball.IsNameTagEnabled);
    }

    [Fact]
    public void BallShapeCanTurnTheBallIntoAnEggNarrowerAtTheTop()
    {
        var m = Plugin.Match();
        // Options 3 and 4 of the shape event are set to 0 and 100 before it starts.
        Events.Option(ChaosEvent.Shape, 3, 0);
        Events.Option(ChaosEvent.Shape, 4, 100);
        Events.Start(ChaosEvent.Shape);
        Plugin.Run(0.1f);
        var egg = m.Ball.Collider.transform.Find("Chaos ball shape").GetComponent<MeshCollider>();
        Assert.True(egg.convex);
        var vertices = egg.sharedMesh.vertices;
        // The widest vertex above y 0.1 must be narrower than the widest below -0.1.
        Assert.True(vertices.Where(v => v.y > 0.1f).Max(v => v.x) < vertices.Where(v => v.y < -0.1f).Max(v => v.x));
    }

    [Fact]
    public void TheModSectionAddsItsControllerRowsOnlyWhileTheModIsOn()
    {
        var m = Plugin.Match();
        var grid = m.Rules.GetComponent<GridNavigationGroup>();
        // One step lets the menu add its rows before counting; with 18249 at 0 the 17 rows drop to
        // one.
        EngineLoop.Step();
        int on = grid.rows.Count;
        Plugin.Set(18249, 0f);
        EngineLoop.Step();
        Assert.Equal(17, on);
        Assert.Single(grid.rows);
    }

    [Fact]
    public void UnderScammerBallsASwingAtYourBallAmongItsDecoysCountsOneStrokeOnTheHud()
    {
        var m = Plugin.Match();
        Events.Start(ChaosEvent.Scammer);
        EngineLoop.Step();
        m.Ball.Rigidbody.isKinematic = true;
        var entry = Swing(m);
        Assert.Equal((m.Player, 1), (entry.Player, entry.Strokes));
    }

    // The local golfer aims, charges and releases a swing; the HUD's one stroke entry afterwards.
    static HoleProgressBarPlayerEntryUi Swing(HostedMatch.Handles m)
    {
        var golfer = m.Player.AsGolfer;
        golfer.SetIsAimingSwing(true);
        golfer.StartChargingSwing();
        golfer.ReleaseSwing();
        // Three frames pass after release before the HUD is read.
        EngineLoop.Run(3);
        // Assert.Single fails on zero or several entries and otherwise returns the one entry.
        return Assert.Single(Object.FindObjectsByType<HoleProgressBarPlayerEntryUi>(FindObjectsSortMode.None));
    }

    [Fact]
    public void UnderScammerBallsASwingThatHitsOnlyADecoyStillCountsAStroke()
    {
        var m = Plugin.Match();
        Events.Start(ChaosEvent.Scammer);
        EngineLoop.Step();
        var decoy = Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None).First(BallEffects.IsDecoy);
        foreach (var ball in new[] { m.Ball, decoy }) ball.Rigidbody.isKinematic = true;
        // The decoy takes the ball's place and the real ball moves 20 units back along z, so the
        // swing can reach only the decoy.
        decoy.Rigidbody.position = decoy.transform.position = m.Ball.transform.position;
        m.Ball.Rigidbody.position = m.Ball.transform.position = new Vector3(0f, 0.05f, -20f);
        Assert.Equal(1, Swing(m).Strokes);
    }
}
