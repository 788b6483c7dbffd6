// Stand-in for the game: GolfCartMovement (a cart's wheels, drive, steering, jump and gravity) and GolfCartMovementSettings.
using System;
using FMODUnity;
using Mirror;
using UnityEngine;

public class GolfCartMovementSettings : ScriptableObject
{
    public float MaxForwardSpeed { get; private set; } = 12f;
    public float MaxBackwardSpeed { get; private set; } = 6f;
    public float ForwardAccelerationAttenuationSpeedThreshold { get; private set; } = 8f;
    public float BackwardAccelerationAttenuationSpeedThreshold { get; private set; } = 4f;
    public float DriverlessMinBrakeSpeed { get; private set; } = 1f;
    public float DriverlessMaxBrakeSpeed { get; private set; } = 8f;
    public float NoForwardInputBrakeSpeedThreshold { get; private set; } = 1f;
    public float MaxSpeedExceededMaxWheelDampingForwardSpeedThreshold { get; private set; } = 16f;
    public float MaxSpeedExceededMaxWheelDampingBackwardSpeedThreshold { get; private set; } = 8f;
    public float WaterWadingSoundMinSpeed { get; private set; } = 1f;
    public float WaterWadingSoundMaxSpeed { get; private set; } = 8f;
    public float JumpSpeed { get; private set; } = 6f;
    public float MaxForwardAccelerationTorque { get; private set; } = 400f;
    public float MaxBackwardAccelerationTorque { get; private set; } = 250f;
    public float ActiveBrakeTorque { get; private set; } = 800f;
    public float DriverlessMinBrakeTorque { get; private set; } = 50f;
    public float DriverlessMaxBrakeTorque { get; private set; } = 500f;
    public float NoForwardInputBrakeTorque { get; private set; } = 150f;
    public float DefaultWheelDamping { get; private set; } = 0.25f;
    public float UngroundedDefaultWheelDamping { get; private set; } = 0.05f;
    public float UngroundedActiveForwardInputWheelDamping { get; private set; } = 0.05f;
    public float DriverlessWheelDamping { get; private set; } = 1f;
    public float DriverlessUngroundedWheelDamping { get; private set; } = 0.1f;
    public float ActiveForwardInputWheelDamping { get; private set; } = 0.1f;
    public float MaxSpeedExceededMaxWheelDamping { get; private set; } = 5f;
    public float MaxSteeringAngle { get; private set; } = 30f;
    public float DriverSpeedBoostSpeedFactor { get; private set; } = 1.5f;
    public WheelFrictionCurve WheelForwardFriction { get; private set; } = new WheelFrictionCurve { extremumValue = 1f, asymptoteValue = 0.5f, stiffness = 1f };
}

public class GolfCartMovement : NetworkBehaviour
{
    [SerializeField] GolfCartMovementSettings settings;
    [SerializeField] WheelCollider frontLeftWheelCollider;
    [SerializeField] WheelCollider frontRightWheelCollider;
    [SerializeField] WheelCollider backLeftWheelCollider;
    [SerializeField] WheelCollider backRightWheelCollider;
    [SerializeField] EventReference jumpLandSound;
    int forwardInput;
    float steeringInput;
    float smoothedSteering;
    bool isJumping;
    bool isRigidbodySleeping;
    Entity asEntity;
    GolfCartInfo golfCartInfo;

    public Entity AsEntity { get { if (asEntity == null) asEntity = GetComponent<Entity>(); return asEntity; } }
    public GolfCartInfo GolfCartInfo { get { if (golfCartInfo == null) golfCartInfo = GetComponent<GolfCartInfo>(); return golfCartInfo; } }
    public int ForwardInput => forwardInput;
    public float SteeringInput => steeringInput;
    public float SmoothedSteering => smoothedSteering;
    public bool IsJumping => isJumping;

    void Awake()
    {
        if (settings == null) settings = ScriptableObject.CreateInstance<GolfCartMovementSettings>();
        var wheels = GetComponentsInChildren<WheelCollider>();
        if (wheels.Length >= 4 && frontLeftWheelCollider == null)
        {
            frontLeftWheelCollider = wheels[0]; frontRightWheelCollider = wheels[1];
            backLeftWheelCollider = wheels[2]; backRightWheelCollider = wheels[3];
        }
    }

    void Start() { }

    void FixedUpdate()
    {
        OnBUpdate();
        ApplyGravity(NetworkTime.predictedTime);
    }

    public void SetForwardInput(int input) => forwardInput = Math.Sign(input);

    public void SetSteering(float input)
    {
        steeringInput = Mathf.Clamp(input, -1f, 1f);
        smoothedSteering = Mathf.MoveTowards(smoothedSteering, steeringInput, 4f * Time.deltaTime);
        ApplySteering(smoothedSteering);
    }

    void ApplySteering(float input)
    {
        float angle = input * settings.MaxSteeringAngle;
        if (frontLeftWheelCollider != null) frontLeftWheelCollider.steerAngle = angle;
        if (frontRightWheelCollider != null) frontRightWheelCollider.steerAngle = angle;
    }

    void SetAllWheelMotorTorque(float torque)
    {
        foreach (WheelCollider wheel in Wheels()) if (wheel != null) wheel.motorTorque = torque;
    }

