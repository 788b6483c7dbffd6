/*
 * Drives the plug-in's gameplay rules on a hosted match from Plugin.Match(). A rule is set with
 * Plugin.Set, the engine loop runs long enough for eased values such as size to settle (usually
 * 150 to 200 steps), and physics, rendering or network results are then compared with a vanilla
 * baseline or fixed numbers. Several tests take the vanilla measurement before changing the rule,
 * so the order of Set and Run calls matters. W4 gives the tests a networked cart count and a
 * verified, subscribed guest.
 */
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

internal static class W4
{
    /// <summary>
    /// Carts whose netId is still 0 are not network-spawned and are left out, so before/after
    /// counts track only server spawns.
    /// </summary>
    internal static GolfCartInfo[] Carts() => Object.FindObjectsByType<GolfCartInfo>(FindObjectsSortMode.None).Where(c => c.netId != 0).ToArray();

    /// <summary>
    /// Hello is sent before Subscribe. The late-subscriber infrastructure test shows that a
    /// Subscribe sent before a verified Hello yields no streamed data.
    /// </summary>
    internal static NetworkConnectionToClient Guest()
    {
        var conn = MirrorHost.AddClient();
        MirrorHost.FromClient(conn, new ExpansionNetwork.Hello { Version = "4.0.0" });
        Messages.Send(conn, typeof(ChaosCoffee), "Subscribe", true);
        return conn;
    }
}

public class GameplayTests
{
    [Theory]
    [InlineData(1f, true)]
    [InlineData(0f, false)]
    public void FlipChatCommandUprightsTheDriversCartAndIsNotShown(float cartGroup, bool flipped)
    {
        var h = Plugin.Match();
        Plugin.Set(18248, 0f);
        Assert.True(h.Cart.ServerTryAssignPassengerToSeat(h.Player));
        Plugin.Set(ChaosKey.Cart, cartGroup);
        var body = h.Cart.AsEntity.Rigidbody;
        // Rolling the cart 90° about z lays its up vector flat, far outside the 0.1° upright
        // tolerance asserted below.
        body.rotation = Quaternion.Euler(0f, 90f, 90f);
        TextChatUi.Messages.Clear();

        // The padding and upper case are part of the input, so the command must still be
        // recognised in that form.
        TextChatManager.SendChatMessage("  !FLIP ");

        Assert.Equal(flipped, Vector3.Angle(body.rotation * Vector3.up, Vector3.up) < 0.1f);
        Assert.Equal(flipped, TextChatUi.Messages.Count == 0);
    }

    [Theory]
    [InlineData(1f, 1)]
    [InlineData(0f, 0)]
    public void F7SpawnsACartOneCartLengthAheadOfTheHost(float cheat, int spawned)
    {
        var h = Plugin.Match();
        Plugin.Set(18444, cheat);
        // Rigidbody and transform are both set so the host sits at (20, 0, 20) before the step.
        // With the cheat rule on, the new cart is expected at x 20, z 23.5, which is 3.5 units
        // ahead along +z.
        h.Player.GetComponent<Rigidbody>().position = h.Player.transform.position = new Vector3(20f, 0f, 20f);
        EngineLoop.Step();
        int before = W4.Carts().Length;

        Keyboard.Press(Key.F7);
        EngineLoop.Step();

        var carts = W4.Carts();
        Assert.Equal(before + spawned, carts.Length);
        // With the cheat off no cart appears, so there is nothing to locate.
        if (spawned == 0) return;
        var cart = carts.Single(c => c != h.Cart);
        Assert.Equal(20f, cart.transform.position.x, 2);
        Assert.Equal(23.5f, cart.transform.position.z, 2);
    }

