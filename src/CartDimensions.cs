using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

/// <summary>Scales a golf cart's physics, handling and settings with its driver's size.</summary>
// ReSharper disable UnusedType.Global UnusedMember.Global
internal sealed class CartDimensions : MonoBehaviour
{
    // GolfCartMovement.settings is private, so reach it by name
    static readonly AccessTools.FieldRef<GolfCartMovement, GolfCartMovementSettings> Settings = AccessTools.FieldRefAccess<GolfCartMovement, GolfCartMovementSettings>("settings");
    /// <summary>
    /// Resolves the backing field of each auto-implemented property. A missing name throws when the
    /// class initialises rather than skipping that setting.
    /// </summary>
    static FieldInfo[] Fields(params string[] properties) => properties.Select(name => AccessTools.Field(typeof(GolfCartMovementSettings), $"<{name}>k__BackingField") ?? throw new MissingFieldException(nameof(GolfCartMovementSettings), name)).ToArray();
    // Every GolfCartMovementSettings property is auto-implemented
    static readonly FieldInfo[] speeds = Fields("MaxForwardSpeed", "MaxBackwardSpeed", "ForwardAccelerationAttenuationSpeedThreshold", "BackwardAccelerationAttenuationSpeedThreshold", "DriverlessMinBrakeSpeed", "DriverlessMaxBrakeSpeed", "NoForwardInputBrakeSpeedThreshold", "MaxSpeedExceededMaxWheelDampingForwardSpeedThreshold", "MaxSpeedExceededMaxWheelDampingBackwardSpeedThreshold", "WaterWadingSoundMinSpeed", "WaterWadingSoundMaxSpeed");
    static readonly FieldInfo jumpSpeed = Fields("JumpSpeed")[0];
    static readonly FieldInfo[] torques = Fields("MaxForwardAccelerationTorque", "MaxBackwardAccelerationTorque", "ActiveBrakeTorque", "DriverlessMinBrakeTorque", "DriverlessMaxBrakeTorque", "NoForwardInputBrakeTorque", "DefaultWheelDamping", "UngroundedDefaultWheelDamping", "UngroundedActiveForwardInputWheelDamping", "DriverlessWheelDamping", "DriverlessUngroundedWheelDamping", "ActiveForwardInputWheelDamping", "MaxSpeedExceededMaxWheelDamping");

    /// <summary>
    /// Entries don't keep a cart alive. GetValue measures each cart only once, so the first
    /// baseline stays.
    /// </summary>
    static readonly ConditionalWeakTable<GolfCartMovement, Baseline> baselines = new();

    /// <summary>The cart's native scale and wheelbase, captured before any rescale.</summary>
    internal sealed class Baseline
    {
        internal Vector3 Scale;
        internal float Wheelbase;
    }

    // Captured in Awake, before any rescale, so the baseline is the native cart's
    [HarmonyPatch(typeof(GolfCartMovement), "Awake")]
    internal static class Capture
    {
        static void Postfix(GolfCartMovement __instance) => baselines.GetValue(__instance, Measure);

        internal static Baseline Measure(GolfCartMovement cart)
        {
            var root = cart.transform;
            // Each wheel's offset along the forward axis, in world units. The wheelbase is the
            // front-to-rear spread. At least one WheelCollider is needed, since Max and Min throw
            // on an empty array.
            var forwardOffsets = cart.GetComponentsInChildren<WheelCollider>().Select(w => Vector3.Dot(w.transform.position - root.position, root.forward)).ToArray();
            return new() { Scale = root.localScale, Wheelbase = forwardOffsets.Max() - forwardOffsets.Min() };
        }
    }

    readonly RaycastHit[] groundHits = new RaycastHit[16];
    WheelCollider[] wheels;
    bool[] originalExpansionLimits;
    bool limitingRebound;
    WheelCollider frontWheel;
    GolfCartMovement movement;
    GolfCartMovementSettings original;
    GolfCartMovementSettings scaled;
    Vector3 nativeScale;
    Vector3 centre;
    Vector3 inertia;
    float size = 1f;
    GolferPhysicsScale.Contacts contacts;
    float sleepThreshold;
    float depenetration;
    float wheelbase;
    /// <summary>
    /// Until a launch is seen, no tick lies inside a flight window.
    /// </summary>
    double launchTime = double.PositiveInfinity;
    double landedTime = double.NegativeInfinity;
    // Height at launch; falling back below it counts as landing
    float launchY;
    // Set when the launch came from a course pad
    bool coursePadLaunch;
    // Suspension springs saved at launch, restored once the flight settles
    JointSpring[] launchSprings;
    float springReleaseHeight;
    Vector3[] wheelCenters;
    readonly PredictionHistory<FlightFrame> flights = new();

