/*
 * Covers the late chaos events in a hosted round. W2 starts the round and gives helpers to set
 * scores, hit a ball, read a heading and count strokes. W2Hold keeps a ball resting on flat
 * ground. Each test sets event options with Events.Option(event, index, value), starts the event
 * with Events.Start, advances time with Plugin.Run or EngineLoop, and asserts on golfers, balls,
 * wind, lighting or scores.
 */
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

// A hosted round with the late chaos events (ids 42–82) started by the plug-in's own test path.
internal static class W2
{
    /// <summary>
    /// Handles of the most recent round; every Match call overwrites them.
    /// </summary>
    internal static HostedMatch.Handles M;

    internal static HostedMatch.Handles Match()
    {
        // Player states are cleared first, so entries left from an earlier round cannot affect
        // scores or strokes.
        CourseManager.PlayerStates.Clear();
        M = Plugin.Match();
        EngineLoop.Step();
        return M;
    }

    internal static void Score(ulong guid, int score)
    {
        var states = CourseManager.PlayerStates;
        // Copies the entry, changes its score and writes it back, so the change holds even if
        // entries are value types. Every entry with the guid is updated, and an unknown guid
        // changes nothing.
        for (int i = 0; i < states.Count; i++)
            if (states[i].playerGuid == guid) { var s = states[i]; s.courseScore = score; states[i] = s; }
    }

    /// <summary>
    /// Hits the ball from a zero hit point with a default power of 0.3, crediting the given golfer
    /// as the hitter.
    /// </summary>
    internal static void Swing(GolfBall ball, Vector3 direction, PlayerGolfer hitter, float power = 0.3f) =>
        ball.AsEntity.AsHittable.HitWithGolfSwing(Vector3.zero, direction, power, false, null, false, SwingType.Default, hitter);

    /// <summary>
    /// Heading in degrees about the up axis: +z gives 0, +x gives 90 and -x gives -90. For example,
    /// (1, 0.3, 1) gives 45.
    /// </summary>
    internal static float Heading(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

    /// <summary>
    /// Returns -1 when the guid has no player state.
    /// </summary>
    internal static int Strokes(ulong guid) => CourseManager.TryGetPlayerState(guid, out var s) ? s.courseStrokes : -1;
}

// The stand-in physics has no contact solver: this holds a ball on flat ground at y = 0 after each step.
[DefaultExecutionOrder(100000)]
internal sealed class W2Hold : MonoBehaviour
{
    /// <summary>
    /// The high execution order runs this after other FixedUpdates. The ball's centre is clamped to
    /// one radius above y = 0, and downward speed is dropped, so the ball rolls on the plane.
    /// </summary>
    void FixedUpdate()
    {
        var body = GetComponent<Rigidbody>();
        var v = body.linearVelocity;
        float r = GetComponent<SphereCollider>().radius;
        if (body.position.y < r) body.position = new Vector3(body.position.x, r, body.position.z);
        if (v.y < 0) body.linearVelocity = new Vector3(v.x, 0, v.z);
    }
}

public class LateEventTests
{
    [Fact]
    public void NoWindStillsTheWindUntilItEnds()
    {
        W2.Match();
        var wind = SingletonNetworkBehaviour<WindManager>.Instance;
        // A speed of 50 is stored first, so the test can check that it comes back after the calm.
        wind.NetworkcurrentWindSpeed = 50;
        Events.Option(ChaosEvent.Calm, 1, 2);
        Events.Start(ChaosEvent.Calm);
        EngineLoop.Step();
        // One frame into the event, the wind is zero.
        Assert.Equal(Vector3.zero, WindManager.Wind);
        Plugin.Run(2.5f);
        // Option 1 is 2, and 2.5 s later the stored speed of 50 is back.
        Assert.Equal(50, wind.NetworkcurrentWindSpeed);
    }

    [Fact]
    public void RotatingWindEasesTowardItsTargetSpeed()
    {
        W2.Match();
        Events.Option(ChaosEvent.Rotate, 2, 100);
        Events.Option(ChaosEvent.Rotate, 4, 20);
        Events.Option(ChaosEvent.Rotate, 5, 50);
        Events.Option(ChaosEvent.Rotate, 6, 50);
        Events.Start(ChaosEvent.Rotate);
        // Starting from option 2 at 100 and easing toward 50, the speed is near 80 after 1 s.
        // After 3 s it has settled exactly at 50.
        Plugin.Run(1f);
        Assert.InRange(SingletonNetworkBehaviour<WindManager>.Instance.NetworkcurrentWindSpeed, 78, 82);
        Plugin.Run(2f);
        Assert.Equal(50, SingletonNetworkBehaviour<WindManager>.Instance.NetworkcurrentWindSpeed);
    }

