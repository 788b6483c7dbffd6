/*
 * Exercises golf-cart behaviour in a hosted match. T2Match builds the plug-in, ground, managers
 * and host, then spawns a cart. Most tests seat a local golfer in the cart, set rule values with
 * Plugin.Set, advance the engine with EngineLoop, and then read the cart's rigidbody, its wheel
 * colliders or the GUI frame. Some tests set rules before the cart is spawned and others after it
 * is already driven.
 */
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;

// T2's match setup: the plug-in loaded, a host with the rules object, flat ground, a local golfer and a cart.
internal static class T2Match
{
    internal static void Start()
    {
        Plugin.Load();
        var ground = new GameObject("Ground");
        // The box is 2 high and centred at y = -1, so its top face lies at y = 0, where carts
        // spawned at the origin stand.
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 2f, 400f);
        ground.transform.position = new Vector3(0f, -1f, 0f);
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("NetworkManager").AddComponent<BNetworkManager>();
        new GameObject("GolfCartManager").AddComponent<GolfCartManager>();
        var rules = new GameObject("MatchSetupRules").AddComponent<MatchSetupRules>();
        // The rules object is spawned only after StartHost, because Mirror's NetworkServer.Spawn
        // needs an active server.
        MirrorHost.StartHost();
        NetworkServer.Spawn(rules.gameObject);
    }

    internal static GolfCartInfo Cart(Vector3 at, Quaternion? rotation = null)
    {
        var go = new GameObject("Golf Cart");
        go.transform.SetPositionAndRotation(at, rotation ?? Quaternion.identity);
        go.AddComponent<NetworkIdentity>();
        // This 400 mass is the divisor in the braking expectation further down.
        go.AddComponent<Rigidbody>().mass = 400f;
        var body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.75f, 0f);
        body.size = new Vector3(1.5f, 1.2f, 2.5f);
        // Wheel centres sit 0.3 above the cart origin and have a 0.3 radius, so each wheel's
        // bottom touches y = 0 when the cart is at the origin.
        foreach (var corner in new[] { new Vector3(-0.6f, 0.3f, 0.9f), new Vector3(0.6f, 0.3f, 0.9f), new Vector3(-0.6f, 0.3f, -0.9f), new Vector3(0.6f, 0.3f, -0.9f) })
        {
            var wheel = new GameObject("Wheel");
            wheel.transform.SetParent(go.transform, false);
            wheel.transform.localPosition = corner;
            wheel.AddComponent<WheelCollider>().radius = 0.3f;
        }
        go.AddComponent<Entity>();
        go.AddComponent<BPredictedRigidbody>();
        go.AddComponent<Hittable>();
        go.AddComponent<GolfCartMovement>();
        var cart = go.AddComponent<GolfCartInfo>();
        NetworkServer.Spawn(go);
        return cart;
    }

    /// <summary>
    /// Looks up an instance method by name, public or not, and invokes it. A name that does not
    /// exist makes GetMethod return null, so Invoke throws. An overloaded name throws
    /// AmbiguousMatchException.
    /// </summary>
    internal static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
}

public class CartTests
{
    static (GolfCartInfo cart, PlayerInfo driver) DrivenCart()
    {
        T2Match.Start();
        var cart = T2Match.Cart(Vector3.zero);
        // The golfer starts 5 m in front of the cart. One engine step runs after the seat is
        // assigned and before any test sets its rules.
        var driver = Golfers.Local(new Vector3(0f, 0f, 5f));
        cart.ServerTryAssignPassengerToSeat(driver);
        EngineLoop.Step();
        return (cart, driver);
    }

    /// <summary>
    /// With the cart key at 0, a power of 2 leaves the rise at 6. With the key on, the same power
    /// gives 12, and a power of 500 is expected at 300 rather than 3000, so the rise is capped.
    /// </summary>
    [Theory]
    [InlineData(2f, 1f, 12f)]
    [InlineData(500f, 1f, 300f)]
    [InlineData(2f, 0f, 6f)]
    public void JumpSpeedFollowsTheJumpPowerRuleOnlyWithTheCartItemOn(float power, float cartGroup, float rise)
    {
        var (cart, _) = DrivenCart();
        Plugin.Set(18247, power);
        Plugin.Set(ChaosKey.Cart, cartGroup);
        // Velocity is zeroed first so that the asserted y speed is exactly what Jump sets.
        cart.Movement.AsEntity.Rigidbody.linearVelocity = Vector3.zero;

        cart.Movement.Jump();

        Assert.Equal(rise, cart.Movement.AsEntity.Rigidbody.linearVelocity.y, 3);
    }

