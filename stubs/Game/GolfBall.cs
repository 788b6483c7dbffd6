// Stand-in for the game: GolfBall (the networked ball: its physics steps, hole and bounds return, owner visuals) and its small types.
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public enum BallOutOfBoundsReturnState { None, WaitingToReturn, Returning }

public struct BallGroundData
{
    public Vector3 point;
    public Vector3 normal;
    public Collider collider;
}

public class GolfBall : NetworkBehaviour
{
    [SerializeField] List<MeshRenderer> meshRenderers = new List<MeshRenderer>();
    readonly HashSet<Collider> temporarilyIgnoredColliders = new HashSet<Collider>();
    readonly List<Collider> releasedColliders = new List<Collider>();
    bool isInHole;
    bool canBeAffectedByWind = true;
    bool isRollingDownhill;
    bool isInitialized;
    bool isNotAllowedVisualsEnabled, isNameTagEnabled, isTeamColorIndicatorEnabled, isWorldspaceIconEnabled;
    float gravityFactor = 1f;
    TerrainLayer groundTerrainLayer;
    PuttingTrail puttingTrailVfx;
    Coroutine returnToBoundsRoutine;
    PlayerGolfer owner;
    BallOutOfBoundsReturnState outOfBoundsReturnState;
    Entity asEntity;

    Rigidbody rigidbody;
    SphereCollider sphereCollider;
    bool subscribed;

    public Rigidbody Rigidbody { get { if (rigidbody == null) rigidbody = GetComponent<Rigidbody>(); return rigidbody; } }
    public SphereCollider Collider { get { if (sphereCollider == null) sphereCollider = GetComponent<SphereCollider>(); return sphereCollider; } }
    public Entity AsEntity { get { if (asEntity == null) asEntity = GetComponent<Entity>(); return asEntity; } }
    public PlayerGolfer Owner => owner;
    public bool IsHidden { get; private set; }
    public bool IsStationary { get; private set; }
    public bool IsGrounded { get; private set; }
    public BallGroundData GroundData { get; private set; }
    public BallOutOfBoundsReturnState OutOfBoundsReturnState => outOfBoundsReturnState;
    public Vector3 ServerLastStrokePosition { get; private set; }
    public PlayerGolfer LastHitter { get; private set; }

    /// <summary>
    /// This setter only assigns the field and refreshes the visual flags on the local instance, so
    /// a new owner reaches no client in this stub, unlike a Mirror SyncVar, which the server
    /// replicates.
    /// </summary>
    public PlayerGolfer Networkowner
    {
        get => owner;
        set { owner = value; UpdateNameTagEnabled(); UpdateTeamColorIndicator(); UpdateWorldspaceIconEnabled(); UpdateNotAllowedVisuals(); }
    }

    public bool NetworkisInitialized { get => isInitialized; set => isInitialized = value; }

    public BallOutOfBoundsReturnState NetworkoutOfBoundsReturnState
    {
        get => outOfBoundsReturnState;
        set { var old = outOfBoundsReturnState; outOfBoundsReturnState = value; if (old != value) OnOutOfBoundsReturnStateChanged(old, value); }
    }

    void Awake()
    {
        if (Rigidbody != null) Rigidbody.useGravity = false;
        SubscribeToEntity();
        if (meshRenderers.Count == 0) meshRenderers.AddRange(GetComponentsInChildren<MeshRenderer>());
    }

    void Start() => SubscribeToEntity();

    void SubscribeToEntity()
    {
        Entity entity = AsEntity;
        if (subscribed || entity == null) return;
        subscribed = true;
        entity.WillTeleport += OnWillTeleport;
        entity.WillBeDestroyed += OnWillBeDestroyed;
        if (entity.PredictedRigidbody != null) entity.PredictedRigidbody.Resimulating += OnResimulateRigidbody;
    }

    public void ServerInitialize(PlayerGolfer ballOwner) => Initialize(ballOwner);

    public void Initialize(PlayerGolfer ballOwner)
    {
        Networkowner = ballOwner;
        NetworkisInitialized = true;
        ServerLastStrokePosition = transform.position;
    }