    [Fact]
    public void IceAgeFreezesGolfersSolidAndThawsThemAfterwards()
    {
        var m = W2.Match();
        Events.Start(ChaosEvent.IceAge);
        EngineLoop.Step();
        Assert.Equal(FrozenState.Solid, m.Player.AsHittable.FrozenState);
        // The ice has thawed by 4.2 s.
        Plugin.Run(4.2f);
        Assert.Equal(FrozenState.NOT_FROZEN, m.Player.AsHittable.FrozenState);
    }

    [Fact]
    public void IceAgeFreezesARunningGolferWithItsMomentum()
    {
        var m = W2.Match();
        var input = m.Player.GetComponent<PlayerInput>().MoveAction;
        input.Set(Vector2.up);
        // Half a second of forward input builds running speed above 3 along z.
        Plugin.Run(0.5f);
        var running = m.Player.AsEntity.Rigidbody.linearVelocity;
        Assert.True(running.z > 3f);
        Events.Start(ChaosEvent.IceAge);
        // Freezing keeps the exact running velocity instead of stopping the golfer.
        Assert.Equal(running, m.Player.AsEntity.Rigidbody.linearVelocity);
        // Letting go of the input does not stop the golfer in the ice: it slides on.
        input.Set(Vector2.zero);
        var at = m.Player.transform.position.z;
        Plugin.Run(1f);
        // With no input, the golfer still covers more than 0.5 units in 1 s.
        Assert.True(m.Player.transform.position.z - at > 0.5f);
    }

    [Fact]
    public void GettingHotSetsEveryGolferOnFire()
    {
        var m = W2.Match();
        var (rival, _) = Golfers.Rival(new Vector3(10, 0, 0), 2);
        Events.Start(ChaosEvent.GettingHot);
        // isBurning is private, so Traverse reads it on both the host and the rival.
        foreach (var p in new[] { m.Player, rival })
            Assert.True(Traverse.Create(p.AsHittable).Field<bool>("isBurning").Value);
    }

    [Fact]
    public void SelfProtectionRaisesTheShieldOfTheHost()
    {
        var m = W2.Match();
        Events.Start(ChaosEvent.SelfProtection);
        EngineLoop.Step();
        Assert.True(m.Player.IsElectromagnetShieldActive);
        // The shield's use id must have bit 30 of its useIndex set.
        Assert.NotEqual(0, m.Player.ElectromagnetShieldItemUseId.useIndex & 1 << 30);
    }