    internal float Size => size;

    [HarmonyPatch(typeof(BPredictedRigidbody), "EndReconcile")]
    internal static class EndReplay
    {
        static void Postfix(BPredictedRigidbody __instance)
        {
            // Restore the live wheel state once the replay ends
            if (!__instance.TryGetComponent(out CartDimensions cart) || !cart.replayingWheels) return;
            // Switches from the last replayed frame back to the live frame captured when the
            // replay began.
            cart.SetReplayWheels(cart.replayWheels, cart.liveWheels);
            cart.replayingWheels = false;
        }
    }

    [HarmonyPatch(typeof(Hittable), "OnWillTeleport")]
    internal static class ResetJump
    {
        static void Prefix(Hittable __instance)
        {
            // A teleport ends any flight in progress
            if (!__instance.AsEntity.IsGolfCart || !__instance.AsEntity.AsGolfCart.Movement.TryGetComponent(out CartDimensions cart)) return;
            // Landing now closes the flight window. Clearing the history stops replays from
            // restoring frames from before the teleport.
            cart.landedTime = NetworkTime.predictedTime;
            cart.flights.Clear();
            cart.RestoreLaunchWheels();
            cart.LimitLaunchRebound(false);
        }
    }

    struct FlightFrame
    {
        internal float Gravity;
        internal bool Pad;
        internal bool LimitRebound;
        internal JointSpring[] Springs;
        internal Vector3[] Centers;
    }

    // A course pad flight lasts from its launch until landing
    internal bool InPadFlight => coursePadLaunch && landedTime == double.PositiveInfinity;
    /// <summary>
    /// During a replay, the flag comes from the replayed tick's frame.
    /// </summary>
    internal bool HandlingPadFlight => replayingWheels ? replayWheels.Pad : InPadFlight;

    /// <summary>
    /// Springs and Centers are held by reference, and SetReplayWheels compares them by reference.
    /// This works because each launch makes new arrays and RestoreLaunchWheels sets them to null.
    /// </summary>
    FlightFrame Frame(float gravity) => new()
    {
        Gravity = gravity,
        Pad = InPadFlight,
        LimitRebound = limitingRebound,
        Springs = launchSprings,
        Centers = wheelCenters
    };

    bool replayingWheels;
    FlightFrame replayWheels;
    FlightFrame liveWheels;

    void SetReplayWheels(FlightFrame from, FlightFrame to)
    {
        // Switch each wheel's rebound limit, centre and spring from one frame's state to the other's
        for (int i = 0; i < wheels.Length; i++)
        {
            var wheel = wheels[i];
            // A wheel limited natively stays limited when the launch limit is lifted.
            if (from.LimitRebound != to.LimitRebound) wheel.suspensionExpansionLimited = to.LimitRebound || originalExpansionLimits[i];
            // A frame with centres had each wheel raised by suspensionDistance at launch, so that
            // raise is reapplied. Leaving such a frame puts back the centres it saved.
            if (from.Centers != to.Centers) wheel.center = to.Centers != null ? to.Centers[i] + Vector3.up * wheel.suspensionDistance : from.Centers[i];
            if (from.Springs == to.Springs) continue;
            var spring = (to.Springs ?? from.Springs)[i];
            // Entering a launch frame softens the springs as RecordLaunch does. Leaving one
            // restores the springs that frame saved.
            if (to.Springs != null) { spring.spring = 0f; spring.damper = 0f; }
            wheel.suspensionSpring = spring;
        }
    }

    void LimitLaunchRebound(bool active)
    {
        // When already in the requested state, the wheels are left untouched.
        if (limitingRebound == active) return;
        for (int i = 0; i < wheels.Length; i++) wheels[i].suspensionExpansionLimited = active || originalExpansionLimits[i];
        limitingRebound = active;
    }

