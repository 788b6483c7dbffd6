/*
 * Compares the enhanced and plain versions of items. Each Theory builds a match through
 * Items.Match, once with a strong chance of 100 and once with 0. It sets the item's tuning key,
 * uses the item from the host's bag, and checks size, warning range, bolt count, beam shape,
 * charge time, spread and recoil. The plain cases expect the stock values, so the tuning keys must
 * leave plain items unchanged.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class RemainingItemTests
{
    [Theory]
    [InlineData(100f, 2.5f)]
    [InlineData(0f, 1f)]
    public void EnhancedLandmineLiesInTheWorldAtTheMineSize(float chance, float size)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.MineSize, 2.5f);

        Use(m, ItemType.Landmine);
        EngineLoop.Step();

        var mine = Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None).Single();
        Assert.Equal(size, mine.transform.localScale.x, 2);
    }

    [Theory]
    [InlineData(100f, true)]
    [InlineData(0f, false)]
    public void EnhancedLandmineWarnsAGolferInItsWiderProximityRange(float chance, bool warns)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.MineTrigger, 6f);
        Use(m, ItemType.Landmine);
        var mine = Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None).Single();
        mine.transform.position = new Vector3(20f, 0f, 20f);
        // A contact with the terrain collider is simulated under the moved mine before a rival
        // stands 10 units east of it.
        Contacts.Touch(mine, Object.FindFirstObjectByType<TerrainCollider>(), Vector3.down, mine.transform.position, Vector3.up, null);
        Golfers.Rival(new Vector3(30f, 0f, 20f), 2);
        Plugin.Run(1.5f);

        // Only the enhanced mine must switch its warning light on for that rival.
        Assert.Equal(warns, mine.GetComponentInChildren<Light>(true).enabled);
    }

    /// <summary>
    /// Gives the host one item through Items.Give and requires its use to succeed.
    /// </summary>
    static PlayerInventory Use(HostedMatch.Handles m, ItemType type)
    {
        var inv = Items.Give(m, type);
        Assert.True(inv.TryUseItem(false));
        return inv;
    }


    [Theory]
    [InlineData(100f, FrozenState.Frozen, 5f)]
    [InlineData(0f, FrozenState.NOT_FROZEN, 1f)]
    public void EnhancedFreezeBombFreezesInItsWiderRadius(float chance, FrozenState cart, float scale)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.FreezeRadius, 5f);
        Use(m, ItemType.FreezeBomb);

        var bomb = Object.FindObjectsByType<FreezeBomb>(FindObjectsSortMode.None).Single();
        Assert.Equal(scale, bomb.transform.localScale.x, 2);
        Plugin.Run(2.9f);
        // After 2.9 s the cart is placed 10 from the bomb, and the next 0.3 s must freeze it only
        // when the bomb is enhanced at scale 5.
        m.Cart.transform.position = bomb.transform.position + Vector3.right * 10f;
        Plugin.Run(0.3f);

        Assert.Equal(cart, m.Cart.GetComponent<Hittable>().FrozenState);
    }

    [Theory]
    [InlineData(100f, 6)]
    [InlineData(0f, 1)]
    public void EnhancedThunderstormStrikesWithSeveralBolts(float chance, int bolts)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.Strikes, 6f);
        Use(m, ItemType.Thunderstorm);
        EngineLoop.Step();

        Assert.Equal(bolts, Object.FindObjectsByType<ThunderstormLightningStrike>(FindObjectsSortMode.None).Length);
    }

    [Theory]
    [InlineData(100f, 5f)]
    [InlineData(0f, 1f)]
    public void EnhancedRailgunFiresAWiderBeam(float chance, float width)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.BeamWidth, 5f);

        Use(m, ItemType.Railgun);
        Plugin.Run(1.5f);

        var beam = m.Player.GetComponentInChildren<RailgunShootVfx>().transform.Find("Beam");
        Assert.Equal(width, beam.localScale.x, 2);
        // Both beams reach length 100, but only the enhanced one is wider and leaves a
        // RailAfterglow.
        Assert.Equal(100f, beam.localScale.z, 1);
        Assert.Equal(chance > 0f, Object.FindFirstObjectByType<RailAfterglow>() != null);
    }

    [Theory]
    [InlineData(100f, 3f)]
    [InlineData(0f, 1.5f)]
    public void EnhancedRailgunShootsAfterItsChargeTime(float chance, float charge)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.ChargeTime, 2f);
        Use(m, ItemType.Railgun);
        var beam = m.Player.GetComponentInChildren<RailgunShootVfx>().transform.Find("Beam");

        // Checks 0.1 s before the expected charge time that the beam is still at length 1, then
        // 0.1 s after it that the beam has fired.
        Plugin.Run(charge - 0.1f);
        Assert.Equal(1f, beam.localScale.z);
        Plugin.Run(0.2f);
        Assert.Equal(100f, beam.localScale.z, 1);
    }

    [Theory]
    [InlineData(100f, 0f, -15f)]
    [InlineData(0f, 6f, -10f)]
    public void EnhancedElephantGunShootsWithItsSpreadAndKicksTheShooterBack(float chance, float spread, float back)
    {
        var m = Items.Match(chance);
        // With inaccuracy 0 the enhanced shot must be dead on, while the plain one may stray by up
        // to 6°.
        Plugin.Set(ChaosKey.Inaccuracy, 0f);
        Plugin.Set(ChaosKey.ElephantRecoil, 1.5f);
        new GameObject("Vfx").AddComponent<VfxManager>();
        new GameObject("Vfx pools").AddComponent<VfxPersistentData>();

        Use(m, ItemType.ElephantGun);

        var shot = Object.FindObjectsByType<PoolableParticleSystem>(FindObjectsSortMode.None).Single(v => v.name == nameof(VfxType.SingleshotHit));
        float angle = Vector3.Angle(m.Player.transform.forward, shot.transform.forward);
        Assert.Equal(spread > 0f, angle > 0.05f);
        Assert.True(angle <= spread + 0.05f);
        // The recoil is -10 for the plain gun and -10 × 1.5 = -15 for the enhanced one.
        Assert.Equal(back, m.Player.AsEntity.Rigidbody.linearVelocity.z, 1);
    }

    [Fact]
    public void EnhancedRailgunPushesARestingBallOnTheBeam()
    {
        var m = Items.Match(100f);
        Plugin.Set(ChaosKey.BeamWidth, 5f);
        m.Ball.transform.position = new Vector3(0f, 0.05f, 10f);
        // The ball is placed 10 ahead on the beam's line and given half a second to settle, so the
        // beam must push it forward at more than 1.
        Plugin.Run(0.5f);

        Use(m, ItemType.Railgun);

        Assert.True(m.Ball.Rigidbody.linearVelocity.z > 1f);
    }
}