    [Theory]
    [InlineData(100f, 0f)]
    [InlineData(0f, 1f)]
    public void BlindShotHidesThePowerBarOrOnlyItsFill(float extra, float barAlpha)
    {
        W2.Match();
        var bar = new GameObject("Swing power bar").AddComponent<SwingPowerBarUi>();
        // Option 2 decides whether the whole bar hides: at 100 its CanvasGroup alpha is 0. At 0
        // the bar stays visible, whether at alpha 1 or with no CanvasGroup, yet the fill is hidden
        // in both rows.
        Events.Option(ChaosEvent.Blind, 2, extra);
        Events.Start(ChaosEvent.Blind);
        EngineLoop.Step();
        var group = bar.GetComponent<CanvasGroup>();
        Assert.Equal(barAlpha, group == null ? 1f : group.alpha);
        Assert.Equal(0f, bar.transform.Find("Power Fill").GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void ReversedWiringBothFlipsStickAndCamera()
    {
        var m = W2.Match();
        var input = m.Player.GetComponent<PlayerInput>();
        // Option 3 at 100 reverses both controls.
        Events.Option(ChaosEvent.Reverse, 3, 100);
        Events.Start(ChaosEvent.Reverse);
        input.MoveAction.Set(new Vector2(1, 0.5f));
        input.LookAction.Set(new Vector2(30, 0));
        EngineLoop.Step();
        // A stick input of (1, 0.5) comes out as (-1, -0.5).
        Assert.Equal(new Vector2(-1, -0.5f), m.Player.Movement.MoveInput);
        // A look of 30 degrees to the right turns the golfer to a yaw of 330, which is -30.
        Assert.Equal(330f, m.Player.transform.eulerAngles.y, 1);
    }

    [Fact]
    public void DiveManiaMakesTheGolferDiveAfterTheDelay()
    {
        var m = W2.Match();
        Events.Option(ChaosEvent.Dive, 2, 1);
        Events.Option(ChaosEvent.Dive, 3, 1);
        Events.Start(ChaosEvent.Dive);
        // At 0.8 s the golfer has not dived yet. By 1.2 s a dive has started, which brackets the
        // delay set by options 2 and 3.
        Plugin.Run(0.8f);
        Assert.Equal(DivingState.None, m.Player.Movement.DivingState);
        Plugin.Run(0.4f);
        Assert.NotEqual(DivingState.None, m.Player.Movement.DivingState);
    }

    [Fact]
    public void NightTimeDarkensTheCameraAndHangsLampsOverGolfersAndBalls()
    {
        var m = W2.Match();
        Events.Option(ChaosEvent.Night, 2, 80);
        Events.Start(ChaosEvent.Night);
        Plugin.Run(0.3f);
        // Option 2 at 80 yields an exposure loss of 6.4, which also shows up as -6.4 post exposure
        // on the volume.
        Assert.Equal(6.4f, NightLighting.ExposureLoss, 3);
        var lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        // Lamps hang 5 units above each golfer and 3 units above each ball.
        Assert.Contains(lights, l => (l.transform.position - (m.Player.transform.position + Vector3.up * 5)).magnitude < 0.01f);
        Assert.Contains(lights, l => (l.transform.position - (m.Ball.transform.position + Vector3.up * 3)).magnitude < 0.01f);
        var volume = Object.FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None).Single();
        var colors = volume.sharedProfile.components.OfType<UnityEngine.Rendering.Universal.ColorAdjustments>().Single();
        Assert.Equal(-6.4f, colors.postExposure.value, 3);
    }

    [Fact]
    public void FairwayFeverShiftsTheHueAndEndsWithItsVolume()
    {
        W2.Match();
        Events.Option(ChaosEvent.Fever, 1, 1);
        Events.Start(ChaosEvent.Fever);
        Plugin.Run(0.5f);
        var volume = Object.FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None).Single();
        var colors = volume.sharedProfile.components.OfType<UnityEngine.Rendering.Universal.ColorAdjustments>().Single();
        Assert.True(colors.hueShift.overrideState);
        // The hue follows sin(time × 1.6) × 140 × 0.55, checked against the current Time.time.
        Assert.Equal(Mathf.Sin(Time.time * 1.6f) * 140f * 0.55f, colors.hueShift.value, 1);
        Assert.True(GameManager.Camera.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderPostProcessing);
        Plugin.Run(1f);
        // With option 1 at 1, the volume is gone 1.5 s after the start.
        Assert.Empty(Object.FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None));
    }

    [Fact]
    public void IndividualPlayerSizeGrowsTheGolferToItsRoll()
    {
        var m = W2.Match();
        // Both size bounds are 200, so the roll is fixed and the golfer reaches scale 2.
        Events.Option(ChaosEvent.RandomPlayerSize, 2, 200);
        Events.Option(ChaosEvent.RandomPlayerSize, 3, 200);
        Events.Start(ChaosEvent.RandomPlayerSize);
        Plugin.Run(5f);
        Assert.Equal(2f, m.Player.Movement.GetEffectiveCharacterScale(), 2);
    }

    [Fact]
    public void GhostGolfersHideOtherGolfersButNotYourself()
    {
        var m = W2.Match();
        var (rival, _) = Golfers.Rival(new Vector3(5, 0, 0), 2);
        var vfx = rival.gameObject.AddComponent<PlayerVfx>();
        Events.Option(ChaosEvent.GhostGolfers, 1, 1);
        Events.Start(ChaosEvent.GhostGolfers);
        EngineLoop.Step();
        // The rival is hidden, while the host sees themselves only as transparent.
        Assert.Equal(PlayerVfx.InvisibilityVfxType.Hidden, vfx.CurrentInvisibilityVfxType);
        Assert.Equal(PlayerVfx.InvisibilityVfxType.Transparent, m.Player.Vfx.CurrentInvisibilityVfxType);
        Plugin.Run(1.2f);
        // After 1.2 s more the event has ended and the rival's invisibility is cleared.
        Assert.Equal(PlayerVfx.InvisibilityVfxType.None, vfx.CurrentInvisibilityVfxType);
    }