    internal static void RecordLaunch(GolfCartMovement cart, bool coursePad = false)
    {
        // Resimulated ticks never record launches.
        if (BPredictionManager.IsResimulating || !cart.TryGetComponent(out CartDimensions dimensions) || dimensions.size == 1f) return;
        dimensions.launchTime = NetworkTime.predictedTime;
        dimensions.landedTime = double.PositiveInfinity;
        dimensions.coursePadLaunch = coursePad;
        // For a pad launch, launchY is negative infinity, so falling below launch height never
        // ends the flight; only grounded wheels do.
        dimensions.launchY = coursePad ? float.NegativeInfinity : cart.AsEntity.Rigidbody.position.y;
        dimensions.RestoreLaunchWheels();
        dimensions.LimitLaunchRebound(true);
        // Springs soften only for an enlarged cart on a pad launch or a shrunk cart on any other
        // launch, and only if a wheel touches ground.
        if ((coursePad ? dimensions.size > 1f : dimensions.size < 1f) && cart.GetGroundedWheelCount() > 0)
        {
            // The release height is the launch height plus the longest wheel reach at this size.
            // Suspension 0.2, radius 0.3 and size 0.5 give 0.25 above launch.
            dimensions.springReleaseHeight = cart.AsEntity.Rigidbody.position.y + dimensions.wheels.Max(w => w.suspensionDistance + w.radius) * dimensions.size;
            dimensions.launchSprings = dimensions.wheels.Select(w => w.suspensionSpring).ToArray();
            if (!coursePad)
            {
                // Centres are saved before the raise so RestoreLaunchWheels and replays can put
                // them back.
                dimensions.wheelCenters = dimensions.wheels.Select(w => w.center).ToArray();
                foreach (var wheel in dimensions.wheels) wheel.center += Vector3.up * wheel.suspensionDistance;
            }
            foreach (var wheel in dimensions.wheels) { var spring = wheel.suspensionSpring; spring.spring = 0f; spring.damper = 0f; wheel.suspensionSpring = spring; }
        }
    }

    void RestoreLaunchWheels()
    {
        if (launchSprings == null) return;
        for (int i = 0; i < wheels.Length; i++)
        {
            if (wheelCenters != null) wheels[i].center = wheelCenters[i];
            wheels[i].suspensionSpring = launchSprings[i];
        }
        wheelCenters = null;
        launchSprings = null;
    }

    // Put the wheels back if the cart is disabled mid-jump
    void OnDisable() { RestoreLaunchWheels(); LimitLaunchRebound(false); }

    internal static float JumpGravityFactor(GolfCartMovement cart, double tick)
    {
        if (!cart.TryGetComponent(out CartDimensions dimensions) || dimensions.size == 1f)
            return 1f;
        if (BPredictionManager.IsResimulating)
        {
            // During resimulation, replay the flight state recorded for this tick
            if (!dimensions.replayingWheels)
                dimensions.replayWheels = dimensions.liveWheels = dimensions.Frame(1f);
            dimensions.replayingWheels = true;
            if (!dimensions.flights.Find(tick, out FlightFrame replay))
                replay = new() { Gravity = dimensions.size > 1f && cart.GolfCartInfo.TryGetDriver(out _) ? dimensions.size : 1f };
            dimensions.SetReplayWheels(dimensions.replayWheels, replay);
            dimensions.replayWheels = replay;
            return replay.Gravity;
        }
        float gravity = LiveGravity(cart, dimensions, tick);
        // Clients record each tick's flight state for later replay
        if (!cart.isServer) dimensions.flights.Save(tick, Time.fixedUnscaledDeltaTime, dimensions.Frame(gravity));
        return gravity;
    }