    public void OnRespawned()
    {
        Unground();
        SetHidden(false);
        UpdateNotAllowedVisuals();
    }

    public override void OnStopServer() { if (returnToBoundsRoutine != null) StopCoroutine(returnToBoundsRoutine); }

    void FixedUpdate() => OnFixedBUpdate();

    void OnFixedBUpdate()
    {
        if (isInHole || Rigidbody == null || Rigidbody.isKinematic) return;
        UpdateGroundingState();
        UpdateDownhillState();
        ApplyGravity();
        ApplyLinearDamping();
        ApplyWind();
        UpdateIsStationary();
        UpdateRigidbodySleeping();
        UpdateTemporarilyIgnoredColliders();
    }

    void ApplyGravity()
    {
        Rigidbody.useGravity = false;
        Vector3 gravity = GetGravity();
        if (TryGetSpecialGravityRotation(out Quaternion rotation)) gravity = rotation * gravity;
        Rigidbody.AddForce(gravity, ForceMode.Acceleration);

        Vector3 GetGravity() => Physics.gravity * gravityFactor;

        // On ice the pull follows the ground plane, so a grounded ball slides downhill.
        bool TryGetSpecialGravityRotation(out Quaternion result)
        {
            result = Quaternion.identity;
            if (!IsGrounded || groundTerrainLayer != TerrainLayer.ICE) return false;
            result = Quaternion.FromToRotation(Vector3.up, GroundData.normal);
            return true;
        }
    }

    void ApplyLinearDamping()
    {
        float damping = GetDamping();
        Rigidbody.linearVelocity *= Mathf.Clamp01(1f - damping * Time.fixedDeltaTime);

        float GetDamping()
        {
            GolfBallSettings settings = GameManager.GolfBallSettings;
            if (!IsGrounded) return 0f;
            float friction = 1f;
            if (TerrainManager.HasInstance && TerrainManager.Settings != null && TerrainManager.Settings.LayerSettings.TryGetValue(groundTerrainLayer, out TerrainLayerSettings layer))
                friction = layer.DynamicFriction;
            float speed = Rigidbody.linearVelocity.magnitude;
            float result = friction;
            if (speed < 0.5f) result *= 2f;
            float stop = Mathf.InverseLerp(settings.FullStopMaxDampingSpeed, settings.FullStopMinDampingSpeed, speed);
            return Mathf.Lerp(result, 1f / Time.fixedDeltaTime, stop);
        }
    }

    void ApplyWind()
    {
        if (!canBeAffectedByWind || IsGrounded || !WindManager.HasInstance) return;
        Rigidbody.AddForce(WindManager.Wind * GameManager.GolfBallSettings.LinearAirDragFactor, ForceMode.Acceleration);
    }

    void UpdateGroundingState()
    {
        RaycastHit hit = default;
        bool grounded = CanGround() && IsGrounded(out hit);
        if (grounded)
        {
            GroundData = new BallGroundData { point = hit.point, normal = hit.normal, collider = hit.collider };
            groundTerrainLayer = hit.collider is TerrainCollider && TerrainManager.HasInstance ? TerrainManager.GetDominantGlobalLayerAtPoint(hit.point) : default;
        }
        this.IsGrounded = grounded;

        bool CanGround() => Rigidbody.linearVelocity.y < 1f;

        bool IsGrounded(out RaycastHit ground)
        {
            ground = default;
            float reach = Collider.radius + 0.05f;
            foreach (RaycastHit candidate in Physics.RaycastAll(Rigidbody.position, Vector3.down, reach, GameManager.LayerSettings.BallGroundableMask, QueryTriggerInteraction.Ignore))
            {
                if (candidate.collider == Collider || temporarilyIgnoredColliders.Contains(candidate.collider)) continue;
                if (ground.collider == null || candidate.distance < ground.distance) ground = candidate;
            }
            return ground.collider != null;
        }
    }

    void UpdateDownhillState()
    {
        isRollingDownhill = IsRollingDownhill();

        bool IsRollingDownhill() => IsGrounded && Rigidbody.linearVelocity.y < -0.005f;
    }