    [Fact]
    public void LeaderHuntMovesTheStolenShareToWhoeverKnocksTheLeaderOut()
    {
        var m = W2.Match();
        var (rival, _) = Golfers.Rival(new Vector3(5, 0, 0), 2);
        // The rival, guid 2, leads with 100, and the host, guid 1, has 20.
        W2.Score(2, 100);
        W2.Score(1, 20);
        Events.Start(ChaosEvent.Leader);
        rival.Movement.TryKnockOut(m.Player, KnockoutType.None, false, Vector3.zero, 0, Vector3.zero, ElectromagnetShieldHitBlockType.None,
            ItemUseId.Invalid, false, ProjectileReflectionData.NotReflected, false, out _, out _);
        // Knocking out the leader moves 5 points from the leader to the host, and the host also
        // gains 1 more: 100 becomes 95 and 20 becomes 26.
        Assert.Equal(95, Golfers.Score(2));
        Assert.Equal(20 + 1 + 5, Golfers.Score(1));
    }

    [Fact]
    public void ComebackIsRealGivesLastPlaceAShareOfTheLeaderScore()
    {
        W2.Match();
        Golfers.Rival(new Vector3(5, 0, 0), 2);
        W2.Score(2, 40);
        // Option 2 at 25 gives last place 25% of the leader's 40, which is 10. The leader keeps
        // 40.
        Events.Option(ChaosEvent.Comeback, 2, 25);
        Events.Start(ChaosEvent.Comeback);
        Assert.Equal(10, Golfers.Score(1));
        Assert.Equal(40, Golfers.Score(2));
    }

    [Fact]
    public void MysteryRunsAHiddenTimedEffect()
    {
        W2.Match();
        // Option 0 is 1 only for Moon and Mystery, so Mystery can only pick Moon as its hidden
        // effect.
        foreach (var o in EventCatalog.All) Events.Option(o.Id, 0, o.Id == ChaosEvent.Moon || o.Id == ChaosEvent.Mystery ? 1 : 0);
        Events.Start(ChaosEvent.Mystery);
        EngineLoop.Step();
        Assert.Equal(ChaosEvent.Moon, Expansion.Hidden);
        Assert.True(ChaosEvents.Active(ChaosEvent.Moon));
    }

    [Fact]
    public void GetLostSendsTheGolferToASpotAtTheSetDistance()
    {
        var m = W2.Match();
        Events.Option(ChaosEvent.LostGolfers, 2, 20);
        Events.Option(ChaosEvent.LostGolfers, 3, 20);
        var start = m.Player.transform.position;
        Events.Start(ChaosEvent.LostGolfers);
        Plugin.Run(2.5f);
        // At 2.5 s the golfer has not been moved.
        Assert.Equal(start, m.Player.transform.position);
        Plugin.Run(1f);
        // By 3.5 s the horizontal distance from the start equals the set 20, at whole-unit
        // precision.
        Assert.Equal(20f, Vector3.ProjectOnPlane(m.Player.transform.position - start, Vector3.up).magnitude, 0);
    }

    [Fact]
    public void SlipperyFingersDropsTheItemInsteadOfUsingIt()
    {
        var m = W2.Match();
        var bag = m.Player.Inventory;
        Assert.True(bag.ServerTryAddItem(ItemType.FreezeBomb, 1));
        bag.SelectItemAt(0);
        // Option 2 at 100 makes every use a drop.
        Events.Option(ChaosEvent.Slippery, 2, 100);
        Events.Start(ChaosEvent.Slippery);
        Assert.True(bag.TryUseItem(false));
        Assert.Equal(ItemType.None, bag.GetEffectivelyEquippedItem());
        // The use call succeeds, but the item is gone and the use timestamp stays 0.
        Assert.Equal(0d, bag.ItemUseTimestamp);
    }

