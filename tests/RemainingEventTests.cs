/*
 * Tests of chaos events on a hosted match. Each builds a match with Plugin.Match and often steps
 * once to settle it. It then pins event options with Events.Option and starts the event. It runs
 * time with EngineLoop or Plugin.Run and checks the effect on scale, position, velocity,
 * inventory, rendering or score. Options are set to equal or zero values where a test needs a
 * single expected number.
 */
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

public class RemainingEventTests
{
    static HostedMatch.Handles Match()
    {
        // PlayerStates is reached through the type, so it is cleared to keep golfers from earlier
        // tests out of the new match.
        CourseManager.PlayerStates.Clear();
        var m = Plugin.Match();
        EngineLoop.Step();
        return m;
    }

    [Fact]
    public void HugeMinesMultipliesTheSizeOfLyingMines()
    {
        Match();
        Plugin.Set(18432, 1);
        var mine = Items.Spawn(ItemType.Landmine, new Vector3(3, 0, 3)).GetComponent<Landmine>();
        EngineLoop.Step();
        // The mine is at scale 1 before the event, and option 2 set to 4 must make it exactly 4
        // afterwards.
        Assert.Equal(1f, mine.transform.localScale.x);
        Events.Option(ChaosEvent.Mines, 2, 4);
        Events.Start(ChaosEvent.Mines);
        EngineLoop.Step();
        Assert.Equal(4f, mine.transform.localScale.x, 3);
    }

    [Fact]
    public void InfiniteItemUseRefillsASpentItem()
    {
        var m = Match();
        var inv = m.Player.Inventory;
        Assert.True(inv.ServerTryAddItem(ItemType.FreezeBomb, 2));
        Events.Start(ChaosEvent.Ammo);
        // Both uses are spent, yet with the event on, the slot must still hold a FreezeBomb with 2
        // uses.
        inv.DecrementUseFromSlotAt(0);
        inv.DecrementUseFromSlotAt(0);
        Assert.Equal(ItemType.FreezeBomb, inv.Slots[0].itemType);
        Assert.Equal(2, inv.Slots[0].remainingUses);
    }

    [Fact]
    public void BagShufflePassesTheItemToAnEmptyBag()
    {
        var m = Match();
        var (rival, _) = Golfers.Rival(new Vector3(10, 0, 0), 2);
        Assert.True(m.Player.Inventory.ServerTryAddItem(ItemType.FreezeBomb, 1));
        // The rival's bag is empty, so the host's only item has to move there.
        Events.Start(ChaosEvent.Bags);
        Assert.Equal(ItemType.None, m.Player.Inventory.Slots[0].itemType);
        Assert.Contains(rival.Inventory.Slots, s => s.itemType == ItemType.FreezeBomb);
    }
}