    static float LiveGravity(GolfCartMovement cart, CartDimensions state, double tick)
    {
        if (state.launchSprings != null)
        {
            // Restore the springs once the cart lifts off, clears the release height or starts to fall
            if ((state.wheelCenters == null && cart.GetGroundedWheelCount() == 0) || cart.AsEntity.Rigidbody.position.y >= state.springReleaseHeight || cart.AsEntity.Rigidbody.linearVelocity.y <= 0f) state.RestoreLaunchWheels();
        }
        if (cart.GolfCartInfo.TryGetDriver(out _))
        {
            if (cart.GetGroundedWheelCount() == 0)
            {
                // A shrunk cart only flies from a recorded launch
                if (state.size < 1f && (tick < state.launchTime || tick >= state.landedTime)) return 1f;
                // A cart lifting off outside a flight window starts a new one at this tick, never
                // as a pad flight.
                if (tick >= state.landedTime || tick < state.launchTime) { state.launchTime = tick; state.coursePadLaunch = false; }
                state.landedTime = double.PositiveInfinity;
                state.launchY = float.NegativeInfinity;
            }
            else if (tick >= state.launchTime && cart.AsEntity.Rigidbody.linearVelocity.y <= 0f) { state.landedTime = Math.Min(state.landedTime, tick); state.LimitLaunchRebound(false); }
            // The gravity factor is 1 during a pad flight. An enlarged cart gets its size at all
            // times, and a shrunk cart only inside its flight window. Size 2 doubles gravity
            // except in a pad flight.
            return state.coursePadLaunch && tick >= state.launchTime && tick < state.landedTime ? 1f : (state.size > 1f || tick >= state.launchTime && tick < state.landedTime) ? state.size : 1f;
        }
        if (tick < state.launchTime || tick >= state.landedTime) return 1f;
        var rigidbody = cart.AsEntity.Rigidbody;
        // A driverless cart lands once it is descending and either below its launch height or has
        // any wheel grounded.
        if (rigidbody.linearVelocity.y <= 0f && (rigidbody.position.y < state.launchY || cart.GetGroundedWheelCount() > 0)) { state.landedTime = tick; state.LimitLaunchRebound(false); return 1f; }
        return state.coursePadLaunch ? 1f : state.size;
    }

    internal static float Factor(GolfCartMovement cart) => cart.TryGetComponent(out CartDimensions d) ? d.size : 1f;

    // The size the cart should take: an event's size, else its driver's, else its current one, else what its transform shows
    internal static float DriverSize(GolfCartInfo cart)
    {
        if (!FenviTec.ModActive) return 1f;
        // Size events override the driver's size
        if (SizeEvents.CartSize(cart, out float eventSize)) return eventSize;
        if (cart.TryGetDriver(out PlayerInfo driver) && driver.Movement != null) return driver.Movement.GetEffectiveCharacterScale();
        if (cart.Movement.TryGetComponent(out CartDimensions d)) return d.size;
        if (!baselines.TryGetValue(cart.Movement, out var baseline)) return 1f;
        // For example, a native x scale of 1.0 and a current one of 0.5 give 0.5.
        return cart.transform.localScale.x / baseline.Scale.x;
    }

    [HarmonyPatch(typeof(GolfCartMovement), "OnBUpdate")]
    internal static class Drive
    {
        static void Prefix(GolfCartMovement __instance, WheelCollider ___frontLeftWheelCollider)
        {
            float size = DriverSize(__instance.GolfCartInfo);
            // Rejects NaN, zero, negative and infinite sizes.
            if (!(size > 0f) || float.IsInfinity(size)) size = 1f;
            if (!__instance.TryGetComponent(out CartDimensions cart))
            {
                // A native-size cart with its native scale needs nothing
                if (Mathf.Approximately(size, 1f) && (!baselines.TryGetValue(__instance, out var native) || Mathf.Approximately(native.Scale.x, __instance.transform.localScale.x))) return;
                cart = __instance.gameObject.AddComponent<CartDimensions>();
                cart.movement = __instance;
                var baseline = baselines.GetValue(__instance, Capture.Measure);
                cart.nativeScale = baseline.Scale;
                cart.original = Settings(__instance);
                cart.scaled = Instantiate(cart.original);
                // Native physics values are saved once and every Apply scales from them, so
                // repeated resizes never compound.
                cart.centre = __instance.AsEntity.Rigidbody.centerOfMass;
                cart.inertia = __instance.AsEntity.Rigidbody.inertiaTensor;
                cart.wheels = __instance.GetComponentsInChildren<WheelCollider>();
                cart.originalExpansionLimits = cart.wheels.Select(w => w.suspensionExpansionLimited).ToArray();
                cart.frontWheel = ___frontLeftWheelCollider;
                cart.wheelbase = baseline.Wheelbase;
                var rigidbody = __instance.AsEntity.Rigidbody;
                cart.contacts = new GolferPhysicsScale.Contacts(rigidbody);
                cart.sleepThreshold = rigidbody.sleepThreshold;
                cart.depenetration = rigidbody.maxDepenetrationVelocity;
            }
            // Also reapplied when the transform's scale drifts from native scale times size.
            if (!Mathf.Approximately(size, cart.size) || !Mathf.Approximately(__instance.transform.localScale.x, cart.nativeScale.x * size))
                cart.Apply(size);
        }
    }