    [Fact]
    public void SlipperyCourseTripsARunningGolferIntoASlideAndAFall()
    {
        var m = W2.Match();
        Events.Option(ChaosEvent.Slip, 2, 30);
        Events.Option(ChaosEvent.Slip, 3, 30);
        Events.Option(ChaosEvent.Slip, 4, 9);
        m.Player.GetComponent<PlayerInput>().MoveAction.Set(new Vector2(0, 1));
        // The golfer runs for 0.3 s first, so they already have speed when the event starts.
        Plugin.Run(0.3f);
        Events.Start(ChaosEvent.Slip);
        Plugin.Run(0.6f);
        // The golfer is sliding after 0.6 s and knocked out 0.5 s later.
        Assert.Equal(DivingState.Sliding, m.Player.Movement.DivingState);
        Plugin.Run(0.5f);
        Assert.True(m.Player.Movement.IsKnockedOut);
    }

    [Fact]
    public void BumperGolfersBounceTwoGolfersApartWhenTheyMeet()
    {
        var m = W2.Match();
        // The remote rival stands 0.6 units to the host's right, and the host walks right into
        // them.
        var (rival, conn) = Golfers.Remote(m.Player.transform.position + new Vector3(0.6f, 0, 0), 2);
        m.Player.GetComponent<PlayerInput>().MoveAction.Set(new Vector2(1, 0));
        Events.Start(ChaosEvent.Bumper);
        EngineLoop.Run(2);
        var v = m.Player.AsEntity.Rigidbody.linearVelocity;
        // After two frames the host bounces back along -x and upward. The rival's connection has
        // been sent a Launch message.
        Assert.True(v.x < -2f && v.y > 1f, v.ToString());
        Assert.NotEmpty(Messages.Got(conn, "Launch"));
    }

    [Fact]
    public void FlagSeekerBendsTheShotTowardTheFlag()
    {
        var m = W2.Match();
        Events.Option(ChaosEvent.Seek, 3, 90);
        Events.Option(ChaosEvent.Seek, 4, 90);
        Events.Start(ChaosEvent.Seek);
        // The shot starts at a 45 degree heading. Within 0.3 s it must bend to between 0 and 30.
        W2.Swing(m.Ball, new Vector3(1, 0.3f, 1), m.Player.AsGolfer);
        Plugin.Run(0.3f);
        Assert.InRange(W2.Heading(m.Ball.Rigidbody.linearVelocity), 0f, 30f);
    }

    [Fact]
    public void DroneControllerSteersTheFlyingBallWhereTheOwnerLooks()
    {
        var m = W2.Match();
        var eye = new GameObject("Camera").AddComponent<Camera>();
        // The camera looks along -x, a heading of -90.
        eye.transform.rotation = Quaternion.LookRotation(Vector3.left);
        GameManager.Camera = eye;
        Events.Option(ChaosEvent.Drone, 2, 180);
        Events.Start(ChaosEvent.Drone);
        W2.Swing(m.Ball, new Vector3(0, 1, 1), m.Player.AsGolfer, 1f);
        Plugin.Run(0.3f);
        // A shot hit toward +z, heading 0, turns toward the camera's view and ends between -70 and
        // -20.
        Assert.InRange(W2.Heading(m.Ball.Rigidbody.linearVelocity), -70f, -20f);
    }

    [Fact]
    public void StickyBallsPinTheShotToTheFirstSurfaceItTouches()
    {
        var m = W2.Match();
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(3, 1, 0.6f);
        Events.Start(ChaosEvent.Sticky);
        W2.Swing(m.Ball, new Vector3(1, 0.2f, 0), m.Player.AsGolfer);
        EngineLoop.Step();
        var at = m.Ball.Rigidbody.position;
        // Simulates a contact with the wall at the ball's current spot, with a normal pointing
        // along -x.
        Contacts.Touch(m.Ball, wall, m.Ball.Rigidbody.linearVelocity, at, Vector3.left, m.Ball.Collider);
        Plugin.Run(0.5f);
        // The ball then stays within 0.01 of the contact point for 0.5 s.
        Assert.True(Vector3.Distance(at, m.Ball.Rigidbody.position) < 0.01f);
    }

    [Fact]
    public void CommunistBallsLetYouHitARivalBallForAPenaltyStroke()
    {
        var m = W2.Match();
        var (rival, _) = Golfers.Rival(new Vector3(10, 0, 0), 2);
        rival.AsGolfer.ServerSpawnBall(new Vector3(1, 0.05f, 0), Quaternion.identity);
        var ball = rival.AsGolfer.OwnBall;
        Events.Start(ChaosEvent.Communist);
        W2.Swing(ball, Vector3.forward, m.Player.AsGolfer);
        // The host can move the rival's ball, and the host is charged 1 stroke for it.
        Assert.True(ball.Rigidbody.linearVelocity.z > 1f);
        Assert.Equal(1, W2.Strokes(1));
    }