    [Fact]
    public void F8DropsOneOfEveryItemAheadOfTheHost()
    {
        var h = Plugin.Match();

        Keyboard.Press(Key.F8);
        EngineLoop.Step();

        var items = Object.FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None).Where(i => i.netId != 0).ToArray();
        // Distinct allows duplicates of a type. Every type in GameManager.AllItems must still
        // appear at least once, and no other type may appear.
        Assert.Equal(GameManager.AllItems.items.Select(d => d.Type).Order(), items.Select(i => i.ItemType).Distinct().Order());
        // Every dropped item must lie ahead of the host, at z 3.4 or more.
        Assert.All(items, i => Assert.True(i.transform.position.z >= 3.4f));
    }

    [Theory]
    [InlineData(2.5f, 1f, 2.5f)]
    [InlineData(0.5f, 1f, 1f)]
    [InlineData(2.5f, 0f, 1f)]
    public void BigGolfersLaunchTheirBallHarderWithTheSizeSwingRule(float size, float sizeSwing, float factor)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.SizeSwing, sizeSwing);
        var body = h.Ball.AsEntity.Rigidbody;
        body.linearVelocity = Vector3.zero;
        h.Ball.AsEntity.AsHittable.HitWithGolfSwing(Vector3.zero, Vector3.forward, 1f, false, null, false, SwingType.Default, h.Player.AsGolfer);
        // The vanilla speed is taken at default size. The size is then changed and given 150 steps
        // to settle before the identical second swing.
        float vanilla = body.linearVelocity.magnitude;
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(150);
        body.linearVelocity = Vector3.zero;

        h.Ball.AsEntity.AsHittable.HitWithGolfSwing(Vector3.zero, Vector3.forward, 1f, false, null, false, SwingType.Default, h.Player.AsGolfer);

        Assert.True(vanilla > 1f);
        Assert.Equal(vanilla * factor, body.linearVelocity.magnitude, 2);
    }

    [Theory]
    [InlineData(true, ItemType.JumboBurgerLaserGun, 12f)]
    [InlineData(false, ItemType.JumboBurgerLaserGun, 4f)]
    [InlineData(true, ItemType.DomeBomb, 8f)]
    public void GiantsHitByTheLaserGunBlendTowardTheFullScaledKnockback(bool giant, ItemType item, float speed)
    {
        var h = Plugin.Match();
        var hittable = h.Player.GetComponent<Hittable>();
        // Reflection fixes knockback reduction at 0.5 and wall knockback speed at 8 so the
        // expected speeds are stable. Worked cases: the laser gun gives a normal golfer 4 and a
        // giant 12, and a dome bomb gives a giant 8.
        Traverse.Create(hittable).Field("settings").Field("KnockbackReduction").SetValue(0.5f);
        Traverse.Create(hittable).Field("settings").Field("ItemSettings").Property("WallKnockbackSpeed").SetValue(8f);
        if (giant) h.Player.LocalPlayerActivateJumboBurgerGiantForm(default);
        // 200 steps let the giant form reach the scale of 2 asserted below.
        EngineLoop.Run(200);
        var body = h.Player.GetComponent<Rigidbody>();
        body.linearVelocity = Vector3.zero;

        hittable.HitWithItem(item, default, Vector3.zero, Vector3.forward, Vector3.zero, 1f, null, default, false, false, 0d, 0);

        Assert.Equal(giant ? 2f : 1f, h.Player.Movement.GetEffectiveCharacterScale(), 3);
        Assert.Equal(speed, body.linearVelocity.z, 2);
    }

    [Fact]
    public void AGiantHoldsNoStandardClub()
    {
        var h = Plugin.Match();
        Assert.Equal(EquipmentType.GOLF_CLUB, h.Player.RightHandEquipmentSwitcher.CurrentType);

        Assert.True(Items.Give(h, ItemType.JumboBurger).TryUseItem(false));
        // Four seconds of play let the burger's giant form take hold. After that the right hand
        // must hold nothing in place of the golf club.
        Plugin.Run(4f);

        Assert.True(h.Player.IsInJumboBurgerGiantForm);
        Assert.Equal(EquipmentType.None, h.Player.RightHandEquipmentSwitcher.CurrentType);
    }

    [Fact]
    public void AGiantShotByAnElephantGunIsKnockedOutAndThrownUpAtItsScaledMinimum()
    {
        var h = Plugin.Match();
        Assert.True(Items.Give(h, ItemType.JumboBurger).TryUseItem(false));
        Plugin.Run(4f);
        // The rival stands 3 ahead, turned 180° to face the giant host before it fires.
        var (rival, _) = Golfers.Rival(new Vector3(0, 0, 3), 2);
        rival.transform.rotation = Quaternion.Euler(0, 180, 0);
        Assert.True(rival.Inventory.ServerTryAddItem(ItemType.ElephantGun, 1));
        rival.Inventory.SelectItemAt(0);

        Assert.True(rival.Inventory.TryUseItem(false));

        Assert.True(h.Player.Movement.IsKnockedOut);
        // The upward speed must be exactly twice the elephant gun's minimum dive upward speed,
        // matching the giant's scale of 2.
        Assert.Equal(2f * GameManager.ItemSettings.ElephantGunShotDiveMinUpwardsSpeed, h.Player.AsEntity.Rigidbody.linearVelocity.y, 3);
    }

    [Theory]
    [InlineData(2f, 2f)]
    [InlineData(0.5f, 0.5f)]
    public void DivesKnockGolfersBackInProportionToTheirSize(float size, float factor)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(150);
        var body = h.Player.GetComponent<Rigidbody>();
        body.linearVelocity = Vector3.zero;

        h.Player.GetComponent<Hittable>().HitWithDive(new Vector3(0f, 0f, 4f), null);

        Assert.Equal(4f * factor, body.linearVelocity.z, 2);
    }

    [Theory]
    [InlineData(0.5f, 0.15f, 6f)]
    [InlineData(1f, 0.3f, 7f)]
    public void TheOrbitCameraFollowsASmallGolfersScale(float size, float nearClip, float distance)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(150);
        var orbit = (OrbitCameraModule)CameraModuleController.CurrentModule;

        Assert.Equal(nearClip, GameManager.Camera.nearClipPlane, 4);
        Assert.Equal(distance, orbit.GetFovCorrectedDistance(7f), 3);
    }

    [Theory]
    [InlineData(0.5f, false)]
    [InlineData(1f, true)]
    public void AMineFadesNearTheCameraOnlyWhileTheGolferIsNotSmall(float size, bool fades)
    {
        Plugin.Match();
        // The material is fetched before the size change and held, so the assertion reads the same
        // instance the rule has to update. The _CAMERAFADE_ON keyword is what is checked.
        var art = Items.Spawn(ItemType.Landmine, new Vector3(3f, 0f, 3f)).GetComponentInChildren<Renderer>().materials[0];
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(150);

        Assert.Equal(fades, art.IsKeywordEnabled("_CAMERAFADE_ON"));
    }

    [Theory]
    [InlineData(0.5f, false)]
    [InlineData(1f, true)]
    public void AHeldMineFadesNearTheCameraOnlyWhileTheGolferIsNotSmall(float size, bool fades)
    {
        var h = Plugin.Match();
        var (rival, _) = Golfers.Rival();
        var hand = h.Player.RightHandEquipmentSwitcher;
        // The host starts with a rendered club in hand before the mine replaces it.
        Assert.NotNull(hand.CurrentEquipment.GetComponentInChildren<MeshRenderer>());
        Items.Give(h, ItemType.Landmine);
        // The rival gets two mines and selects the first, so both hands show a mine. Both
        // materials must switch fading with the size setting.
        Assert.True(rival.Inventory.ServerTryAddItem(ItemType.Landmine, 2));
        rival.Inventory.SelectItemAt(0);
        var art = hand.CurrentEquipment.GetComponentInChildren<Renderer>().materials[0];
        var rivalHand = rival.RightHandEquipmentSwitcher;
        Assert.Equal(EquipmentType.Landmine, rivalHand.CurrentEquipment.Type);
        var rivalArt = rivalHand.CurrentEquipment.GetComponentInChildren<Renderer>().materials[0];
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(150);

        Assert.Equal(EquipmentType.Landmine, hand.CurrentEquipment.Type);
        Assert.Equal(fades, art.IsKeywordEnabled("_CAMERAFADE_ON"));
        Assert.Equal(fades, rivalArt.IsKeywordEnabled("_CAMERAFADE_ON"));
    }

    [Fact]
    public void ItemSizeSettingResizesLooseAndNewItems()
    {
        var h = Plugin.Match();
        var loose = Items.Spawn(ItemType.FreezeBomb, new Vector3(-3f, 0.5f, 0f));
        EngineLoop.Step();

        // A setting of 200 must give a scale of 2. This must hold both for the bomb already on the
        // ground and for one spawned after the change.
        Plugin.Set(ChaosKey.ItemSize, 200f);
        EngineLoop.Run(150);
        var fresh = Items.Spawn(ItemType.FreezeBomb, new Vector3(-5f, 0.5f, 0f));
        EngineLoop.Run(150);

        Assert.Equal(2f, loose.transform.localScale.x, 3);
        Assert.Equal(2f, fresh.transform.localScale.x, 3);
    }

    [Fact]
    public void TheBallFollowsItsOwnersSize()
    {
        var h = Plugin.Match();
        // The comparison uses the ball's own starting scale rather than 1, so only the 2× ratio is
        // tested.
        float native = h.Ball.transform.localScale.x;

        Plugin.Set(ChaosKey.PlayerSize, 2f);
        EngineLoop.Run(200);

        Assert.Equal(2f * native, h.Ball.transform.localScale.x, 3);
    }

    [Fact]
    public void SizeCurvesReachSubscribedGuestsAndLateJoiners()
    {
        var h = Plugin.Match();
        var early = W4.Guest();

        Plugin.Set(ChaosKey.PlayerSize, 2f);
        // The early guest is connected when the size changes. The late guest joins one step later,
        // so it can only get the curve when it subscribes.
        EngineLoop.Step();
        var late = W4.Guest();

        foreach (var conn in new[] { early, late })
            Assert.Contains(Messages.Got(conn, "Curve"), m => Messages.Field<uint>(m, "Id") == h.Player.netId && Messages.Field<float>(m, "Target") == 2f);
    }

    [Theory]
    [InlineData(3f, true)]
    [InlineData(1f, false)]
    public void ABigGolfersSwingBoxReachesABallAtItsScaledClubSpot(float size, bool hit)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(150);
        // The kinematic ball stays at (0, 0.3, 1.8) through the swing. At size 3 the swing box
        // must reach that spot, and at size 1 it must not.
        h.Ball.Rigidbody.isKinematic = true;
        h.Ball.transform.position = new Vector3(0f, 0.3f, 1.8f);
        var golfer = h.Player.AsGolfer;

        golfer.SetIsAimingSwing(true);
        golfer.StartChargingSwing();
        EngineLoop.Run(10);
        golfer.ReleaseSwing();
        EngineLoop.Run(3);

        // A hit is detected by the ball's swung swing type leaving Default.
        Assert.Equal(hit, h.Ball.AsEntity.AsHittable.NetworkcurrentlySwungSwingType != SwingType.Default);
    }

    /// <summary>
    /// Returns the ball's displacement after 40 steps of a swing aimed up and forward. Wind is
    /// zeroed and the ball starts 60 units up, so only the size differs between calls and the
    /// ground is far below.
    /// </summary>
    static Vector3 Flight(float size)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.SizeSwing, 1f);
        Plugin.Set(ChaosKey.PlayerSize, size);
        SingletonNetworkBehaviour<WindManager>.Instance.NetworkcurrentWindSpeed = 0;
        EngineLoop.Run(150);
        var body = h.Ball.Rigidbody;
        body.position = h.Ball.transform.position = new Vector3(0f, 60f, 0f);
        body.linearVelocity = Vector3.zero;
        h.Ball.AsEntity.AsHittable.HitWithGolfSwing(Vector3.zero, new Vector3(0f, 1f, 1f), 1f, false, null, false, SwingType.Default, h.Player.AsGolfer);
        EngineLoop.Run(40);
        return body.position - new Vector3(0f, 60f, 0f);
    }

    [Fact]
    public void ADoubleSizeShotFliesAsADoubleSizeCopyOfTheNormalArc()
    {
        var normal = Flight(1f);
        var big = Flight(2f);

        Assert.True(normal.z > 5f);
        // The normal shot must travel more than 5 forward. At size 2, both forward distance and
        // height change must be doubled, to one decimal.
        Assert.Equal(2f * normal.z, big.z, 1);
        Assert.Equal(2f * normal.y, big.y, 1);
    }

    [Theory]
    [InlineData(0.5f, 2f)]
    [InlineData(1f, 4f)]
    public void SideBounceDampsTheReboundOffASteepSideContact(float sideBounce, float after)
    {
        var h = Plugin.Match();
        Plugin.Set(18246, sideBounce);
        var body = h.Cart.AsEntity.Rigidbody;
        // Gravity is off and the body is dynamic, 5 units up, so the only velocity change comes
        // from the side contact.
        body.isKinematic = false;
        body.useGravity = false;
        body.position = h.Cart.transform.position = new Vector3(4f, 5f, 0f);
        EngineLoop.Step();
        var wall = new GameObject("Slope").AddComponent<BoxCollider>();
        body.linearVelocity = new Vector3(4f, 4f, 0f);
        body.angularVelocity = Vector3.zero;
        // The normal lies at 45° between +x and +y, parallel to the (4, 4, 0) velocity. At
        // SideBounce 0.5 the x speed after rebound is 2, and at 1 it stays 4.
        var normal = new Vector3(1f, 1f, 0f).normalized;

        Contacts.Touch(h.Cart.GetComponent<CartSideContact>(), wall, body.linearVelocity, body.position, normal, h.Cart.GetComponent<BoxCollider>());
        EngineLoop.Step();

        Assert.Equal(after, body.linearVelocity.x, 2);
    }

    [Theory]
    [InlineData(5f, 1.5f, false)]
    [InlineData(5f, 2.5f, true)]
    [InlineData(1f, 1.5f, true)]
    public void AnEnlargedBallPuffsOnlyOnARealDrop(float size, float fall, bool puff)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.SizeSwing, 1f);
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(250);
        var ball = h.Ball.AsEntity.AsHittable;
        ball.HitWithGolfSwing(Vector3.zero, Vector3.forward, 0.1f, false, null, false, SwingType.Default, h.Player.AsGolfer);
        // lastVelocity is forced to a downward speed of fall, so the contact below sees the chosen
        // drop.
        Traverse.Create(ball).Field("lastVelocity").SetValue(new Vector3(1f, -fall, 0f));
        var ground = Object.FindFirstObjectByType<TerrainCollider>();

        Contacts.Touch(ball, ground, new Vector3(0f, fall, 0f), h.Ball.transform.position, Vector3.up, h.Ball.Collider);

        // A puff is detected by the collision VFX timestamp becoming positive.
        Assert.Equal(puff, Traverse.Create(ball).Field<double>("lastCollisionVfxTimestamp").Value > 0d);
    }

    [Theory]
    [InlineData(2f, 2f, 80f)]
    [InlineData(1f, 1f, 40f)]
    public void TheAimLineOfABigGolferIsWiderAndLonger(float size, float width, float length)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.PlayerSize, size);
        EngineLoop.Run(150);

        h.Player.AsGolfer.SetIsAimingSwing(true);
        EngineLoop.Run(2);

        var line = SwingTrajectoryPreview.Instance.GetComponent<LineRenderer>();
        // Size 2 doubles the width multiplier and the start-to-end length, from 1 and 40 to 2 and
        // 80.
        Assert.Equal(width, line.widthMultiplier, 3);
        Assert.Equal(length, Vector3.Distance(line.GetPosition(0), line.GetPosition(line.positionCount - 1)), 2);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheSwingPreviewOfABigGolferArcsFromTheBallInReachAlongThePitchedAim(bool rivalBall)
    {
        var h = Plugin.Match();
        Plugin.Set(ChaosKey.SizeSwing, 1f);
        Plugin.Set(ChaosKey.PlayerSize, 2f);
        EngineLoop.Run(150);
        // In the rival case, hitting other players' balls is allowed. A rival ball takes the host
        // ball's spot and the host ball moves 5 behind, so the preview must start from the rival
        // ball.
        if (rivalBall)
        {
            Plugin.Set((int)MatchSetupRules.Rule.HitOtherPlayersBalls, 1f);
            var (rival, _) = Golfers.Rival();
            rival.AsGolfer.ServerSpawnBall(h.Ball.transform.position, Quaternion.identity);
            h.Ball.transform.position = new Vector3(0f, 0.05f, -5f);
        }

        h.Player.AsGolfer.SetIsAimingSwing(true);
        EngineLoop.Run(2);

        // The plug-in's arc: it rises along the pitched aim and comes down again.
        var line = SwingTrajectoryPreview.Instance.GetComponent<LineRenderer>();
        Assert.True(line.enabled);
        Assert.True(line.GetPosition(1).y > line.GetPosition(0).y);
        Assert.True(line.GetPosition(line.positionCount - 1).y < line.GetPosition(line.positionCount - 2).y);
    }

    [Fact]
    public void TheSwingPreviewUnderShootingBackwardsArcsBehindTheGolfer()
    {
        var h = Plugin.Match();
        Events.Start(ChaosEvent.Backwards);
        EngineLoop.Step();

        h.Player.AsGolfer.SetIsAimingSwing(true);
        EngineLoop.Run(2);

        // The reversed arc runs past the golfer's own body to the stock length behind it.
        var line = SwingTrajectoryPreview.Instance.GetComponent<LineRenderer>();
        Assert.True(line.positionCount > 2);
        Assert.InRange(line.GetPosition(line.positionCount - 1).z, -40.5f, -35f);
    }

    [Fact]
    public void TheSwingDistanceEstimateTellsALandingOutsideTheLevelBounds()
    {
        var golfer = Plugin.Match().Player;
        golfer.AsGolfer.SetIsAimingSwing(true);
        EngineLoop.Run(2);
        Assert.False(golfer.AsGolfer.EstimatedLandingOutOfBounds);

        // z 470 is used as a spot from which the estimated landing falls outside the level. The
        // ball is returned to the golfer so aiming starts from there.
        golfer.Movement.Teleport(new Vector3(0f, 0f, 470f), Quaternion.identity, true);
        golfer.AsGolfer.ServerReturnBallToPlayer();
        EngineLoop.Run(2);

        Assert.True(golfer.AsGolfer.EstimatedLandingOutOfBounds);
    }

    [Theory]
    [InlineData(true, 1f, 1.12f)]
    [InlineData(false, 1.999f, 2.001f)]
    public void ACartUnderARoofStopsGrowingAtTheRoof(bool roof, float low, float high)
    {
        var h = Plugin.Match();
        Assert.True(h.Cart.ServerTryAssignPassengerToSeat(h.Player));
        if (roof)
        {
            // A 6 × 0.2 × 6 box at height 1.6 above x 4 caps the cart. With it, the cart's x scale
            // stays between 1 and 1.12; without it, the cart reaches 2.
            var box = new GameObject("Roof").AddComponent<BoxCollider>();
            box.size = new Vector3(6f, 0.2f, 6f);
            box.transform.position = new Vector3(4f, 1.6f, 0f);
        }

        Plugin.Set(ChaosKey.PlayerSize, 2f);
        EngineLoop.Run(200);

        Assert.InRange(h.Cart.transform.localScale.x, low, high);
    }
}
