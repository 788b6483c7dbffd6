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
    static PlayerInventory Use(HostedMatch.Handles m, ItemType type)
    {
        var inv = Items.Give(m, type);
        Assert.True(inv.TryUseItem(false));
        return inv;
    }


    static T Spawn<T>(string name, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<Entity>();
        return go.AddComponent<T>();
    }

    [Theory]
    [InlineData(100f, FrozenState.Frozen, 5f)]
    [InlineData(0f, FrozenState.NOT_FROZEN, 1f)]
    public void EnhancedFreezeBombFreezesInItsWiderRadius(float chance, FrozenState cart, float scale)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.FreezeRadius, 5f);
        GameManager.ItemSettings.FreezeBombBombPrefab = Spawn<FreezeBomb>("Freeze prefab", Vector3.zero);
        var inv = Use(m, ItemType.FreezeBomb);

        var bomb = Spawn<FreezeBomb>("Freeze bomb", new Vector3(14f, 0f, 0f));
        bomb.ServerInitialize(inv, default, Vector3.zero);
        NetworkServer.Spawn(bomb.gameObject);
        Assert.Equal(scale, bomb.transform.localScale.x, 2);
        Plugin.Run(3.2f);

        Assert.Equal(cart, m.Cart.GetComponent<Hittable>().FrozenState);
    }

    [Theory]
    [InlineData(100f, 6)]
    [InlineData(0f, 1)]
    public void EnhancedThunderstormStrikesWithSeveralBolts(float chance, int bolts)
    {
        var m = Items.Match(chance);
        Plugin.Set(ChaosKey.Strikes, 6f);
        var inv = Use(m, ItemType.Thunderstorm);

        var storm = Spawn<Thunderstorm>("Storm", new Vector3(0f, 10f, 30f));
        storm.ServerInitialize(inv, default);
        NetworkServer.Spawn(storm.gameObject);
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
        var vfx = new GameObject("Rail vfx").AddComponent<RailgunShootVfx>();
        vfx.transform.SetParent(m.Player.transform, false);
        var beam = new GameObject("Beam").AddComponent<ParticleSystem>();
        HarmonyLib.Traverse.Create(vfx).Field("beams").SetValue(new[] { beam });

        Use(m, ItemType.Railgun);

        Assert.Equal(width, beam.transform.localScale.x, 2);
        Assert.Equal(100f, beam.transform.localScale.z, 1);
    }
}