    /// <summary>
    /// Motor torque stays at 400 unless both keys are on. Acceleration 5 doubles it to 800 and also
    /// adds 0.8 m/s forward within one step, while acceleration 1 adds nothing.
    /// </summary>
    [Theory]
    [InlineData(5f, 1f, 800f, 0.8f)]
    [InlineData(1f, 1f, 400f, 0f)]
    [InlineData(5f, 0f, 400f, 0f)]
    public void AccelerationRuleScalesMotorTorqueAndAddsTheSpeedTheWheelsCannot(float acceleration, float cartGroup, float torque, float gained)
    {
        var (cart, _) = DrivenCart();
        Plugin.Set(18243, acceleration);
        Plugin.Set(ChaosKey.Cart, cartGroup);
        cart.Movement.SetForwardInput(1);

        EngineLoop.Step();

        Assert.Equal(torque, cart.GetComponentInChildren<WheelCollider>().motorTorque, 2);
        Assert.Equal(gained, cart.Movement.AsEntity.Rigidbody.linearVelocity.z, 2);
    }

    [Fact]
    public void BrakeStrengthDoublesBrakeTorqueAndBrakesHarderThanTheWheels()
    {
        var (cart, _) = DrivenCart();
        var body = cart.Movement.AsEntity.Rigidbody;
        // The cart rolls backwards at 5 m/s while forward input is held, so the input acts as
        // braking.
        body.linearVelocity = new Vector3(0f, 0f, -5f);
        cart.Movement.SetForwardInput(1);

        EngineLoop.Step();

        Assert.Equal(1600f, cart.GetComponentInChildren<WheelCollider>().brakeTorque, 2);
        // 1600 × 4 × (4 / 0.3), times 0.02 and divided by the 400 mass, is about 4.27, so the
        // expected speed is about -0.73 m/s.
        Assert.Equal(-5f + 1600f * 4f * (4f / 0.3f) * 0.02f / 400f, body.linearVelocity.z, 2);
    }

    /// <summary>
    /// In both cases the asymptote is half the stiffness: 1.65 and 0.825 with the cart key on, and
    /// 1 and 0.5 with it off.
    /// </summary>
    [Theory]
    [InlineData(1f, 1.65f, 0.825f)]
    [InlineData(0f, 1f, 0.5f)]
    public void DrivenBrakingWheelsGetMoreForwardGripWithTheCartItem(float cartGroup, float stiffness, float asymptote)
    {
        T2Match.Start();
        Plugin.Set(ChaosKey.Cart, cartGroup);
        var cart = T2Match.Cart(Vector3.zero);
        cart.ServerTryAssignPassengerToSeat(Golfers.Local(new Vector3(0f, 0f, 5f)));

        EngineLoop.Run(5);

        var friction = cart.GetComponentInChildren<WheelCollider>().forwardFriction;
        Assert.Equal(stiffness, friction.stiffness, 3);
        Assert.Equal(asymptote, friction.asymptoteValue, 3);
    }

    /// <summary>
    /// A gravity value of 3 gives a factor of 3, while 0.1 is expected to give 0.5. The spring
    /// triples from 35000 to 105000, and the damper rises from 4500 to 5832.7, only in the case
    /// with the second key on and a factor above 1.
    /// </summary>
    [Theory]
    [InlineData(3f, 1f, 3f, 105000f, 5832.7f)]
    [InlineData(0.1f, 1f, 0.5f, 35000f, 4500f)]
    [InlineData(3f, 0f, 3f, 35000f, 4500f)]
    public void GravityRuleScalesCartGravityAndStiffensTheSuspension(float gravity, float improved, float factor, float spring, float damper)
    {
        T2Match.Start();
        Plugin.Set(18245, gravity);
        Plugin.Set(18251, improved);
        // The cart is spawned 10 m up so that after one step it is falling freely, and its y speed
        // is gravity times one fixed step.
        var cart = T2Match.Cart(new Vector3(0f, 10f, 0f));

        EngineLoop.Step();

        Assert.Equal(-9.81f * factor * Time.fixedDeltaTime, cart.Movement.AsEntity.Rigidbody.linearVelocity.y, 3);
        var suspension = cart.GetComponentInChildren<WheelCollider>().suspensionSpring;
        Assert.Equal(spring, suspension.spring, 0);
        Assert.Equal(damper, suspension.damper, 0);
    }