    void Apply(float next)
    {
        var rigidbody = movement.AsEntity.Rigidbody;
        // Keep a grounded cart on the ground as it resizes by moving it along its up axis
        bool grounded = false;
        float clearance = 0f;
        foreach (var wheel in wheels)
        {
            if (!wheel.GetGroundHit(out var hit)) continue;
            clearance = Vector3.Dot(hit.point - rigidbody.position, transform.up);
            grounded = true;
            break;
        }
        float gain = next / size;
        bool alreadyScaled = Mathf.Approximately(transform.localScale.x, nativeScale.x * next);
        transform.localScale = nativeScale * next;
        // clearance is the ground point's offset along up, negative below the body, so this shift
        // keeps that contact in place. With clearance -0.5 and gain 0.5 the body drops 0.25, where
        // the half-size wheels still touch. There is no shift when the transform already had the
        // target scale.
        if (grounded && !rigidbody.isKinematic && !alreadyScaled) rigidbody.position += transform.up * (clearance * (1f - gain));
        rigidbody.centerOfMass = centre * next;
        // Mass is unchanged, so inertia takes size squared. The sleep threshold is energy per unit
        // mass, so it goes with speed squared.
        rigidbody.inertiaTensor = inertia * (next * next);
        contacts.Apply(next);
        rigidbody.sleepThreshold = sleepThreshold * next * next;
        // Caps how fast physx ejects embedded colliders
        rigidbody.maxDepenetrationVelocity = depenetration * next;
        if (next != 1f)
        {
            // At size 0.5, MaxForwardSpeed 10 becomes 5, while the torques below become a quarter
            // of native.
            foreach (var field in speeds) field.SetValue(scaled, (float)field.GetValue(original) * next);
            jumpSpeed.SetValue(scaled, original.JumpSpeed * next);
            // Forces, torques and damping scale with the square of size
            foreach (var field in torques) field.SetValue(scaled, (float)field.GetValue(original) * next * next);
        }
        // A resized cart drives on its own copy of the settings, so the shared asset stays untouched
        Settings(movement) = next == 1f ? original : scaled;
        size = next;
        // Back at native size, any launch spring or rebound change ends.
        if (next == 1f) { RestoreLaunchWheels(); LimitLaunchRebound(false); }
        // Refit the orbit camera to the cart's new bounds when it is following this cart
        if (CameraModuleController.TryGetOrbitModule(out var module) && module.Subject != null && module.Subject.GetComponentInParent<GolfCartMovement>() == movement)
            module.SetSubjectLocalBounds(movement.GolfCartInfo.GetOrbitCameraSubjectLocalBounds());
        CartAudioRange.Resize(movement.GolfCartInfo, next);
        // Woken so a sleeping body picks up the new scale and position.
        rigidbody.WakeUp();
    }

    /// <summary>
    /// Zero from size 0.1 up, and at full weight from 0.025 down. At size 0.05 it is the smaller of
    /// the contact offset and 0.0054, times 2/3.
    /// </summary>
    float TerrainClearance => Mathf.Min(Physics.defaultContactOffset, 0.1f * size + 0.0004f) * Mathf.Clamp01((0.1f - size) / 0.075f);