public class RemainingEventTests2
{
    [Fact]
    public void LostAndFoundDropsAOneUseCopyOfTheLastUsedItemAhead()
    {
        var m = Plugin.Match();
        EngineLoop.Step();
        // With nothing used yet, the event refuses with this message.
        Assert.Equal("Use an item first.", Events.Test(ChaosEvent.Lost));
        var bag = m.Player.Inventory;
        Assert.True(bag.ServerTryAddItem(ItemType.Airhorn, 1));
        bag.SelectItemAt(0);
        Assert.True(bag.TryUseItem(false));
        Events.Start(ChaosEvent.Lost);
        var drop = Object.FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None).Single(i => i.gameObject.activeInHierarchy && i.ItemType == ItemType.Airhorn);
        // The drop is expected 0.9 ahead of the golfer and is compared on the ground plane only,
        // ignoring its height.
        var ahead = m.Player.transform.position + m.Player.transform.forward * 0.9f;
        Assert.Equal(0f, Vector3.Distance(new Vector3(ahead.x, 0, ahead.z), new Vector3(drop.transform.position.x, 0, drop.transform.position.z)), 2);
    }

    [Fact]
    public void CatchMeIfYouCanMakesAPurpleBoxHopAwayFromTheNearGolfer()
    {
        var m = Plugin.Match();
        EngineLoop.Step();
        m.Player.transform.position = Vector3.zero;
        var go = new GameObject("Item box");
        // The box starts 2 ahead of a golfer at the origin; after 2 s it must sit at z 6 with x
        // unchanged, so it hopped straight away from them.
        go.transform.position = new Vector3(0, 0, 2);
        go.AddComponent<NetworkIdentity>();
        var box = go.AddComponent<ItemSpawner>();
        var visuals = new GameObject("Box").AddComponent<ItemSpawnerVisuals>();
        visuals.transform.SetParent(go.transform, false);
        // The private visuals and their type are set through Traverse so the spawner looks like a
        // normal box.
        Traverse.Create(visuals).Field("type").SetValue(ItemSpawnerVisualType.Normal);
        Traverse.Create(box).Field("visuals").SetValue(visuals);
        NetworkServer.Spawn(go);
        Events.Start(ChaosEvent.Catch);
        Plugin.Run(2f);
        Assert.Equal(6f, go.transform.position.z, 1);
        Assert.Equal(0f, go.transform.position.x, 1);
    }

    [Fact]
    public void WrongWayRoundRepelsABallThatHitsTheFieldAroundTheCup()
    {
        var m = Plugin.Match();
        var cup = new Vector3(0, 0, 20);
        W1.Hole(cup);
        Events.Option(ChaosEvent.WrongWay, 2, 270);
        Events.Option(ChaosEvent.WrongWay, 3, 20);
        Events.Start(ChaosEvent.WrongWay);
        // The expected side follows Expansion.Now: (Now % 20) × 18 degrees, so 20 steps cover
        // 360°, and for example Now % 20 = 5 gives 90° and side (1, 0, 0).
        float h = (float)(Expansion.Now % 20) * 18 * Mathf.Deg2Rad;
        var side = new Vector3(Mathf.Sin(h), 0, Mathf.Cos(h));
        var body = m.Ball.Rigidbody;
        // Gravity is off so the ball travels level through the field instead of dropping.
        body.useGravity = false;
        body.position = cup + side * 2f + Vector3.up * 0.2f;
        // The ball starts 2 out on that side heading toward the cup at 10; after 0.2 s it must be
        // moving outward at 7 to 8.01 and still lie more than 1.5 from the cup.
        body.linearVelocity = -side * 10f;
        Plugin.Run(0.2f);
        Assert.InRange(Vector3.Dot(body.linearVelocity, side), 7f, 8.01f);
        Assert.True(Vector3.Distance(body.position, cup) > 1.5f);
    }

    [Fact]
    public void BallShapeTurnsTheBallIntoACubeThatTakesItsContacts()
    {
        var m = Plugin.Match();
        Events.Option(ChaosEvent.Shape, 3, 100);
        Events.Option(ChaosEvent.Shape, 4, 0);
        Events.Start(ChaosEvent.Shape);
        Plugin.Run(0.1f);
        var cube = m.Ball.Collider.transform.Find("Chaos ball shape");
        Assert.NotNull(cube.GetComponent<BoxCollider>());
        Assert.Equal(0.1f, cube.localScale.x, 3);
        // The ball's own collider becomes a trigger and its model is hidden, so the 0.1-scale cube
        // child takes the contacts.
        Assert.True(m.Ball.Collider.isTrigger);
        Assert.True(m.Ball.transform.Find("Model").GetComponent<MeshRenderer>().forceRenderingOff);
    }

    [Fact]
    public void DodgeballPaysTheShooterOnceTheVictimConfirmsTheBallKnockout()
    {
        CourseManager.PlayerStates.Clear();
        var m = Plugin.Match();
        EngineLoop.Step();
        var (rival, _) = Golfers.Rival(new Vector3(0, 0, 5), 2);
        // The rival at z 5 turns to face -z, and its ball at z 4.4 lies between the rival and the
        // host at the origin.
        rival.transform.rotation = Quaternion.Euler(0, 180, 0);
        rival.AsGolfer.ServerSpawnBall(new Vector3(0, 0.05f, 4.4f), Quaternion.identity);
        var ball = rival.AsGolfer.OwnBall;
        Events.Option(ChaosEvent.Doge, 2, 15);
        Events.Start(ChaosEvent.Doge);
        rival.AsGolfer.SetIsAimingSwing(true);
        rival.AsGolfer.StartChargingSwing();
        EngineLoop.Run(20);
        rival.AsGolfer.ReleaseSwing();
        // Steps until the ball passes z 0.5 or 100 steps run out, so a stalled ball cannot hang
        // the test.
        for (var i = 0; i < 100 && ball.transform.position.z > 0.5f; i++) EngineLoop.Step();

        // The ball reaches the host, who confirms its own knockout; the game adds its knockout point.
        Contacts.Touch(ball.AsEntity.AsHittable, m.Player.Movement.HittableCollider, -ball.Rigidbody.linearVelocity, ball.Rigidbody.position, Vector3.forward, ball.Collider);

        // One knockout point plus the 15 set as option 2.
        Assert.Equal(1 + 15, Golfers.Score(2));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OnlyEnhancedItemsMakesEveryNewItemEnhanced(bool only)
    {
        var m = Plugin.Match();
        // A strong chance of 0 means only the event can make the new item enhanced; the Theory
        // runs with and without it.
        Plugin.Set(ChaosKey.StrongChance, 0f);
        EngineLoop.Step();
        if (only) Events.Start(ChaosEvent.Only);
        var inv = m.Player.Inventory;
        Assert.True(inv.ServerTryAddItem(ItemType.Airhorn, 1));
        Assert.Equal(only, ItemVariants.Strong(inv, inv.Slots[0]));
    }

    [Fact]
    public void LuckyBoxesTurnABoxGoldUntilItGivesOneEnhancedItem()
    {
        var m = Plugin.Match();
        Plugin.Set(ChaosKey.StrongChance, 0f);
        m.Rules.SetValue(MatchSetupRules.Rule.LuckyBoxRewardsAltered, 1);
        // The box's pool offers only FreezeBomb while Items.Only allows Airhorn, and the test
        // expects an enhanced Airhorn, after which the box is no longer gold.
        Items.Only(ItemType.Airhorn);
        m.Player.transform.position = Vector3.zero;
        var go = new GameObject("Item box");
        go.transform.position = new Vector3(0, 0, 30);
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<SphereCollider>().radius = 1f;
        var box = go.AddComponent<ItemSpawner>();
        var settings = ScriptableObject.CreateInstance<ItemSpawnerSettings>();
        var pool = new ItemPool();
        pool.SpawnChances.Add(new ItemPool.ItemSpawnChance { item = ItemType.FreezeBomb, spawnChanceWeight = 1 });
        settings.ItemPools = new[] { pool };
        Traverse.Create(box).Field("settings").SetValue(settings);
        Traverse.Create(box).Field("pickUpCollider").SetValue(go.GetComponent<SphereCollider>());
        NetworkServer.Spawn(go);
        EngineLoop.Step();
        Events.Start(ChaosEvent.LuckyBoxes);
        Assert.True(LuckyBoxes.Gold(box));
        // The box starts 30 away so nothing is picked up at the start; moving it to 0.5 puts the
        // golfer inside its 1-radius collider.
        go.transform.position = new Vector3(0, 0, 0.5f);
        Plugin.Run(0.1f);
        var inv = m.Player.Inventory;
        Assert.Equal(ItemType.Airhorn, inv.Slots[0].itemType);
        Assert.True(ItemVariants.Strong(inv, inv.Slots[0]));
        Assert.False(LuckyBoxes.Gold(box));
    }

    [Fact]
    public void DriveThroughFeedsTheGolferAJumboBurger()
    {
        var m = Plugin.Match();
        EngineLoop.Step();
        Events.Option(ChaosEvent.DriveThrough, 2, 0);
        Events.Start(ChaosEvent.DriveThrough);
        Assert.False(m.Player.IsInJumboBurgerGiantForm);
        // Runs just past the burger's effect start time from the game's item settings.
        Plugin.Run(GameManager.ItemSettings.JumboBurgerEffectStartTime + 0.1f);
        Assert.True(m.Player.IsInJumboBurgerGiantForm);
    }

    [Fact]
    public void BlurryVisionBlursAtTheRolledStrengthWithTheHudUntilItEnds()
    {
        Plugin.Match();
        EngineLoop.Step();
        Events.Option(ChaosEvent.Blur, 2, 40);
        Events.Option(ChaosEvent.Blur, 3, 40);
        Events.Option(ChaosEvent.Blur, 4, 0);
        Events.Start(ChaosEvent.Blur);
        EngineLoop.Step();
        var blur = Traverse.Create(typeof(CourseBlur)).Field("active").GetValue();
        Assert.Equal(40, Traverse.Create(blur).Field<int>("percent").Value);
        var view = GameManager.Camera.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        // Submitting a render request fills the renderer's private pass queue, where the active
        // blur pass must appear.
        UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(GameManager.Camera, new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest());
        Assert.Contains(blur, Traverse.Create(view.scriptableRenderer).Field<System.Collections.Generic.List<UnityEngine.Rendering.Universal.ScriptableRenderPass>>("queue").Value);
        var hud = GameplayScreenspaceUiCanvas.Canvas;
        Assert.Equal((RenderMode.ScreenSpaceCamera, GameManager.Camera), (hud.renderMode, hud.worldCamera));
        // After 15.5 s the blur is cleared and the HUD is back in overlay mode.
        Plugin.Run(15.5f);
        Assert.Null(Traverse.Create(typeof(CourseBlur)).Field("active").GetValue());
        Assert.Equal(RenderMode.ScreenSpaceOverlay, hud.renderMode);
    }

    [Fact]
    public void RandomHoleSizeScalesTheCupToTheRolledSize()
    {
        Plugin.Match();
        // A large scaling speed lets the cup reach its target size within the one second that is
        // run.
        Plugin.Set(ChaosKey.ScalingSpeed, 1000f);
        var hole = Object.FindFirstObjectByType<GolfHole>();
        Events.Option(ChaosEvent.RandomHole, 2, 200);
        Events.Option(ChaosEvent.RandomHole, 3, 200);
        Events.Start(ChaosEvent.RandomHole);
        Plugin.Run(1f);
        // Both options set to 200 give an x scale of 2, while the height stays 1.
        Assert.Equal(2f, hole.transform.localScale.x, 2);
        Assert.Equal(1f, hole.transform.localScale.y);
    }
}