    void SetAllWheelBrakeTorque(float torque)
    {
        foreach (WheelCollider wheel in Wheels()) if (wheel != null) wheel.brakeTorque = torque;
    }

    WheelCollider[] Wheels() => new[] { frontLeftWheelCollider, frontRightWheelCollider, backLeftWheelCollider, backRightWheelCollider };

    public int GetGroundedWheelCount()
    {
        int count = 0;
        foreach (WheelCollider wheel in Wheels()) if (wheel != null && wheel.isGrounded) count++;
        return count;
    }

    public void SetIsRigidbodySleeping(bool sleeping)
    {
        isRigidbodySleeping = sleeping;
        Rigidbody body = AsEntity != null ? AsEntity.Rigidbody : null;
        if (body == null) return;
        if (sleeping) body.Sleep(); else body.WakeUp();
    }

    public void Jump()
    {
        if (isJumping || GetGroundedWheelCount() == 0) return;
        ApplyJumpVelocity();
    }

    void ApplyJumpVelocity()
    {
        Rigidbody body = AsEntity.Rigidbody;
        Vector3 velocity = body.linearVelocity;
        velocity.y = Mathf.Max(velocity.y, 0f) + settings.JumpSpeed;
        body.linearVelocity = velocity;
        isJumping = true;
    }

    public void ApplyGravity(double tick)
    {
        Rigidbody body = AsEntity != null ? AsEntity.Rigidbody : null;
        if (body == null || body.isKinematic) return;
        body.useGravity = false;
        Vector3 gravity = Physics.gravity;
        body.AddForce(gravity, ForceMode.Acceleration);
    }

    public void OnBUpdate()
    {
        if (AsEntity == null || AsEntity.Rigidbody == null) return;
        GolfCartInfo info = GolfCartInfo;
        bool hasDriver = info != null && info.TryGetDriver(out _);
        if (!hasDriver) forwardInput = 0;
        bool wasJumping = isJumping;
        if (isJumping && GetGroundedWheelCount() > 0 && AsEntity.Rigidbody.linearVelocity.y <= 0f) isJumping = false;
        if (wasJumping && !isJumping && !jumpLandSound.IsNull) RuntimeManager.PlayOneShotAttached(jumpLandSound, gameObject);
        ApplyForwardInput();
        Array.ForEach(Wheels(), UpdateWheel);

        void ApplyForwardInput()
        {
            Rigidbody body = AsEntity.Rigidbody;
            float forwardSpeed = Vector3.Dot(body.linearVelocity, body.rotation * Vector3.forward);
            bool moving = body.linearVelocity.sqrMagnitude > 1f;
            bool braking = hasDriver && forwardInput != 0 && moving && Math.Sign(forwardSpeed) == -forwardInput;
            float maxSpeed = (forwardInput > 0 ? settings.MaxForwardSpeed : settings.MaxBackwardSpeed) * MatchSetupRules.GetValue(MatchSetupRules.Rule.CartSpeed);
            float torque = 0f;
            if (hasDriver && forwardInput != 0 && !braking && Mathf.Abs(forwardSpeed) < maxSpeed)
                torque = forwardInput * (forwardInput > 0 ? settings.MaxForwardAccelerationTorque : settings.MaxBackwardAccelerationTorque);
            float brake = braking ? settings.ActiveBrakeTorque
                : !hasDriver ? settings.DriverlessMaxBrakeTorque
                : forwardInput == 0 ? settings.NoForwardInputBrakeTorque : 0f;
            SetAllWheelMotorTorque(torque);
            SetAllWheelBrakeTorque(brake);
        }

        void UpdateWheel(WheelCollider wheel)
        {
            if (wheel == null) return;
            bool grounded = wheel.isGrounded;
            wheel.forwardFriction = settings.WheelForwardFriction;
            if (IsOnTerrain(wheel, grounded, out TerrainLayerSettings terrainLayer))
            {
                WheelFrictionCurve sideways = wheel.sidewaysFriction;
                sideways.stiffness = terrainLayer.DynamicFriction;
                wheel.sidewaysFriction = sideways;
            }
            wheel.wheelDampingRate = !hasDriver
                ? (grounded ? settings.DriverlessWheelDamping : settings.DriverlessUngroundedWheelDamping)
                : forwardInput != 0
                    ? (grounded ? settings.ActiveForwardInputWheelDamping : settings.UngroundedActiveForwardInputWheelDamping)
                    : (grounded ? settings.DefaultWheelDamping : settings.UngroundedDefaultWheelDamping);
        }

        static bool IsOnTerrain(WheelCollider wheel, bool isGrounded, out TerrainLayerSettings terrainLayerSettings)
        {
            terrainLayerSettings = null;
            if (!isGrounded || !wheel.GetGroundHit(out WheelHit hit) || hit.collider is not TerrainCollider || !TerrainManager.HasInstance || TerrainManager.Settings == null)
                return false;
            return TerrainManager.Settings.LayerSettings.TryGetValue(TerrainManager.GetDominantGlobalLayerAtPoint(hit.point), out terrainLayerSettings);
        }
    }
}