    // Raycast ground test for a shrunk cart's wheels: finds walkable ground within the wheel's scaled reach
    // along its up axis, ignoring the cart itself, players and surfaces steeper than the normal limit
    internal bool SmallWheelGround(WheelCollider wheel, out RaycastHit hit)
    {
        hit = default;
        // Only for a shrunk cart whose up axis is within 60° of vertical.
        if (size >= 1f || transform.up.y < 0.5f) return false;
        var axis = wheel.transform.up;
        float tolerance = Mathf.Min(0.015f, 0.18f * size) + Physics.defaultContactOffset;
        // The ray starts tolerance above the wheel centre and ends tolerance past the scaled
        // reach, so a slightly sunk wheel still finds ground.
        var origin = wheel.transform.TransformPoint(wheel.center) + axis * tolerance;
        float range = (wheel.radius + wheel.suspensionDistance) * size + 2f * tolerance + TerrainClearance;
        int count = Physics.RaycastNonAlloc(origin, -axis, groundHits, range, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            var candidate = groundHits[i];
            // Hits come unordered, so the nearest is kept. The cart's own body, players, and
            // normals more than about 56.6° off the wheel axis are skipped.
            if (candidate.distance >= nearest || candidate.rigidbody == movement.AsEntity.Rigidbody || candidate.collider.GetComponentInParent<PlayerInfo>() != null || Vector3.Dot(axis, candidate.normal) <= 0.55f) continue;
            hit = candidate;
            nearest = candidate.distance;
        }
        return nearest < float.PositiveInfinity;
    }

    void OnDestroy()
    {
        if (scaled != null) Destroy(scaled);
    }

    // The cart's fade is centred on a world point written to its material; on a shrunk cart that point is pushed away from the camera by the inverse size.
    [HarmonyPatch(typeof(GolfCartInfo), "OnUpdate")]
    internal static class Fade
    {
        static Vector4 Origin(Vector4 original, GolfCartInfo cart)
        {
            float size = Factor(cart.Movement);
            if (size >= 1f || GameManager.Camera == null) return original;
            Vector3 camera = GameManager.Camera.transform.position;
            // The offset from the camera is scaled by 1/size. At size 0.5, a point 2 m in front of
            // the camera moves to 4 m. The w component is kept.
            Vector3 point = camera + ((Vector3)original - camera) / size;
            return new(point.x, point.y, point.z, original.w);
        }

        /// <summary>
        /// Inserted just before the first Material.SetVector(int, Vector4) call. That vector is
        /// already on the stack, ldarg_0 adds the GolfCartInfo, and Origin returns the adjusted
        /// vector in its place. If the call is gone, ThrowIfInvalid makes the patch fail instead of
        /// doing nothing.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) => new CodeMatcher(code).MatchForward(false, new CodeMatch(i => i.Calls(AccessTools.Method(typeof(Material), nameof(Material.SetVector), [typeof(int), typeof(Vector4)])))).ThrowIfInvalid("Cart fade material write missing").Insert(new CodeInstruction(OpCodes.Ldarg_0), CodeInstruction.Call(typeof(Fade), nameof(Origin))).InstructionEnumeration();
    }

    // A shrunk cart's steering is limited at speed, blending in as speed and shrink grow.
    [HarmonyPatch(typeof(GolfCartMovement), "ApplySteering")]
    internal static class SmallSteering
    {
        static void Prefix(GolfCartMovement __instance, ref float __0)
        {
            if (!__instance.TryGetComponent(out CartDimensions cart) || cart.size >= 1f) return;
            var rigidbody = __instance.AsEntity.Rigidbody;
            // Speed in native-scale units, so 5 m/s at size 0.5 counts as 10.
            float speed = Mathf.Abs(Vector3.Dot(rigidbody.linearVelocity, rigidbody.rotation * Vector3.forward)) / cart.size;
            float limit = cart.scaled.MaxSteeringAngle * Mathf.Deg2Rad;
            // There is no effect below 6 and full effect from 22. The shrink weight reaches 1 at
            // size 0.5 and below.
            float blend = Mathf.InverseLerp(6f, 22f, speed) * Mathf.Clamp01((1f - cart.size) * 2f);
            if (speed <= 0f || limit <= 0f || blend <= 0f) return;
            // Steering angle that keeps the turn in scale at this speed
            float demand = Mathf.Atan(3.6f * cart.wheelbase / speed);
            // The first argument is only ever scaled down, when the demanded angle is below the
            // steering limit.
            __0 *= Mathf.Lerp(1f, Mathf.Min(1f, demand / limit), blend);
        }
    }