    /// <summary>
    /// A fall of -3 is lifted to 12. An upward speed of 20, already above 12, stays at 20. With the
    /// air-jump key at 0 the call reports not handled and the fall is left unchanged.
    /// </summary>
    [Theory]
    [InlineData(-3f, 1f, 12f)]
    [InlineData(20f, 1f, 20f)]
    [InlineData(-3f, 0f, -3f)]
    public void JumpPressedInTheAirLiftsTheCartToTheJumpSpeed(float falling, float airJump, float rise)
    {
        var (cart, driver) = DrivenCart();
        Plugin.Set(18250, airJump);
        var body = cart.Movement.AsEntity.Rigidbody;
        // The cart is raised 8 m so that it is clearly off the ground when the jump is pressed.
        body.position = new Vector3(0f, 8f, 0f);
        body.linearVelocity = new Vector3(0f, falling, 0f);

        // GolfCartJump is reached through Call, which finds it whether or not it is public, and
        // its bool result is the handled flag.
        var handled = (bool)T2Match.Call(driver.GetComponent<PlayerInput>(), "GolfCartJump");

        Assert.Equal(airJump != 0f, handled);
        Assert.Equal(rise, body.linearVelocity.y, 3);
    }

    /// <summary>
    /// Euler(0, 90, 90) is the quaternion (0.5, 0.5, 0.5, 0.5). Standing the cart up keeps only the
    /// 90 degree yaw, (0, 0.7071, 0, 0.7071). With the rule at 0 the rotation is left as it was.
    /// </summary>
    [Theory]
    [InlineData(1f, 0f, 0.7071f, 0f, 0.7071f)]
    [InlineData(0f, 0.5f, 0.5f, 0.5f, 0.5f)]
    public void EnteringACartOnItsSideStandsItUpWithTheSameHeading(float upright, float x, float y, float z, float w)
    {
        T2Match.Start();
        Plugin.Set(18248, upright);
        var cart = T2Match.Cart(Vector3.zero, Quaternion.Euler(0f, 90f, 90f));
        var driver = Golfers.Local(new Vector3(0f, 0f, 5f));

        Assert.True(cart.ServerTryAssignPassengerToSeat(driver));

        var rotation = cart.Movement.AsEntity.Rigidbody.rotation;
        // Components are compared as absolute values because q and -q describe the same rotation.
        Assert.Equal(x, Mathf.Abs(rotation.x), 3);
        Assert.Equal(y, Mathf.Abs(rotation.y), 3);
        Assert.Equal(z, Mathf.Abs(rotation.z), 3);
        Assert.Equal(w, Mathf.Abs(rotation.w), 3);
    }

    [Fact]
    public void ACartTakesTheSizeOfItsDriver()
    {
        var (cart, _) = DrivenCart();
        Plugin.Set(ChaosKey.PlayerSize, 0.5f);

        // 150 steps pass before the scale is read, rather than one.
        EngineLoop.Run(150);

        Assert.Equal(0.5f, cart.transform.localScale.x, 3);
    }

    [Fact]
    public void SpeedometerShowsTheDrivenCartSpeedInKilometresPerHour()
    {
        var (cart, _) = DrivenCart();
        // 10 m/s × 3.6 = 36 km/h, which is the text the speedometer must show after one step.
        cart.Movement.AsEntity.Rigidbody.linearVelocity = new Vector3(0f, 0f, 10f);

        EngineLoop.Step();

        Assert.Contains(GUIDriver.Frame, d => d.Text == "36 km/h");
    }

    [Fact]
    public void NeedARideBringsAHuntingCartBackOutOfTheWater()
    {
        var m = W1.Match();
        Events.Start(ChaosEvent.Ride);
        // Vector3.down puts the water hazard at y = -1 and the cart is moved below it to y = -2.
        // After one step the cart must still exist and be back above y = -1.
        new GameObject("Water").AddComponent<MainOutOfBoundsHazard>().transform.position = Vector3.down;
        m.Cart.transform.position = new Vector3(30f, -2f, 30f);
        EngineLoop.Step();
        Assert.False(m.Cart.AsEntity.IsDestroyed);
        Assert.True(m.Cart.transform.position.y > -1f);
    }
}
