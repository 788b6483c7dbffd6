/*
 * Tests for enhanced item behaviour. Items.Match takes the enhanced chance in percent: 100 makes
 * every item enhanced and 0 none, so most theories run the same use at both values and compare the
 * results. Plugin.Set tunes each enhanced item's setting before W3Kit gives and uses the item. The
 * results are read from physics, movement state, component presence or spawned objects after the
 * engine steps.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

internal static class W3Kit
{
    /// <summary>
    /// Gives the item with the given uses and asserts that the use succeeds, so a refused use fails
    /// the test right here.
    /// </summary>
    internal static void Use(HostedMatch.Handles m, ItemType type, int uses = 1) => Assert.True(Items.Give(m, type, uses).TryUseItem(false));

    /// <summary>
    /// Makes the match cart a free, non-kinematic body without gravity. Its velocity then changes
    /// only through pushes from items.
    /// </summary>
    internal static Rigidbody FreeCart(HostedMatch.Handles m, Vector3 at)
    {
        var body = m.Cart.AsEntity.Rigidbody;
        m.Cart.transform.position = at;
        body.isKinematic = false;
        body.useGravity = false;
        return body;
    }
}

public class EnhancedItemTests
{
    [Fact]
    public void AnEnhancedItemIsStillEnhancedWhenItsGolferSpawnsOnTheNextHole()
    {
        var m = Items.Match(100f);
        Items.Give(m, ItemType.FreezeBomb);
        SingletonNetworkBehaviour<CourseManager>.Instance.ServerStartNextHole();
        // The strong chance is zeroed after the next hole starts. The new golfer's freeze bomb can
        // therefore only be strong because the enhanced state was carried over, not because of a
        // new roll.
        Plugin.Set(ChaosKey.StrongChance, 0f);
        NetworkServer.Destroy(m.Player.gameObject);
        var golfer = HostedMatch.Golfer("Player", Vector3.zero, 1);
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, golfer.gameObject);
        var slot = golfer.Inventory.Slots[0];
        Assert.Equal(ItemType.FreezeBomb, slot.itemType);
        Assert.True(ItemVariants.Strong(golfer.Inventory, slot));
    }

    [Theory]
    [InlineData(100f, 55.56f)]
    [InlineData(0f, 0f)]
    public void EnhancedAirhornPushesCartsForwardInItsWiderRange(float chance, float gained)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.HornRange, 2.5f);
        Plugin.Set(ChaosKey.HornCartBoost, 200f);
        // Cart placed 15 m ahead. It gains 55.56 in z when the enhanced horn range 2.5 and boost
        // 200 apply, and it does not move with chance 0.
        var body = W3Kit.FreeCart(m, new Vector3(0f, 0f, 15f));

        W3Kit.Use(m, ItemType.Airhorn);

        Assert.Equal(gained, body.linearVelocity.z, 1);
    }

    [Theory]
    [InlineData(100f, 3f, 0.4f)]
    [InlineData(0f, 6f, 1f)]
    public void EnhancedCoffeeShrinksTheDrinkerAndScalesTheBoostTime(float chance, float boost, float scale)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.CoffeeDuration, 0.5f);
        Plugin.Set(ChaosKey.CoffeeSize, 0.4f);
        // A high scaling speed lets the size change finish within the 40 steps. Enhanced coffee
        // gives 3 s of boost and scale 0.4, against 6 s and scale 1 for normal coffee.
        Plugin.Set(ChaosKey.ScalingSpeed, 1000f);

        W3Kit.Use(m, ItemType.Coffee);

        Assert.Equal(boost, m.Player.Movement.SpeedBoostRemainingTime, 1);
        EngineLoop.Run(40);
        Assert.Equal(scale, m.Player.Movement.GetEffectiveCharacterScale(), 2);
    }

    [Theory]
    [InlineData(100f, 20f)]
    [InlineData(0f, 8f)]
    public void EnhancedElectromagnetShieldLastsLonger(float chance, float lasts)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.MagnetDuration, 2.5f);
        W3Kit.Use(m, ItemType.ElectroMagnet);
        EngineLoop.Step();
        Assert.True(m.Player.IsElectromagnetShieldActive);

        // Each engine step is 0.02 s here. The shield is checked 0.2 s before its end, then gone
        // 20 steps (0.4 s) later. Enhanced lasts 20 s and normal lasts 8 s.
        EngineLoop.Run((int)((lasts - 0.2f) / 0.02f));
        Assert.True(m.Player.IsElectromagnetShieldActive);
        EngineLoop.Run(20);
        Assert.False(m.Player.IsElectromagnetShieldActive);
    }

    [Theory]
    [InlineData(100f, true)]
    [InlineData(0f, false)]
    public void EnhancedElectromagnetShieldCallsDownLightning(float chance, bool strikes)
    {
        var m = Items.Match(chance);
        W3Kit.Use(m, ItemType.ElectroMagnet);
        Plugin.Run(5f);

        Assert.Equal(strikes, Object.FindObjectsByType<ShieldLightning>(FindObjectsSortMode.None).Length > 0);
    }

    [Fact]
    public void EnhancedElectromagnetShieldPushesNearbyBodiesEvenPastAHittableWithoutAnEntity()
    {
        var m = Items.Match(100f);
        W3Kit.Use(m, ItemType.ElectroMagnet);
        EngineLoop.Step();
        // A bare hittable with no entity sits on the right side of the golfer. The box on the left
        // must still be pushed left at more than 4 m/s, so the push does not stop at the bare
        // hittable.
        var bare = new GameObject("Sign");
        bare.transform.position = m.Player.transform.position + Vector3.right;
        bare.AddComponent<SphereCollider>();
        bare.AddComponent<Rigidbody>();
        bare.AddComponent<Hittable>();
        var box = new GameObject("Box");
        box.transform.position = m.Player.transform.position + Vector3.left;
        box.AddComponent<SphereCollider>();
        var body = box.AddComponent<Rigidbody>();
        body.useGravity = false;
        Plugin.Run(0.5f);

        Assert.True(body.linearVelocity.x < -4f);
    }

    [Theory]
    [InlineData(100f, 1f, 4f, true)]
    [InlineData(100f, 0f, 4f, false)]
    [InlineData(0f, 1f, 2f, false)]
    public void EnhancedBurgerMakesABiggerGiantThatMayUseItems(float chance, float giantItems, float scale, bool canUse)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.GiantItems, giantItems);
        Plugin.Set(ChaosKey.GiantSize, 2f);
        Plugin.Set(ChaosKey.ScalingSpeed, 1000f);
        W3Kit.Use(m, ItemType.JumboBurger);
        // After 250 steps the golfer is a giant at scale 4 when enhanced, or 2 when normal, both
        // with GiantSize 2. An airhorn is then selected to test item use in giant form.
        EngineLoop.Run(250);
        Assert.True(m.Player.IsInJumboBurgerGiantForm);
        Assert.Equal(scale, m.Player.Movement.GetEffectiveCharacterScale(), 2);

        var inv = m.Player.Inventory;
        inv.ServerTryAddItem(ItemType.Airhorn, 1);
        inv.SelectItemAt(inv.Slots.ToList().FindIndex(s => s.itemType == ItemType.Airhorn));

        // Use succeeds only with the enhanced burger and GiantItems at 1.
        Assert.Equal(canUse, inv.TryUseItem(false));
    }

    [Theory]
    [InlineData(100f, 28f, 18f)]
    [InlineData(0f, 14f, 6f)]
    public void EnhancedSpringBootsJumpHigherAndFarther(float chance, float up, float forward)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.BootHeight, 4f);
        Plugin.Set(ChaosKey.BootForward, 3f);
        Items.Give(m, ItemType.Boots);

        // Jump velocity read straight after the trigger: 28 up and 18 forward when enhanced, 14
        // and 6 when not.
        m.Player.Movement.TriggerSpringBootsJump();

        Vector3 v = m.Player.AsEntity.Rigidbody.linearVelocity;
        Assert.Equal(up, v.y, 1);
        Assert.Equal(forward, v.z, 1);
    }

    [Theory]
    [InlineData(100f, 3f, 2f)]
    [InlineData(0f, 0f, 0f)]
    public void EnhancedWallIsPlacedAtOnceAndBigger(float chance, float width, float height)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.WallWidth, 3f);
        Plugin.Set(ChaosKey.WallHeight, 2f);

        W3Kit.Use(m, ItemType.DomeBomb);

        // A missing wall reads as width and height 0, which is the chance-0 case where no wall is
        // placed at once.
        var wall = Object.FindObjectsByType<Wall>(FindObjectsSortMode.None).FirstOrDefault();
        Assert.Equal(width, wall == null ? 0f : wall.transform.localScale.x, 2);
        Assert.Equal(height, wall == null ? 0f : wall.transform.localScale.y, 2);
    }

    [Theory]
    [InlineData(100f, true, 17.5f, 18.5f)]
    [InlineData(0f, false, 0f, 0f)]
    public void EnhancedFlashCameraBlindsACartAheadForTheScaledTime(float chance, bool blinded, float stillAt, float overAt)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.FlashRange, 5f);
        Plugin.Set(ChaosKey.FlashDuration, 1.5f);
        Plugin.Set(ChaosKey.CartBlindTime, 3f);
        m.Cart.transform.position = new Vector3(0f, 0f, 30f);

        W3Kit.Use(m, ItemType.Camera);

        Assert.Equal(blinded, m.Cart.TryGetComponent(out BlindedCart blind) && blind.IsDriving);
        if (!blinded) return;
        // The blinded cart still drives at 17.5 s and has stopped by 18.5 s. Both checks are
        // converted to steps of 0.02 s.
        EngineLoop.Run((int)(stillAt / 0.02f));
        Assert.True(blind.IsDriving);
        EngineLoop.Run((int)((overAt - stillAt) / 0.02f));
        Assert.False(blind.IsDriving);
    }

    [Theory]
    [InlineData(100f, 20, 0.5f)]
    [InlineData(0f, 1, 1f)]
    public void EnhancedRocketLauncherFiresASalvoOfSmallerFollowers(float chance, int rockets, float size)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.RocketCount, 20f);
        Plugin.Set(ChaosKey.RocketSize, 0.5f);

        W3Kit.Use(m, ItemType.RocketLauncher);

        var all = Object.FindObjectsByType<Rocket>(FindObjectsSortMode.None);
        Assert.Equal(rockets, all.Length);
        // One rocket is the leader and the other 19 are followers scaled to 0.5. With chance 0
        // only the single plain rocket exists.
        Assert.Equal(rockets - 1, all.Count(r => r.GetComponent<ChaosFollowerRocket>() != null && r.transform.localScale.x == size));
    }

    [Fact]
    public void SwarmFollowerClimbsThenTurnsAtTheTurnRateAndLandsAroundTheImpact()
    {
        var m = Items.Match(100f);
        Plugin.Set(ChaosKey.RocketCount, 2f);
        Plugin.Set(ChaosKey.RandomFollowerPercent, 0f);
        Plugin.Set(ChaosKey.ClimbMillis, 100f);
        Plugin.Set(ChaosKey.TurnRate, 90f);
        W3Kit.Use(m, ItemType.RocketLauncher);
        var follower = Object.FindObjectsByType<ChaosFollowerRocket>(FindObjectsSortMode.None).Single();
        var leader = Object.FindObjectsByType<Rocket>(FindObjectsSortMode.None).Single(r => r.gameObject != follower.gameObject);
        var body = follower.GetComponent<Rigidbody>();
        Vector3 launch = follower.transform.forward * 20f;

        // ClimbMillis 100 keeps the follower on its launch line for the first 4 steps (0.08 s).
        EngineLoop.Run(4);
        Assert.Equal(0f, Vector3.Angle(launch, body.linearVelocity), 1);
        EngineLoop.Run(2);
        Vector3 before = body.linearVelocity;
        EngineLoop.Step();
        // Once climbing ends, one 0.02 s step at a turn rate of 90 degrees per second turns the
        // velocity by 1.8 degrees.
        Assert.Equal(1.8f, Vector3.Angle(before, body.linearVelocity), 1);

        Vector3 impact = new Vector3(0f, 0f, 12f);
        leader.ServerExplode(impact);
        Vector3 last = body.position;
        // Steps until the follower is destroyed, capped at 500. The last position before it
        // vanished must land between 3.5 m and 12.5 m sideways from the leader's impact.
        for (int i = 0; i < 500 && follower != null; i++) { last = body.position; EngineLoop.Step(); }

        Assert.True(follower == null);
        float ring = Vector3.ProjectOnPlane(last - impact, Vector3.up).magnitude;
        Assert.InRange(ring, 3.5f, 12.5f);
    }

    [Theory]
    [InlineData(100f, true)]
    [InlineData(0f, false)]
    public void EnhancedSmokeInvisibilitySurvivesUsingAnotherItem(float chance, bool hidden)
    {
        var m = Items.Match(chance);
        W3Kit.Use(m, ItemType.SmokeBomb);
        Assert.True(m.Player.IsSmokeBombInvisibilityActive);

        W3Kit.Use(m, ItemType.Airhorn);

        // Enhanced smoke invisibility stays on after the airhorn is used. Normal smoke
        // invisibility ends when another item is used.
        Assert.Equal(hidden, m.Player.IsSmokeBombInvisibilityActive);
    }
}