    [Fact]
    public void ScammerBallsSurroundYourBallWithDecoysUntilTheEventEnds()
    {
        var m = W2.Match();
        Events.Option(ChaosEvent.Scammer, 1, 1);
        Events.Start(ChaosEvent.Scammer);
        EngineLoop.Step();
        var decoys = Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None).Where(BallEffects.IsDecoy).ToArray();
        // Six decoys surround the real ball, each at least 0.4 units away.
        Assert.Equal(6, decoys.Length);
        Assert.All(decoys, d => Assert.True(Vector3.Distance(d.transform.position, m.Ball.transform.position) >= 0.4f));
        Plugin.Run(1.2f);
        // With option 1 at 1, every decoy is gone 1.2 s later.
        Assert.DoesNotContain(Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None), BallEffects.IsDecoy);
    }

    [Theory]
    [InlineData(false, 0f, 3f)]
    [InlineData(true, 4f, 5f)]
    public void IcySurfaceLetsARollingBallKeepItsSpeed(bool icy, float low, float high)
    {
        var m = W2.Match();
        m.Ball.gameObject.AddComponent<W2Hold>();
        if (icy) Events.Start(ChaosEvent.Ice);
        Plugin.Run(0.2f);
        // Rolling starts at 5 along x once the ball has settled for 0.2 s.
        m.Ball.Rigidbody.linearVelocity = new Vector3(5, 0, 0);
        Plugin.Run(1f);
        // After 1 s a stock ball has slowed to 3 or less, while the icy one keeps 4 to 5.
        Assert.InRange(Vector3.ProjectOnPlane(m.Ball.Rigidbody.linearVelocity, Vector3.up).magnitude, low, high);
    }

    [Fact]
    public void MagnetHolePullsARestingBallTowardTheCup()
    {
        var m = W2.Match();
        W1.Hole(new Vector3(0, 0, 10.6f));
        // Half a second lets the ball settle before its start position is taken.
        Plugin.Run(0.5f);
        float start = m.Ball.transform.position.z;
        Events.Start(ChaosEvent.MagnetCup);
        Plugin.Run(1f);
        Assert.True(m.Ball.transform.position.z > start + 0.1f);
    }

    [Fact]
    public void RandomCartSizeGivesTheCartItsRolledSize()
    {
        var m = W2.Match();
        Events.Option(ChaosEvent.RandomCartSize, 2, 250);
        Events.Option(ChaosEvent.RandomCartSize, 3, 250);
        Events.Start(ChaosEvent.RandomCartSize);
        // The host is seated first, so the rider's scale is checked along with the cart's.
        Assert.True(m.Cart.ServerTryAssignPassengerToSeat(m.Player));
        Plugin.Run(5f);
        // Options 2 and 3 at 250 fix the rolled size at 2.5 for both the cart and its rider.
        Assert.Equal(2.5f, m.Cart.transform.localScale.x, 2);
        Assert.Equal(2.5f, m.Player.Movement.GetEffectiveCharacterScale(), 2);

        // A rider who gets out goes back to their own size while the event still runs.
        m.Player.ExitGolfCart();
        Plugin.Run(3f);
        Assert.Equal(1f, m.Player.Movement.GetEffectiveCharacterScale(), 2);
    }

    [Fact]
    public void RandomItemSizeResizesLooseItems()
    {
        W2.Match();
        var go = new GameObject("Item");
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhysicalItem>().ItemType = ItemType.FreezeBomb;
        // The item is spawned on the server so the event can find it as a loose item.
        NetworkServer.Spawn(go);
        Events.Option(ChaosEvent.RandomItemSize, 2, 40);
        Events.Option(ChaosEvent.RandomItemSize, 3, 40);
        Events.Start(ChaosEvent.RandomItemSize);
        Plugin.Run(5f);
        // Options at 40 give the item a scale of 0.4.
        Assert.Equal(0.4f, go.transform.localScale.x, 2);
    }

    [Fact]
    public void MinefieldLaysSpacedMinesAroundTheCupAwayFromGolfersThatLieArmedUntilAGolferComesNear()
    {
        var m = W2.Match();
        var cup = Object.FindFirstObjectByType<GolfHole>().transform.position;
        // The host is placed 10 units from the cup, so mines have to keep clear of them.
        m.Player.transform.position = cup + new Vector3(10, 0, 0);
        Events.Start(ChaosEvent.Field);
        var mines = Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None).Where(x => x.gameObject.activeInHierarchy).ToArray();
        var spots = mines.Select(x => x.transform.position).ToArray();
        // Between 8 and 12 mines are laid, each 7 to 50.1 units from the cup, at least 8 from the
        // host and at least 6 from each other.
        Assert.InRange(spots.Length, 8, 12);
        foreach (var a in spots)
        {
            Assert.InRange(Vector3.Distance(a, cup), 7f, 50.1f);
            Assert.True(Vector3.Distance(a, m.Player.transform.position) >= 8f);
            Assert.All(spots, b => Assert.True(a == b || Vector3.Distance(a, b) >= 6f));
        }
        Plugin.Run(6f);
        // After 6 s every mine is armed.
        Assert.All(mines, x => Assert.Equal(LandmineArmState.Armed, x.ArmingState));
        m.Player.transform.position = mines[0].transform.position + Vector3.right * 0.3f;
        Plugin.Run(0.2f);
        // Stepping 0.3 units from the first mine sets off that mine alone. Destroyed mines read as
        // null through Unity's ==, and the host is thrown at more than 5 units per second.
        Assert.Equal(mines.Length - 1, mines.Count(x => x != null));
        Assert.True(m.Player.AsEntity.Rigidbody.linearVelocity.magnitude > 5f);
    }

    [Fact]
    public void MovingHoleJumpsTheCupToAGreenSpotWithinTheRadius()
    {
        W2.Match();
        var hole = Object.FindFirstObjectByType<GolfHole>();
        var cup = hole.transform.position;
        Events.Start(ChaosEvent.MoveCup);
        EngineLoop.Run(2);
        // Two frames set the CupMoved flag to 1, and the cup moves up to 8 units across the
        // ground.
        Assert.Equal(1f, ChaosEvents.Read(Expansion.CupMoved));
        var moved = Vector3.ProjectOnPlane(hole.transform.position - cup, Vector3.up).magnitude;
        Assert.InRange(moved, 0.01f, 8f);
    }

    [Fact]
    public void BackToSpawnReturnsGolferAndBallToTheTeeAndClearsTheCountdown()
    {
        var m = W2.Match();
        var spot = new GameObject("Tee spot").AddComponent<TeeingSpot>();
        spot.transform.position = new Vector3(20, 0, 20);
        m.Player.AsGolfer.ServerSetTeeingSpot(spot);
        m.Player.transform.position = new Vector3(40, 0, 40);
        Events.Start(ChaosEvent.BackToSpawn);
        EngineLoop.Step();
        Assert.Equal(new Vector3(20, 0, 20), m.Player.transform.position);
        // The ball lands about one unit ahead of the tee spot along +z.
        Assert.True(Vector3.Distance(new Vector3(20, 0, 21), m.Ball.transform.position) < 0.5f);
        // The countdown is cleared to float.MaxValue.
        Assert.Equal(float.MaxValue, SingletonNetworkBehaviour<CourseManager>.Instance.CountdownRemainingTime);
    }

    [Fact]
    public void JustFinishAlreadyPutsEveryoneOnTheGreenWithAFiveSecondCountdown()
    {
        var m = W2.Match();
        var cup = Object.FindFirstObjectByType<GolfHole>().transform.position;
        Golfers.Rival(new Vector3(5, 0, 5), 2).Item1.AsGolfer.ServerSpawnBall(new Vector3(5, 0.05f, 6), Quaternion.identity);
        Events.Start(ChaosEvent.JustFinish);
        EngineLoop.Step();
        var balls = Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None);
        Assert.Equal(2, balls.Length);
        // Both balls end 5 units from the cup across the ground, and the host stands within 1.5
        // units of their own ball.
        Assert.All(balls, b => Assert.Equal(5f, Vector3.ProjectOnPlane(b.transform.position - cup, Vector3.up).magnitude, 1));
        Assert.True(Vector3.Distance(m.Player.transform.position, m.Ball.transform.position) < 1.5f);
        var course = SingletonNetworkBehaviour<CourseManager>.Instance;
        Assert.Equal(MatchState.FinalCountdown, CourseManager.MatchState);
        // The match enters FinalCountdown with between 4.9 and 5 s left.
        Assert.InRange(course.CountdownRemainingTime, 4.9f, 5f);
    }
}
