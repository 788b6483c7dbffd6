/*
 * Scene builders shared by the tests, and tests of the mod's own chaos events and items. T3
 * assembles a hosted lobby or a pure-client world from components added to new GameObjects, plus
 * networked carts with four wheel colliders. T3Ground keeps a cart's chassis from sinking. Tests
 * start events through Events.Test, which returns a status line, or through Events.Start. They
 * advance time with EngineLoop and check positions, seats, inventory slots, GUI draw calls and the
 * messages sent to remote connections.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

internal static class T3
{
    // A hosted lobby (driving range): rules, course singletons and the host golfer at the origin.
    internal static PlayerInfo Host()
    {
        Plugin.Load();
        Ground();
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("NetworkManager").AddComponent<BNetworkManager>();
        new GameObject("GolfCartManager").AddComponent<GolfCartManager>();
        new GameObject("DrivingRange").AddComponent<DrivingRangeManager>();
        var rules = new GameObject("MatchSetupRules").AddComponent<MatchSetupRules>();
        // The singletons must exist before the host starts, and NetworkServer.Spawn needs an
        // active server, so the rules object is spawned only after StartHost.
        MirrorHost.StartHost();
        NetworkServer.Spawn(rules.gameObject);
        var host = Golfers.Join(Vector3.zero, 1, NetworkServer.localConnection);
        // One step lets the new components run their first update before a test begins acting on
        // them.
        EngineLoop.Step();
        return host;
    }

    // Flat terrain 1 km square centred on the origin.
    internal static void Ground()
    {
        var ground = new GameObject("Terrain");
        // A terrain extends from its position corner, so offsetting it by -500 on x and z centres
        // the area on the origin.
        ground.transform.position = new Vector3(-500, 0, -500);
        ground.AddComponent<Terrain>().terrainData = new TerrainData();
        ground.AddComponent<TerrainCollider>();
        new GameObject("TerrainManager").AddComponent<TerrainManager>();
    }

    /// <summary>
    /// Same base as Host but without lobby managers or rules; tests supply networked objects
    /// through MirrorHost.ClientSpawn with chosen netIds.
    /// </summary>
    internal static void Client()
    {
        Plugin.Load();
        Ground();
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("NetworkManager").AddComponent<BNetworkManager>();
        MirrorHost.StartClient();
    }

    internal static GolfCartInfo Cart(Vector3 at)
    {
        var go = new GameObject("Golf Cart");
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>();
        var body = go.AddComponent<Rigidbody>();
        body.mass = 400f;
        go.AddComponent<T3Ground>();
        go.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1.2f, 2.5f);
        // Four wheels at ±0.6 on x and ±0.9 on z, 0.2 below the body centre, form a rectangle
        // under the 1.5 × 2.5 box.
        foreach (var x in new[] { -0.6f, 0.6f })
            foreach (var z in new[] { -0.9f, 0.9f })
            {
                var wheel = new GameObject("Wheel");
                wheel.transform.SetParent(go.transform, false);
                wheel.transform.localPosition = new Vector3(x, -0.2f, z);
                wheel.AddComponent<WheelCollider>().radius = 0.3f;
            }
        go.AddComponent<Entity>();
        go.AddComponent<BPredictedRigidbody>();
        go.AddComponent<Hittable>();
        go.AddComponent<GolfCartMovement>();
        var cart = go.AddComponent<GolfCartInfo>();
        // Only spawned while a server runs; pure-client tests hand the object to
        // MirrorHost.ClientSpawn instead.
        if (NetworkServer.active) NetworkServer.Spawn(go);
        return cart;
    }
}

// Flat ground for a cart: the stand-in physics has no contact solver, so the test holds the chassis on the ground.
[DefaultExecutionOrder(100000)]
internal sealed class T3Ground : MonoBehaviour
{
    /// <summary>
    /// The class's execution order runs this after other scripts' FixedUpdate; once the body is at
    /// or below height 0.5 and falling, only the vertical velocity is zeroed, so (3, -1, 2) becomes
    /// (3, 0, 2).
    /// </summary>
    void FixedUpdate()
    {
        var body = GetComponent<Rigidbody>();
        var v = body.linearVelocity;
        if (body.position.y <= 0.5f && v.y < 0) body.linearVelocity = new Vector3(v.x, 0, v.z);
    }
}

public class OwnClassTests
{
    [Fact]
    public void TradingPlacesSwapsGolfersAndHandsTheDriverSeatOver()
    {
        var host = T3.Host();
        var cart = T3.Cart(new Vector3(3, 0.5f, 0));
        // Seating the host gives the swap a driver seat to hand over; seat records where the guest
        // should be sent.
        cart.ServerTryAssignPassengerToSeat(host);
        var seat = host.transform.position;
        var (guest, conn) = Golfers.Remote(new Vector3(20, 0, 5), 2);
        Assert.Equal("Testing Trading Places.", Events.Test(ChaosEvent.Swap));
        // No Move after 140 steps but one by 180, so the exchange happens after a delay inside
        // that window.
        EngineLoop.Run(140);
        Assert.Empty(Messages.Got(conn, "Move"));
        EngineLoop.Run(40);
        Assert.Equal(new Vector3(20, 0, 5), host.transform.position);
        Assert.Null(host.ActiveGolfCartSeat.golfCart);
        // The guest's single Move carries the host's old seat position, and the guest ends up as
        // the cart's driver.
        Assert.Equal(seat, Messages.Field<Vector3>(Assert.Single(Messages.Got(conn, "Move")), "Point"));
        Assert.True(cart.TryGetDriver(out var driver));
        Assert.Same(guest, driver);
    }

    [Fact]
    public void TradingPlacesWaitsForEveryRemoteGolferToSubscribe()
    {
        T3.Host();
        // A remote that never subscribed is enough to make the swap refuse to run.
        Golfers.Remote(new Vector3(20, 0, 5), 2, subscribe: false);
        Assert.StartsWith("Not enough eligible players", Events.Test(ChaosEvent.Swap));
    }

    [Fact]
    public void RideCartGuidanceReachesSubscribedPeersAndLateJoiners()
    {
        T3.Host();
        var cart = T3.Cart(new Vector3(0, 0.5f, -15));
        var (_, early) = Golfers.Remote(new Vector3(10, 0, 30), 2);
        // One subscribed and one plain remote, so the test can check that guidance Inputs reach
        // subscribers only.
        var (_, plain) = Golfers.Remote(new Vector3(-10, 0, 30), 3, subscribe: false);
        Assert.Equal("Testing Need a Ride?.", Events.Test(ChaosEvent.Ride));
        EngineLoop.Run(50);
        var sent = Messages.Got(early, "Input").Cast<VehicleGuidance.Input>().Where(i => i.Id == cart.netId).ToArray();
        Assert.NotEmpty(sent);
        Assert.Contains(sent, i => i.Speed > 0);
        Assert.Empty(Messages.Got(plain, "Input"));
        // The host's own cart copy must be driven, not just the messages sent.
        Assert.True(cart.GetComponent<Rigidbody>().linearVelocity.magnitude > 1);

        // A late Subscribe yields exactly one Input; a second Subscribe must not add another, so
        // repeats are ignored.
        Messages.Send(plain, typeof(ChaosCoffee), "Subscribe", true);
        Assert.Single(Messages.Got(plain, "Input"));
        Messages.Send(plain, typeof(ChaosCoffee), "Subscribe", true);
        Assert.Single(Messages.Got(plain, "Input"));

        NetworkServer.Destroy(cart.gameObject);
        EngineLoop.Step();
        // Destroying the cart sends subscribers a Stopped with its netId, and a golfer joining
        // afterwards receives no stale Input.
        Assert.Equal(cart.netId, Messages.Field<uint>(Assert.Single(Messages.Got(early, "Stopped")), "Id"));
        var (_, late) = Golfers.Remote(new Vector3(5, 0, 5), 4);
        Assert.Empty(Messages.Got(late, "Input"));
    }

    [Fact]
    public void PureClientDrivesItsCartCopyFromReceivedGuidanceUntilStopped()
    {
        T3.Client();
        var cart = T3.Cart(new Vector3(0, 0.5f, 0));
        MirrorHost.ClientSpawn(cart.gameObject, 7);
        EngineLoop.Step();
        MirrorHost.FromServer(new VehicleGuidance.Input { Id = 7, Rate = 95, Speed = 8, Acceleration = 52, Cap = 8 });
        EngineLoop.Run(25);
        var body = cart.GetComponent<Rigidbody>();
        // After 25 steps the forward speed of the client copy matches the received Speed of 8 to
        // two decimals.
        Assert.Equal(8f, Vector3.Dot(body.linearVelocity, Vector3.forward), 2);

        Messages.FromServer(typeof(VehicleGuidance), "Stopped", 7u);
        // Velocity is zeroed by hand so that any later horizontal speed could only come from
        // guidance, which Stopped must have ended; ProjectOnPlane ignores vertical motion.
        body.linearVelocity = Vector3.zero;
        EngineLoop.Run(10);
        Assert.Equal(0f, Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).magnitude, 2);
    }

    [Fact]
    public void EnhancedPickupGetsABoltMarkerOverItAndAPlainOneDoesNot()
    {
        T3.Host();
        var eye = new GameObject("Camera").AddComponent<Camera>();
        eye.transform.position = new Vector3(0, 0.6f, -5);
        GameManager.Camera = eye;
        PhysicalItem Item(bool strong, float x)
        {
            var go = new GameObject("Item");
            go.transform.position = new Vector3(x, 0, 0);
            go.AddComponent<NetworkIdentity>();
            var item = go.AddComponent<PhysicalItem>();
            item.ItemType = ItemType.FreezeBomb;
            // The spawn callback runs inside ItemVariants.Carry with the strong flag passed along,
            // giving one enhanced and one plain item.
            return ItemVariants.Carry(strong, () => { NetworkServer.Spawn(go); return item; });
        }
        Item(true, 0);
        Item(false, 3);
        EngineLoop.Step();
        // Exactly one 32-pixel-wide texture is drawn, and it sits in a 48-pixel square centred on
        // (960, 540).
        var bolt = Assert.Single(GUIDriver.Frame, d => d.Kind == "Texture" && d.Texture != null && d.Texture.width == 32);
        Assert.Equal(new Rect(960 - 24, 540 - 24, 48, 48), bolt.ScreenRect);
    }

    [Fact]
    public void RandomInventoryNeedsSomeoneWithItemsAndThenRerollsTheirSlot()
    {
        var host = T3.Host();
        HostedMatch.Items();
        // With only two types allowed and the slot holding FreezeBomb, the test expects the reroll
        // to produce ElectroMagnet.
        Items.Only(ItemType.FreezeBomb, ItemType.ElectroMagnet);
        // All bags are still empty, so no one is eligible yet.
        Assert.StartsWith("Not enough eligible players", Events.Test(ChaosEvent.Reroll));
        Assert.True(host.Inventory.ServerTryAddItem(ItemType.FreezeBomb, 1));
        Assert.Equal("Testing Random Inventory.", Events.Test(ChaosEvent.Reroll));
        var slot = Assert.Single(EventAmmo.Slots(host.Inventory), s => s.itemType != ItemType.None);
        Assert.Equal(ItemType.ElectroMagnet, slot.itemType);
    }

    [Fact]
    public void InPracticeAnAimedEventTargetsThePracticeHoleNearestTheHost()
    {
        T3.Host();
        // The holes lie 80 and 20 from the host at the origin (12² + 16² = 20²), so the nearer one
        // must be chosen.
        foreach (var at in new[] { new Vector3(-80, 0, 0), new Vector3(12, 0, 16) })
        {
            var hole = new GameObject("Practice hole").AddComponent<GolfHole>();
            hole.transform.position = at;
            // Clearing the private isMainHole flag through Harmony makes both holes practice
            // holes.
            HarmonyLib.Traverse.Create(hole).Field("isMainHole").SetValue(false);
        }
        EngineLoop.Step();
        Events.Start(ChaosEvent.Wind);
        Assert.Equal(new Vector3(12, 0, 16), EventWorld.PracticeTarget);
    }

    [Fact]
    public void MovedCupCutIsFilledAndTheOriginalOpenedAgainOnRestore()
    {
        Plugin.Match();
        var data = UnityEngine.Object.FindFirstObjectByType<Terrain>().terrainData;
        var cup = MovingCupTerrain.Capture(UnityEngine.Object.FindFirstObjectByType<GolfHole>());
        cup.Move(new Vector3(10, 0, 60));
        // Moving the cup opens cell (261, 286) and closes (256, 286); Restore must reverse both.
        Assert.True(data.IsHole(261, 286));
        Assert.False(data.IsHole(256, 286));
        cup.Restore();
        Assert.False(data.IsHole(261, 286));
        Assert.True(data.IsHole(256, 286));
    }

    [Fact]
    public void FartParcelPickedUpBecomesTheParcelItemInTheBag()
    {
        var host = T3.Host();
        HostedMatch.Items();
        Assert.Equal("Testing Fart.", Events.Test(ChaosEvent.Fart));
        var parcel = Assert.Single(UnityEngine.Object.FindObjectsByType<CoffeeParcel>(FindObjectsSortMode.None));
        // The single parcel must appear within 1.5 of the host.
        Assert.True((parcel.transform.position - host.transform.position).magnitude < 1.5f);
        parcel.GetComponent<PhysicalItem>().CmdGiveToPlayer(host.Inventory);
        var slot = Assert.Single(EventAmmo.Slots(host.Inventory), s => s.itemType != ItemType.None);
        Assert.Equal(CoffeeSurprise.CustomItem, slot.itemType);
        Assert.Equal(ParcelKind.Fart, CoffeeInventory.KindInSlot(host.Inventory, 0));
        // The slot holds the custom item type, remembers the Fart kind and shows the Coffee
        // Surprise icon.
        Assert.Equal("Coffee Surprise", host.Inventory.GetIconForSlot(0)?.name);
        host.Inventory.SelectItemAt(0);
        EngineLoop.Run(2);
        var mineArt = host.RightHandEquipmentSwitcher.CurrentEquipment.GetComponentInChildren<Renderer>();
        // While the parcel is selected, the held mine's renderer is forced off and the Coffee
        // surprise object is shown; using the item turns the renderer back on.
        Assert.True(mineArt.forceRenderingOff);
        Assert.True(host.RightHandEquipmentSwitcher.transform.Find("Coffee surprise").gameObject.activeSelf);
        Assert.True(host.Inventory.TryUseItem(false));
        EngineLoop.Run(2);
        Assert.False(mineArt.forceRenderingOff);
    }
}