    void UpdateIsStationary()
    {
        IsStationary = ShouldBeStationary();
        // A resting ball lies on the stationary-ball layer, a moving one on the dynamic-ball layer.
        gameObject.layer = IsStationary ? GameManager.LayerSettings.StationaryBallLayer : GameManager.LayerSettings.DynamicBallLayer;

        bool ShouldBeStationary() => IsGrounded && Rigidbody.linearVelocity.sqrMagnitude < GameManager.GolfBallSettings.StationaryStateSpeedThresholdSquared;
    }

    void UpdateRigidbodySleeping()
    {
        if (ShouldGoToSleep()) { Rigidbody.linearVelocity = Vector3.zero; Rigidbody.Sleep(); }

        bool ShouldGoToSleep() => IsStationary && Rigidbody.linearVelocity.sqrMagnitude < 0.05f * 0.05f;
    }

    public void TemporarilyIgnoreCollisionsWith(Collider other)
    {
        if (other == null || !temporarilyIgnoredColliders.Add(other)) return;
        Physics.IgnoreCollision(Collider, other, true);
    }

    void UpdateTemporarilyIgnoredColliders()
    {
        if (temporarilyIgnoredColliders.Count == 0) return;
        float radius = Collider.radius;
        releasedColliders.Clear();
        foreach (Collider other in temporarilyIgnoredColliders)
            if (other == null || (other.ClosestPoint(Rigidbody.position) - Rigidbody.position).magnitude > radius + 0.1f)
                releasedColliders.Add(other);
        foreach (Collider other in releasedColliders)
        {
            temporarilyIgnoredColliders.Remove(other);
            if (other != null) Physics.IgnoreCollision(Collider, other, false);
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        if (isInHole) return;
        OnCollided(collision);
    }

    void OnCollided(Collision collision)
    {
        if (collision.rigidbody != null) ReportDeflection();
    }

    void ReportDeflection()
    {
        if (isServer && BallDeflectionManager.HasInstance) BallDeflectionManager.Instance.ServerReportDeflectionEvent(this);
    }

    public void InformStartedMovingInFoliage() => ReportDeflection();
    public void OnFrozenStateChanged(FrozenState previous, FrozenState current) => ReportDeflection();
    public void OnWillApplyItemHitPhysics() => ReportDeflection();
    public void OnWillApplyRocketLauncherBackBlastHitPhysics() => ReportDeflection();
    public void OnWillApplyRocketDriverSwingPostHitSpinHitPhysics() => ReportDeflection();
    public void OnWillApplyLavaSpitterHazardProjectileHitPhysics() => ReportDeflection();
    public void OnWillApplyGolfCartExplosionHitPhysics() => ReportDeflection();
    public void OnWillApplyJumpPadPhysics() => ReportDeflection();
    public void OnWillApplyGeyserPhysics() => ReportDeflection();

    public void OnWasHitByGolfSwing(PlayerGolfer hitter, SwingType swingType)
    {
        LastHitter = hitter;
        Unground();
        Rigidbody.WakeUp();
        if (isServer && hitter != null && hitter.OwnBall == this) ServerLastStrokePosition = transform.position;
    }

    void Unground()
    {
        IsGrounded = false;
        IsStationary = false;
        GroundData = default;
    }

    public void OnResimulateRigidbody(double time)
    {
        if (isInHole || Rigidbody == null || Rigidbody.isKinematic) return;
        ApplyGravity();
        ApplyLinearDamping();
    }

    public void OnWillTeleport()
    {
        Unground();
        temporarilyIgnoredColliders.Clear();
    }

    public void OnWillBeDestroyed()
    {
        if (returnToBoundsRoutine != null) StopCoroutine(returnToBoundsRoutine);
        returnToBoundsRoutine = null;
    }

    public void ServerInformEnteredHole(GolfHole hole)
    {
        isInHole = true;
        Rigidbody.linearVelocity = Vector3.zero;
        Rigidbody.isKinematic = true;
    }

    public void ServerInformNoLongerInHole()
    {
        isInHole = false;
        Rigidbody.isKinematic = false;
    }

    public void ServerReturnToBounds()
    {
        if (returnToBoundsRoutine != null) StopCoroutine(returnToBoundsRoutine);
        returnToBoundsRoutine = StartCoroutine(ReturnToBoundsRoutine());
    }

    IEnumerator ReturnToBoundsRoutine()
    {
        ServerSetOutOfBoundsReturnState(BallOutOfBoundsReturnState.WaitingToReturn);
        Rigidbody.linearVelocity = Vector3.zero;
        Rigidbody.isKinematic = true;
        yield return new WaitForSeconds(1f);
        ServerSetOutOfBoundsReturnState(BallOutOfBoundsReturnState.Returning);
        AsEntity?.InformWillTeleport();
        Rigidbody.position = ServerLastStrokePosition;
        transform.position = ServerLastStrokePosition;
        AsEntity?.InformTeleported();
        Rigidbody.isKinematic = false;
        ServerSetOutOfBoundsReturnState(BallOutOfBoundsReturnState.None);
        returnToBoundsRoutine = null;
    }

    void ServerSetOutOfBoundsReturnState(BallOutOfBoundsReturnState state) => NetworkoutOfBoundsReturnState = state;

    void OnOutOfBoundsReturnStateChanged(BallOutOfBoundsReturnState previous, BallOutOfBoundsReturnState current)
    {
        SetHidden(current == BallOutOfBoundsReturnState.Returning);
        if (current == BallOutOfBoundsReturnState.None && previous != BallOutOfBoundsReturnState.None)
        {
            EnsureNoOverlapWithEnvironment();
            ReportDeflection();
        }

        // Lifts the ball until its sphere no longer overlaps groundable geometry.
        void EnsureNoOverlapWithEnvironment()
        {
            float radius = Collider.radius;
            for (int i = 0; i < 20 && Physics.CheckSphere(Rigidbody.position, radius, GameManager.LayerSettings.BallGroundableMask, QueryTriggerInteraction.Ignore); i++)
                Rigidbody.position += Vector3.up * (radius * 0.5f);
        }
    }

    void SetHidden(bool hidden)
    {
        IsHidden = hidden;
        foreach (MeshRenderer renderer in meshRenderers) if (renderer != null) renderer.enabled = !hidden;
        UpdateNameTagEnabled();
        UpdateWorldspaceIconEnabled();
        UpdateTeamColorIndicator();
    }

    public void OnModelOverride()
    {
        meshRenderers.Clear();
        meshRenderers.AddRange(GetComponentsInChildren<MeshRenderer>());
    }

    void UpdateNotAllowedVisuals()
    {
        isNotAllowedVisualsEnabled = ShouldUnownedBallDisplayNotAllowedVisuals();

        bool ShouldUnownedBallDisplayNotAllowedVisuals()
        {
            PlayerGolfer local = GameManager.LocalPlayerAsGolfer;
            return local != null && owner != local && !MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.HitOtherPlayersBalls);
        }
    }

    void UpdateNameTagEnabled()
    {
        isNameTagEnabled = ShouldBeEnabled();

        bool ShouldBeEnabled() => !IsHidden && owner != null && !owner.isLocalPlayer;
    }

    void UpdateTeamColorIndicator()
    {
        isTeamColorIndicatorEnabled = ShouldBeEnabled();

        bool ShouldBeEnabled() => !IsHidden && owner != null;
    }

    void UpdateWorldspaceIconEnabled()
    {
        isWorldspaceIconEnabled = ShouldBeEnabled();

        bool ShouldBeEnabled() => !IsHidden && owner != null && !owner.isLocalPlayer;
    }

    public bool IsNameTagEnabled => isNameTagEnabled;
    public bool IsTeamColorIndicatorEnabled => isTeamColorIndicatorEnabled;
    public bool IsWorldspaceIconEnabled => isWorldspaceIconEnabled;
    public bool IsNotAllowedVisualsEnabled => isNotAllowedVisualsEnabled;
}
