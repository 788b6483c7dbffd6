/*
 * Checks that each item enhancement changes the item when the strong chance is 100 and leaves it
 * stock at 0. Every test builds a match through Items.Match with that chance and writes the
 * enhancement's settings with Plugin.Set. It then gives the item, drives the engine with
 * Plugin.Run or EngineLoop.Step, and asserts on physics or object state. In each theory the 100
 * row carries the enhanced expectation and the 0 row the stock one.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class ItemGroupTests
{
    [Theory]
    [InlineData(100f, 54f)]
    [InlineData(0f, 18f)]
    public void EnhancedRocketDriverLaunchesAMissingGolferFaster(float chance, float forward)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.DriverPlayer, 3f);
        Items.Give(m, ItemType.DuckDevil);
        m.Ball.transform.position = new Vector3(5f, 0.05f, 5f);
        var golfer = m.Player.AsGolfer;
        golfer.SetIsAimingSwing(true);
        golfer.StartChargingSwing();
        // The swing charges for one second before release. With DriverPlayer at 3, the expected
        // forward speed is 54, three times the stock 18 in the 0 row.
        Plugin.Run(1f);

        golfer.ReleaseSwing();
        EngineLoop.Step();

        Assert.Equal(forward, m.Player.AsEntity.Rigidbody.linearVelocity.z, 1);
    }

    [Theory]
    [InlineData(100f, OrbitalLaserState.Anticipation)]
    [InlineData(0f, OrbitalLaserState.Exploding)]
    public void EnhancedOrbitalLaserWarnsLonger(float chance, OrbitalLaserState at4s)
    {
        var m = Items.Match(chance);
        // LaserDelay 2 keeps the enhanced laser warning, so at 4 s it is still in Anticipation
        // while the stock laser is already Exploding. StrikeCount 0 is set alongside it.
        Plugin.Set(ChaosKey.LaserDelay, 2f);
        Plugin.Set(ChaosKey.StrikeCount, 0f);

        Assert.True(Items.Give(m, ItemType.OrbitalLaser).TryUseItem(false));
        Plugin.Run(4f);

        var laser = Object.FindObjectsByType<OrbitalLaser>(FindObjectsSortMode.None).Single();
        // The laser's state is a private field, so Harmony's Traverse reads it by name.
        Assert.Equal(at4s, Traverse.Create(laser).Field("state").GetValue<OrbitalLaserState>());
    }

    [Theory]
    [InlineData(100f, 5, 15)]
    [InlineData(0f, 0, 0)]
    public void EnhancedFireballSplitsIntoFragmentsOnImpactAndAgainOnTheGround(float chance, int fragments, int second)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.FirstSplitCount, 5f);
        Plugin.Set(ChaosKey.SecondSplitCount, 3f);
        // The wall stands 8 units ahead of the tee, so the fireball strikes it and the first split
        // happens there.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0f, 1f, 8f);
        wall.size = new Vector3(10f, 4f, 1f);

        Assert.True(Items.Give(m, ItemType.Igniter).TryUseItem(false));
        var shot = Object.FindObjectsByType<Fireball>(FindObjectsSortMode.None).Single();
        // Steps until the original fireball is destroyed, giving up after 100 frames.
        for (int i = 0; i < 100 && shot != null; i++) EngineLoop.Step();

        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see.
        Assert.True(shot == null);
        Assert.Equal(fragments, Object.FindObjectsByType<Fireball>(FindObjectsSortMode.None).Length);
        // The fragments fly back past the tee and split again where they land.
        var seen = new System.Collections.Generic.Dictionary<Fireball, float>();
        // Records the last scale seen for every fireball over 300 frames, so fragments that split
        // and vanish are still counted.
        for (int i = 0; i < 300; i++, EngineLoop.Step())
            foreach (var f in Object.FindObjectsByType<Fireball>(FindObjectsSortMode.None)) seen[f] = f.transform.localScale.x;
        // Fireballs seen below 0.6 scale count as second-generation pieces: 5 first fragments
        // times SecondSplitCount 3 gives 15, and the stock row has none.
        Assert.Equal(second, seen.Values.Count(s => s < 0.6f));
    }

    [Theory]
    [InlineData(100f, 121.5f)]
    [InlineData(0f, 0f)]
    public void EnhancedSwitcherooFliesFartherAndSwapsTheThrowerToWhereItMissed(float chance, float landed)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.SwitcherooRange, 3f);

        Assert.True(Items.Give(m, ItemType.Switcheroo).TryUseItem(false));
        Plugin.Run(4f);

        Assert.Null(Object.FindFirstObjectByType<SwitcherooProjectile>());
        // The enhanced throw misses and the thrower lands at z 121.5. The stock row expects the
        // player to stay at z 0.
        Assert.Equal(landed, m.Player.transform.position.z, 1);
    }

    [Theory]
    [InlineData(100f, 3f)]
    [InlineData(0f, 1f)]
    public void EnhancedSwitcherooFliesWithItsLargerVisuals(float chance, float size)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.SwitcherooSize, 3f);

        Assert.True(Items.Give(m, ItemType.Switcheroo).TryUseItem(false));

        var shot = Object.FindFirstObjectByType<SwitcherooProjectile>();
        // SwitcherooSize 3 must reach both the particle start size and the trail width. Stock
        // keeps both at 1.
        Assert.Equal(size, shot.GetComponentInChildren<ParticleSystem>().main.startSizeMultiplier, 2);
        Assert.Equal(size, shot.GetComponentInChildren<TrailRenderer>().widthMultiplier, 2);
    }

    [Theory]
    [InlineData(100f, true)]
    [InlineData(0f, false)]
    public void EnhancedPistolPelletsHitACartBesideTheAimLine(float chance, bool pushed)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.Pellets, 20f);
        Plugin.Set(ChaosKey.PelletSpread, 15f);
        var body = m.Cart.AsEntity.Rigidbody;
        // The cart sits 2 units to the side of the aim line at z 12, so a single straight shot
        // misses it. Twenty pellets spread over 15 degrees reach it.
        m.Cart.transform.position = new Vector3(2f, 0f, 12f);
        body.isKinematic = false;
        // With gravity off, any speed over 1 can only come from a pellet hit.
        body.useGravity = false;

        Assert.True(Items.Give(m, ItemType.Pistol).TryUseItem(false));

        Assert.Equal(pushed, body.linearVelocity.magnitude > 1f);
    }

    [Fact]
    public void ReturnPistolDropsAPistolInFrontOfTheGolferAnEnhancedPistolKnockedOut()
    {
        var m = Items.Match(100f);
        Plugin.Set(ChaosKey.Pistol, 1f);
        Plugin.Set(ChaosKey.ReturnPistol, 1f);
        // The rival stands 8 units straight ahead of the host, in the pistol's line of fire.
        var (rival, _) = Golfers.Rival(m.Player.transform.position + m.Player.transform.forward * 8f, 2);

        Assert.True(Items.Give(m, ItemType.Pistol).TryUseItem(false));
        Assert.True(rival.Movement.IsKnockedOut);
        // Sixteen seconds are given for the knocked-out rival's pistol to be dropped.
        Plugin.Run(16f);

        // Only active pistols count, so inactive copies of the pistol object are ignored.
        var pistol = Object.FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None).Single(i => i.gameObject.activeInHierarchy && i.ItemType == ItemType.Pistol);
        // In the rival's local space, the pistol must lie 0.5 to 2 units ahead of them.
        Assert.InRange(rival.transform.InverseTransformPoint(pistol.transform.position).z, 0.5f, 2f);
    }
}