    // Extra ground handling for a resized, driven cart: support from raycast-found wheels, yaw that follows the steering, and drive and brake on those wheels.
    [HarmonyPatch(typeof(GolfCartMovement), "ApplyGravity")]
    internal static class Steering
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(GolfCartMovement __instance, GolfCartMovementSettings ___settings, int ___forwardInput, bool ___isJumping)
        {
            if (!__instance.TryGetComponent(out CartDimensions cart) || cart.size == 1f || cart.HandlingPadFlight || !__instance.GolfCartInfo.TryGetDriver(out var driver)) return;
            var rigidbody = __instance.AsEntity.Rigidbody;
            if (rigidbody.isKinematic || rigidbody.IsSleeping() || __instance.AsEntity.AsHittable.FrozenState == FrozenState.Frozen) return;
            Vector3 normal = Vector3.zero;
            int grounded = 0, small = 0;
            // Summed ride-height shortfall of raycast-found wheels on a very small cart; ice turns the handling help off
            float clearance = 0f;
            bool ice = ChaosEvents.Active(ChaosEvent.Ice);
            foreach (var wheel in cart.wheels)
            {
                Vector3 point, wheelNormal;
                Collider collider;
                if (wheel.GetGroundHit(out var hit)) { point = hit.point; wheelNormal = hit.normal; collider = hit.collider; }
                else if (cart.SmallWheelGround(wheel, out var marginal)) { point = marginal.point; wheelNormal = marginal.normal; collider = marginal.collider; small++; if (cart.size < 0.1f) clearance += wheel.radius * cart.size + 0.5f * wheel.suspensionDistance * cart.size + cart.TerrainClearance - Vector3.Dot(wheel.transform.TransformPoint(wheel.center) - point, wheelNormal); }
                else continue;
                // Only terrain colliders are checked for ice.
                if (!ice && collider is TerrainCollider) ice = TerrainManager.GetDominantGlobalLayerAtPoint(point) == TerrainLayer.ICE;
                normal += wheelNormal;
                grounded++;
            }
            // Needs two grounded wheels and no jump in progress.
            if (grounded < 2 || ___isJumping) return;
            normal.Normalize();
            // A very small, upright cart on raycast-found wheels is lifted toward its ride height without overshooting
            bool supportPitch = cart.size < 0.1f && small >= 2 && Vector3.Dot(rigidbody.rotation * Vector3.up, normal) > 0.75f;
            float pitchSpeed = supportPitch ? Vector3.Dot(rigidbody.linearVelocity, normal) : 0f;
            float pitchStep = Time.fixedDeltaTime;
            float pitchAcceleration = supportPitch ? Vector3.Dot(rigidbody.GetAccumulatedForce(pitchStep) / rigidbody.mass, normal) : 0f;
            if (supportPitch && rigidbody.useGravity) pitchAcceleration += Vector3.Dot(Physics.gravity, normal);
            // Predicted speed along the normal after this step, counting forces already added and
            // gravity.
            float pitchEnd = pitchSpeed + pitchStep * pitchAcceleration;
            if (supportPitch && pitchSpeed <= 0.35f && pitchEnd <= 0.35f)
            {
                // Push up in proportion to the average shortfall, capped at 0.35 m/s
                float climb = Mathf.Clamp(clearance / small * 14f, -0.35f, 0.35f);
                // Adds only the gap between target and predicted speed, and never pushes down.
                rigidbody.AddForce(normal * Mathf.Max(0f, climb - pitchEnd), ForceMode.VelocityChange);
            }
            if (ice) return;
            Vector3 aim = Vector3.ProjectOnPlane(rigidbody.rotation * Vector3.forward, normal).normalized;
            Vector3 lateral = Vector3.Cross(normal, aim);
            float drive = Vector3.Dot(rigidbody.linearVelocity, aim), planeSpeed = drive / cart.size;
            // Turn rate the steering angle gives at this speed, in the cart's native scale
            float steer = cart.frontWheel.steerAngle * Mathf.Deg2Rad, wheelbase = cart.wheelbase;
            if (wheelbase <= 0f) return;
            // Yaw rate is v·tan(steer)/wheelbase, clamped to ±2.4 rad/s. At 5 m/s, 20° and
            // wheelbase 1.5 it is about 1.21 rad/s.
            float curvature = Mathf.Clamp(planeSpeed * Mathf.Tan(steer) / wheelbase, -2.4f, 2.4f);
            // Blend the spin about the ground normal toward that rate, fully once moving at 1 m/s
            float step = 1f - Mathf.Exp(-12f * Time.fixedDeltaTime);
            float moving = Mathf.Clamp01(Mathf.Abs(planeSpeed));
            float blend = 1f - Mathf.Exp(-20f * Time.fixedDeltaTime);
            rigidbody.angularVelocity += normal * ((curvature - Vector3.Dot(rigidbody.angularVelocity, normal)) * blend * moving);
            // Below 0.25 only, the cart's up axis is also turned toward the ground normal
            if (cart.size < 0.25f && small >= 2 && Vector3.Dot(rigidbody.rotation * Vector3.up, normal) > 0.6f)
            {
                var error = Vector3.Cross(rigidbody.rotation * Vector3.up, normal) * 5f;
                // Replaces only spin off the normal, leaving yaw to the blend above.
                rigidbody.angularVelocity += (error - Vector3.ProjectOnPlane(rigidbody.angularVelocity, normal)) * step;
            }
            // Damp sideways sliding
            float lateralSpeed = Vector3.Dot(rigidbody.linearVelocity, lateral);
            Vector3 velocityChange = -lateral * (lateralSpeed * step);
            // On a slope, help a shrunk cart against the pull of gravity, up to its top speed
            float forward = Mathf.Sign(___forwardInput);
            if (cart.size < 1f && ___forwardInput != 0 && normal.y > 0.5f && Vector3.Dot(rigidbody.rotation * Vector3.up, normal) > 0.7f)
            {
                // Positive only when gravity pulls against the input direction.
                float pullback = -Vector3.Dot(Physics.gravity, aim) * forward * FenviTec.CartGravityMultiplier;
                float pullCap = (___forwardInput > 0 ? ___settings.MaxForwardSpeed : ___settings.MaxBackwardSpeed) * MatchSetupRules.GetValue(MatchSetupRules.Rule.CartSpeed);
                if (driver.Movement.StatusEffects.HasEffect(StatusEffect.SpeedBoost))
                    pullCap *= ___settings.DriverSpeedBoostSpeedFactor;
                if (pullback > 0f && drive * forward < pullCap)
                    velocityChange += aim * (forward * pullback * (1f - cart.size) * Time.fixedDeltaTime);
            }
            // Drive and brake the wheels that only the raycast finds grounded
            if (small > 0)
            {
                float maxMotorTorque = cart.wheels.Max(w => Mathf.Abs(w.motorTorque));
                float driveCap = (___forwardInput >= 0 ? ___settings.MaxForwardSpeed : ___settings.MaxBackwardSpeed) * MatchSetupRules.GetValue(MatchSetupRules.Rule.CartSpeed);
                if (driver.Movement.StatusEffects.HasEffect(StatusEffect.SpeedBoost))
                    driveCap *= ___settings.DriverSpeedBoostSpeedFactor;
                float radius = cart.wheels[0].radius * cart.size;
                // Acceleration is the largest motor torque times the raycast-only wheels, over
                // mass times the first wheel's scaled radius.
                float acceleration = maxMotorTorque * small / (rigidbody.mass * radius);
                if (___forwardInput != 0 && Mathf.Sign(___forwardInput) * drive < driveCap)
                    velocityChange += aim * (Mathf.Sign(___forwardInput) * Mathf.Min(acceleration * Time.fixedDeltaTime, driveCap - Mathf.Sign(___forwardInput) * drive));
                // Brake torque turned into a speed change along the aim
                float brake = cart.wheels.Max(w => w.brakeTorque) * small * Time.fixedDeltaTime / (rigidbody.mass * radius);
                // The brake is clamped to the current speed along the aim, so it stops the cart
                // but never reverses it.
                velocityChange -= aim * Mathf.Clamp(drive, -brake, brake);
            }
            rigidbody.AddForce(velocityChange, ForceMode.VelocityChange);
        }
    }

    // A shrunk cart also counts the wheels that only the raycast finds grounded
    [HarmonyPatch(typeof(GolfCartMovement), "GetGroundedWheelCount")]
    internal static class SmallGroundCount
    {
        static void Postfix(GolfCartMovement __instance, ref int __result)
        {
            // A count of four means every wheel is already grounded.
            if (__result >= 4 || !__instance.TryGetComponent(out CartDimensions cart) || cart.size >= 1f) return;
            int count = 0;
            foreach (var wheel in cart.wheels)
                if (wheel.isGrounded || cart.SmallWheelGround(wheel, out _)) count++;
            // The result is never lowered below the native count.
            __result = Mathf.Max(__result, count);
        }
    }
}
