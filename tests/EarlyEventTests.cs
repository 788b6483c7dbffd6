/*
 * Tests for events 0 to 41. Each test builds a hosted match through W1, starts one event by the
 * host's test path, steps the engine, and reads the result back from physics, rules, chat or
 * spawned objects. W1 keeps the current match handles in a static field, and Carts and Draws read
 * that field, so Match must be called first in every test. Many tests set the same value into two
 * option slots of an event so that the event's rolled amount comes out as that value.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using R = MatchSetupRules.Rule;

// Events 0-41: start each one as the host's test command does in a hosted match, step the engine, read the effect back.
internal static class W1
{
    /// <summary>
    /// Handles of the match most recently built by Match. Carts and Draws read these handles, so
    /// they need Match to have run first.
    /// </summary>
    internal static HostedMatch.Handles M;

    /// <summary>
    /// Builds a fresh match, clears chat history and steps once. After that, message checks see
    /// only text from this test and the match's objects have run their first update.
    /// </summary>
    internal static HostedMatch.Handles Match()
    {
        M = Plugin.Match();
        TextChatUi.Messages.Clear();
        EngineLoop.Step();
        return M;
    }

    /// <summary>
    /// Reads a match rule by its raw numeric key. The tests name these rules only by number.
    /// </summary>
    internal static float Rule(int key) => MatchSetupRules.GetValue((R)key);

    // The start's hole, moved to the given spot.
    internal static GolfHole Hole(Vector3 at)
    {
        // Takes the first GolfHole found in the scene and moves it, then steps so that events
        // aiming at the cup see the new spot.
        var hole = Object.FindFirstObjectByType<GolfHole>();
        hole.transform.position = at;
        EngineLoop.Step();
        return hole;
    }

    /// <summary>
    /// Lists only carts that an event spawned. The match's own cart and inactive carts are left
    /// out, so a fresh match gives an empty array.
    /// </summary>
    internal static GolfCartInfo[] Carts => Object.FindObjectsByType<GolfCartInfo>(FindObjectsSortMode.None).Where(c => c != M.Cart && c.gameObject.activeInHierarchy).ToArray();

    internal static Vector3 Swing(Hittable target, PlayerGolfer hitter, Vector3 direction, float power = 1f)
    {
        // Velocity is zeroed before the hit, so the returned velocity is the launch from this
        // swing alone. Tests can then compare magnitudes before and after an event.
        target.AsEntity.Rigidbody.linearVelocity = Vector3.zero;
        target.HitWithGolfSwing(Vector3.zero, direction, power, false, null, false, SwingType.FULL, hitter);
        return target.AsEntity.Rigidbody.linearVelocity;
    }

    /// <summary>
    /// All active physical items in the scene. Item events are checked by counting and placing
    /// these.
    /// </summary>
    internal static PhysicalItem[] Loose => Object.FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None).Where(i => i.gameObject.activeInHierarchy).ToArray();

    // Random draws on: only the listed events are switched on, with the given interval.
    internal static void Draws(float interval, params ChaosEvent[] only)
    {
        // Switches every catalog event off except those listed, using each event's Key(0) rule, so
        // a timed draw can only land on the chosen ones.
        foreach (var option in EventCatalog.All) M.Rules.SetValue(option.Key(0), only.Contains(option.Id) ? 1f : 0f);
        // The interval goes to rule 20481 and rule 20480 is set to 1 to turn draws on. With an
        // interval of 30 the first draw comes at 15 s, which is why the draw tests run 15.1 s.
        M.Rules.SetValue((R)20481, interval);
        M.Rules.SetValue((R)20480, 1f);
        EngineLoop.Step();
    }

    internal static BoxCollider Wall(Vector3 at, Vector3 size)
    {
        // Bare static collider with no rigidbody, used as a surface for the bank-shot contact.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = at;
        wall.size = size;
        return wall;
    }
}

public class EarlyEventTests
{
    [Fact]
    public void SharedPlayerSizeGrowsEveryGolferToTheRolledSize()
    {
        var m = W1.Match();
        // Both option slots set to 200 give a character scale of 2 after 3 s, so the value reads
        // as a percent.
        Events.Option(ChaosEvent.Size, 2, 200);
        Events.Option(ChaosEvent.Size, 3, 200);
        Events.Start(ChaosEvent.Size);
        Plugin.Run(3f);
        Assert.Equal(2f, m.Player.Movement.GetEffectiveCharacterScale(), 2);
    }

    [Fact]
    public void SwingPowerEventScalesTheBallLaunch()
    {
        var m = W1.Match();
        var ball = m.Ball.AsEntity.AsHittable;
        // Baseline launch speed before the event. Options 2 and 3 at 250 must then make the same
        // swing 2.5 times faster.
        float normal = W1.Swing(ball, m.Player.AsGolfer, Vector3.forward).magnitude;
        Events.Option(ChaosEvent.Swing, 2, 250);
        Events.Option(ChaosEvent.Swing, 3, 250);
        Events.Start(ChaosEvent.Swing);
        EngineLoop.Step();
        Assert.Equal(2.5f * normal, W1.Swing(ball, m.Player.AsGolfer, Vector3.forward).magnitude, 2);
    }

    [Fact]
    public void CrazyGolfCartsRaiseCartSpeedAccelerationAndBrakesUntilTheEnd()
    {
        W1.Match();
        Events.Start(ChaosEvent.CrazyCarts);
        EngineLoop.Step();
        // While the event runs, rules 4, 18243 and 18244 read 50, 10 and 25. After 30.5 s rule 4
        // is back at 1, so the event restores its rules when it ends.
        Assert.Equal(new[] { 50f, 10f, 25f }, new[] { W1.Rule(4), W1.Rule(18243), W1.Rule(18244) });
        Plugin.Run(30.5f);
        Assert.Equal(1f, W1.Rule(4));
    }

    [Fact]
    public void StopAndStareSlowsRunningToTheSetPercent()
    {
        var m = W1.Match();
        var body = m.Player.AsEntity.Rigidbody;
        // Holds forward input and runs 0.2 s so that the z speed is measured while running. With
        // option 2 at 60 the speed after the event must be 0.6 times that baseline.
        m.Player.GetComponent<PlayerInput>().MoveAction.Set(new Vector2(0f, 1f));
        Plugin.Run(0.2f);
        float normal = body.linearVelocity.z;
        Events.Option(ChaosEvent.Slow, 2, 60);
        Events.Start(ChaosEvent.Slow);
        Plugin.Run(0.2f);
        Assert.Equal(0.6f * normal, body.linearVelocity.z, 2);
    }

    [Fact]
    public void HugeKnockbackTriplesTheKnockbackGolfersTake()
    {
        var m = W1.Match();
        var body = m.Player.AsEntity.Rigidbody;
        // Velocity is zeroed before each dive hit, so each reading is that hit's knockback alone.
        // The second reading must be three times the first.
        body.linearVelocity = Vector3.zero;
        m.Player.AsEntity.AsHittable.HitWithDive(new Vector3(4f, 0f, 0f), null);
        float normal = body.linearVelocity.x;
        Events.Start(ChaosEvent.Knockback);
        EngineLoop.Step();
        body.linearVelocity = Vector3.zero;
        m.Player.AsEntity.AsHittable.HitWithDive(new Vector3(4f, 0f, 0f), null);
        Assert.Equal(3f * normal, body.linearVelocity.x, 2);
    }

    [Fact]
    public void ShootingBackwardsSendsTheBallAwayFromTheAim()
    {
        var m = W1.Match();
        Events.Start(ChaosEvent.Backwards);
        EngineLoop.Step();
        // Aims forward and upward. Under the event the ball must travel backwards in z but still
        // rise.
        var v = W1.Swing(m.Ball.AsEntity.AsHittable, m.Player.AsGolfer, new Vector3(0f, 0.5f, 1f));
        Assert.True(v.z < 0f && v.y > 0f);
    }

    [Fact]
    public void ExtremeWindBlowsFromTheCupTowardsTheGolfersAtTheSetSpeed()
    {
        W1.Match();
        // Cup placed 100 m along negative x from the golfer. The wind manager must then report
        // angle 90 and speed 300.
        W1.Hole(new Vector3(-100f, 0f, 0f));
        Events.Start(ChaosEvent.Wind);
        EngineLoop.Step();
        var wind = SingletonNetworkBehaviour<WindManager>.Instance;
        Assert.Equal((90, 300), (wind.NetworkcurrentWindAngle, wind.NetworkcurrentWindSpeed));
    }

    [Fact]
    public void FreeGolfCartParksACartInFrontOfEachGolfer()
    {
        var m = W1.Match();
        Events.Start(ChaosEvent.FreeCarts);
        EngineLoop.Step();
        // Exactly one spawned cart, and it must stand between 1 m and 12 m from the golfer.
        var cart = Assert.Single(W1.Carts);
        Assert.InRange(Vector3.Distance(cart.transform.position, m.Player.transform.position), 1f, 12f);
    }

    [Fact]
    public void GolfCartRainDropsCartsAroundEachGolfer()
    {
        var m = W1.Match();
        Events.Start(ChaosEvent.CartRain);
        EngineLoop.Step();
        var carts = W1.Carts;
        Assert.Equal(2, carts.Length);
        // Two carts, each more than 1 m above the golfer, which shows they are dropped rather than
        // placed on the ground.
        Assert.All(carts, c => Assert.True(c.transform.position.y > m.Player.transform.position.y + 1f));
    }
    [Fact]
    public void HitOtherPlayersBallsLetsAGolferSwingAtABallNotTheirs()
    {
        var m = W1.Match();
        // A second ball spawned near the golfer that is not theirs. Before the event, a swing at
        // it must leave it at zero velocity.
        var other = Object.Instantiate(GameManager.GolfSettings.BallPrefab, new Vector3(0f, 0.05f, -0.6f), Quaternion.identity).GetComponent<Hittable>();
        NetworkServer.Spawn(other.gameObject);
        Assert.Equal(Vector3.zero, W1.Swing(other, m.Player.AsGolfer, Vector3.forward));
        Events.Start(ChaosEvent.OtherBalls);
        EngineLoop.Step();
        Assert.True(W1.Swing(other, m.Player.AsGolfer, Vector3.forward).z > 1f);
    }

    [Fact]
    public void ExplosiveSwingBlastsAtTheHitPoint()
    {
        var m = W1.Match();
        Events.Start(ChaosEvent.Explosive);
        EngineLoop.Step();
        var body = m.Player.AsEntity.Rigidbody;
        // The hitter's own velocity is zeroed before the swing. Any speed afterwards comes from
        // the blast at the ball, not from the swing.
        body.linearVelocity = Vector3.zero;
        W1.Swing(m.Ball.AsEntity.AsHittable, m.Player.AsGolfer, Vector3.forward);
        Assert.True(body.linearVelocity.sqrMagnitude > 1f);
    }

    [Fact]
    public void BankShotReboundsOffAWallFasterOncePerShot()
    {
        var m = W1.Match();
        var wall = W1.Wall(new Vector3(0f, 1f, 3f), new Vector3(10f, 2f, 1f));
        Events.Start(ChaosEvent.Bank);
        EngineLoop.Step();
        // Zero-power swing, so the velocity that reaches the wall comes from the engine step after
        // the shot.
        W1.Swing(m.Ball.AsEntity.AsHittable, m.Player.AsGolfer, Vector3.forward, 0f);
        EngineLoop.Step();
        var incoming = m.Ball.Rigidbody.linearVelocity;
        Contacts.Touch(m.Ball, wall, Vector3.back);
        // The first wall contact reverses z and scales it by 1.5, for example incoming 4 becomes
        // -6.
        Assert.Equal(-1.5f * incoming.z, m.Ball.Rigidbody.linearVelocity.z, 2);
        // Velocity is reset to the incoming value and the wall is touched again without a new
        // shot. The velocity must stay unchanged, which proves the boost applies once per shot.
        m.Ball.Rigidbody.linearVelocity = incoming;
        Contacts.Touch(m.Ball, wall, Vector3.back);
        Assert.Equal(incoming, m.Ball.Rigidbody.linearVelocity);
    }

    [Fact]
    public void FollowThroughLaunchesTheGolferAfterTheirShot()
    {
        var m = W1.Match();
        Events.Start(ChaosEvent.Follow);
        EngineLoop.Step();
        var shot = W1.Swing(m.Ball.AsEntity.AsHittable, m.Player.AsGolfer, new Vector3(0f, 0.3f, 1f));
        Plugin.Run(0.5f);
        // The golfer is still nearly at rest 0.5 s after the shot. By 1.05 s they move at 0.6 of
        // the shot speed, capped at 35. For example, a 70 m/s shot gives 35 and a 20 m/s shot
        // gives 12.
        Assert.True(m.Player.AsEntity.Rigidbody.linearVelocity.magnitude < 1f);
        Plugin.Run(0.55f);
        Assert.Equal(Mathf.Min(0.6f * shot.magnitude, 35f), m.Player.AsEntity.Rigidbody.linearVelocity.magnitude, 0);
    }

    [Fact]
    public void ComingHomeSendsTheGolfersOwnBallAfterThemAndKnocksThemOut()
    {
        var m = W1.Match();
        // Ball placed 12 m ahead in z. After 1 s it must head back towards the golfer at more than
        // 2 m/s, and by 2.5 s the golfer must be knocked out.
        m.Ball.transform.position = new Vector3(0f, 0.05f, 12f);
        EngineLoop.Step();
        Events.Start(ChaosEvent.ComingHome);
        Plugin.Run(1f);
        Assert.True(m.Ball.AsEntity.Rigidbody.linearVelocity.z < -2f);
        Plugin.Run(1.5f);
        Assert.True(m.Player.Movement.IsKnockedOut);
    }

    [Fact]
    public void DrunkShotVeersAMovingBall()
    {
        var m = W1.Match();
        Events.Option(ChaosEvent.Drunk, 5, 180);
        Events.Option(ChaosEvent.Drunk, 2, 180);
        Events.Start(ChaosEvent.Drunk);
        // Rule 21519 already holds 180 right after Start, before any step.
        Assert.Equal(180f, W1.Rule(21519));
        var body = m.Ball.AsEntity.Rigidbody;
        // Gravity is off and the ball is lifted to 3 m, so it flies straight with no ground
        // contact. Any sideways x speed after 5 steps then comes from the event.
        body.useGravity = false;
        m.Ball.transform.position = new Vector3(0f, 3f, 0.6f);
        W1.Swing(m.Ball.AsEntity.AsHittable, m.Player.AsGolfer, Vector3.forward);
        EngineLoop.Run(5);
        Assert.True(Mathf.Abs(body.linearVelocity.x) > 0.5f);
    }

    [Fact]
    public void RubberBallsBounceBackUpToTheRolledShareOfTheDrop()
    {
        var m = W1.Match();
        // Wind is zeroed so that it cannot change the drop or the rebound height.
        SingletonNetworkBehaviour<WindManager>.Instance.NetworkcurrentWindSpeed = 0;
        Events.Option(ChaosEvent.Rubber, 3, 150);
        Events.Option(ChaosEvent.Rubber, 4, 150);
        Events.Start(ChaosEvent.Rubber);
        Assert.Equal(150f, W1.Rule(21744));
        var body = m.Ball.Rigidbody;
        body.position = m.Ball.transform.position = new Vector3(5f, 1f, 5f);
        body.linearVelocity = new Vector3(0f, 8f, 0f);
        float peak = 1f;
        // Steps until the ball has passed its peak and come down below 0.05 m, tracking the
        // highest point. The fall is that peak minus the landing height.
        while (body.linearVelocity.y > 0f || body.position.y > 0.05f) { EngineLoop.Step(); peak = Mathf.Max(peak, body.position.y); }
        float fall = peak - body.position.y, low = body.position.y;
        // A forced ground contact with an upward normal, standing in for the bounce on the
        // terrain.
        Contacts.Touch(m.Ball, Object.FindFirstObjectByType<TerrainCollider>(), Vector3.up);
        peak = low;
        do { EngineLoop.Step(); peak = Mathf.Max(peak, body.position.y); } while (body.linearVelocity.y > 0f);
        // Steps until the ball stops rising. With 150 rolled, the rebound must reach at least 1.42
        // times the fall. For example, a 4 m fall must bounce at least 5.68 m.
        Assert.True(peak - low >= 1.42f * fall, $"{peak - low} after a fall of {fall}");
    }
    [Fact]
    public void ZombieGolfCartWakesTheFreeCartBlindAfterTheDelay()
    {
        W1.Match();
        Events.Option(ChaosEvent.ZombieCarts, 2, 1);
        Events.Start(ChaosEvent.ZombieCarts);
        Plugin.Run(0.5f);
        // With option 2 at 1, the spawned cart is not yet blinded at 0.5 s but is blinded by 1.2
        // s.
        var cart = Assert.Single(W1.Carts);
        Assert.Null(cart.GetComponent<BlindedCart>());
        Plugin.Run(0.7f);
        Assert.NotNull(cart.GetComponent<BlindedCart>());
        Assert.Equal(1f, W1.Rule(21745));
    }

    [Fact]
    public void HoleProtectionKeepsAGolferOutOfTheShieldAndKnocksThemOut()
    {
        var m = W1.Match();
        W1.Hole(new Vector3(12f, 0f, 5f));
        // Golfer starts 6 m from the cup and walks towards it for 1.5 s. They must stay more than
        // 3.5 m away and end up knocked out.
        m.Player.transform.position = new Vector3(6f, 0f, 5f);
        Events.Start(ChaosEvent.Protection);
        EngineLoop.Step();
        m.Player.GetComponent<PlayerInput>().MoveAction.Set(new Vector2(1f, 0f));
        Plugin.Run(1.5f);
        Assert.True(m.Player.transform.position.x < 12f - 3.5f);
        Assert.True(m.Player.Movement.IsKnockedOut);
    }

    [Fact]
    public void CarpetBombDropsRocketsAlongTheLineFromTheCup()
    {
        W1.Match();
        // Cup at x = 30. Each rocket must lie within x from -12 to 42, and all must be high in the
        // air (y above 10).
        W1.Hole(new Vector3(30f, 0f, 5f));
        Events.Start(ChaosEvent.Carpet);
        Plugin.Run(0.5f);
        var rockets = Object.FindObjectsByType<Rocket>(FindObjectsSortMode.None).Where(r => r.gameObject.activeInHierarchy).ToArray();
        Assert.InRange(rockets.Length, 2, 4);
        Assert.All(rockets, r => Assert.InRange(r.transform.position.x, -12f, 42f));
        Assert.All(rockets, r => Assert.True(r.transform.position.y > 10f));
    }

    [Fact]
    public void HotPotatoGoesToAGolferAndBlowsUpOnThemAtTheEnd()
    {
        var m = W1.Match();
        // Option 1 at 1 makes the potato blow up on its holder within the 1.1 s run that follows.
        Events.Option(ChaosEvent.Potato, 1, 1);
        Events.Start(ChaosEvent.Potato);
        EngineLoop.Step();
        Assert.Contains(TextChatUi.Messages, t => t.Contains("has the Hot Potato!"));
        // Velocity is zeroed after the chat announcement, so the later speed above 3 comes from
        // the blast.
        m.Player.AsEntity.Rigidbody.linearVelocity = Vector3.zero;
        Plugin.Run(1.1f);
        Assert.True(m.Player.AsEntity.Rigidbody.linearVelocity.magnitude > 3f);
    }

    [Fact]
    public void HotPotatoBlastKnockbackFollowsItsSetting()
    {
        // Builds a new match on each call, so the two blasts do not share state. Only horizontal
        // speed is measured, so the vertical part of the blast is left out.
        float Blast(float percent)
        {
            var m = W1.Match();
            Events.Option(ChaosEvent.Potato, 1, 1);
            Events.Option(ChaosEvent.Potato, 3, percent);
            Events.Start(ChaosEvent.Potato);
            EngineLoop.Step();
            m.Player.AsEntity.Rigidbody.linearVelocity = Vector3.zero;
            Plugin.Run(1.1f);
            return Vector3.ProjectOnPlane(m.Player.AsEntity.Rigidbody.linearVelocity, Vector3.up).magnitude;
        }
        float normal = Blast(100f);
        // A 300 setting must give three times the horizontal knockback of a 100 setting, within
        // one decimal.
        Assert.Equal(normal * 3f, Blast(300f), 1);
    }

    [Fact]
    public void ItemFeastLaysDifferentItemsInFrontOfTheGolfer()
    {
        var m = W1.Match();
        // Golfer moved clear of the start. Each item must be more than 1 m ahead along the
        // golfer's forward direction.
        m.Player.transform.position = new Vector3(10f, 0f, 10f);
        Events.Option(ChaosEvent.Feast, 2, 4);
        Events.Start(ChaosEvent.Feast);
        EngineLoop.Step();
        var items = W1.Loose;
        // Option 2 at 4 gives four items of four different types.
        Assert.Equal(4, items.Select(i => i.ItemType).Distinct().Count());
        Assert.All(items, i => Assert.True(Vector3.Dot(i.transform.position - m.Player.transform.position, m.Player.transform.forward) > 1f));
    }

    [Fact]
    public void ItemFeastListsEachRegisteredItemOnce()
    {
        W1.Match();
        // Only two item types are registered. Asking for 5 still lays each type exactly once, so
        // the list never repeats an item.
        Items.Only(ItemType.Pistol, ItemType.Coffee);
        Events.Option(ChaosEvent.Feast, 2, 5);
        Events.Start(ChaosEvent.Feast);
        EngineLoop.Step();
        Assert.Equal(new[] { ItemType.Coffee, ItemType.Pistol }, W1.Loose.Select(i => i.ItemType).OrderBy(t => t));
    }

    [Fact]
    public void ItemRainDropsItemsFromAboveTheGolferOneAfterAnother()
    {
        var m = W1.Match();
        m.Player.transform.position = new Vector3(5f, 0f, 5f);
        Events.Start(ChaosEvent.Rain);
        EngineLoop.Step();
        var first = Assert.Single(W1.Loose);
        // The first item appears at once, more than 5 m up and already falling faster than 10 m/s.
        // After 6.2 s there are three items in total.
        Assert.True(first.transform.position.y > 5f);
        Assert.True(first.GetComponent<Rigidbody>().linearVelocity.y < -10f);
        Plugin.Run(6.2f);
        Assert.Equal(3, W1.Loose.Length);
    }

    [Fact]
    public void ItemRainArmsARainedMineAsTheGolfersProjectile()
    {
        var m = W1.Match();
        // With only landmines registered, the rained mine must record the golfer as the player
        // responsible for it.
        Items.Only(ItemType.Landmine);
        Events.Option(ChaosEvent.Rain, 2, 20);
        Events.Option(ChaosEvent.Rain, 3, 3000);
        Events.Start(ChaosEvent.Rain);
        EngineLoop.Step();
        var mine = Assert.Single(W1.Loose).GetComponent<Hittable>();
        Assert.Equal(m.Player.AsGolfer, mine.ResponsibleSwingProjectilePlayer);
    }

    [Fact]
    public void FasterTimerDividesTheDrawInterval()
    {
        W1.Match();
        W1.Draws(30f, ChaosEvent.Knockback, ChaosEvent.Backwards);
        Events.Start(ChaosEvent.Faster);
        // Draw interval 30. After the first draw at 15.1 s, rule 21511 must read 10.
        Plugin.Run(15.1f);
        Assert.Equal(10f, W1.Rule(21511), 2);
    }

    [Fact]
    public void MoreChaosTimeLengthensNewTimedEffects()
    {
        W1.Match();
        W1.Draws(30f, ChaosEvent.Knockback);
        Events.Start(ChaosEvent.MoreTime);
        Plugin.Run(15.1f);
        // After the draw, the Knockback effect's end time must fall between 29.5 s and 30 s from
        // now.
        Assert.InRange(ChaosEvents.End(ChaosEvent.Knockback) - Expansion.Now, 29.5, 30.0);
    }

    [Fact]
    public void DoubleChaosStartsTwoEffectsOnTheNextDraw()
    {
        W1.Match();
        W1.Draws(30f, ChaosEvent.Knockback, ChaosEvent.Backwards);
        Events.Start(ChaosEvent.Double);
        Plugin.Run(15.1f);
        // With only two events enabled, both must be active after a single draw.
        Assert.True(ChaosEvents.Active(ChaosEvent.Knockback) && ChaosEvents.Active(ChaosEvent.Backwards));
    }

    [Fact]
    public void LuckyDrawMultipliesTheRareChance()
    {
        W1.Match();
        W1.Draws(30f, ChaosEvent.Knockback, ChaosEvent.MoreTime);
        // Rule 20483 is raised to 34 before the draw. Both Knockback and MoreTime must then be
        // active after the draw.
        W1.M.Rules.SetValue((R)20483, 34f);
        Events.Start(ChaosEvent.LuckyDraw);
        Plugin.Run(15.1f);
        Assert.True(ChaosEvents.Active(ChaosEvent.Knockback) && ChaosEvents.Active(ChaosEvent.MoreTime));
    }

    [Fact]
    public void RecallReplaysTheLastThreeEffects()
    {
        W1.Match();
        var replayed = new[] { ChaosEvent.Knockback, ChaosEvent.Backwards, ChaosEvent.Moon };
        foreach (var id in replayed) Events.Start(id);
        // Starting the three events back to back leaves Knockback and Backwards inactive. Recall
        // must then bring all three back at once.
        Assert.False(ChaosEvents.Active(ChaosEvent.Knockback) || ChaosEvents.Active(ChaosEvent.Backwards));
        Events.Start(ChaosEvent.Recall);
        EngineLoop.Step();
        Assert.All(replayed, id => Assert.True(ChaosEvents.Active(id)));
    }
}
