// Stand-in for the game: PlayerGolfer (own ball, aiming, charging and swinging the club, swing preview and distance estimate, elimination), SwingType, TeeingSpot, PlayerMatchResolution.
using System.Collections;
using System.Collections.Generic;
using Brimstone.BallDistanceJobs;
using Brimstone.Geometry;
using Mirror;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

public enum SwingType
{
    Default = 0,
    FULL,
    DRIVER,
    JUMBO_BURGER_GIANT,
}

public enum PlayerMatchResolution
{
    Invalid = 0,
    Eliminated,
}

public class Tee : MonoBehaviour
{
    public Vector3 GetBallWorldSpawnPosition() => transform.position + transform.up * GameManager.GolfSettings.TeeBallLocalSpawnHeight;
}

public class TeeingSpot : MonoBehaviour
{
    public Tee tee;
    public Vector3 teeWorldPosition => tee != null ? tee.transform.position : transform.position + transform.forward;
    public Quaternion teeWorldRotation => tee != null ? tee.transform.rotation : transform.rotation;
    public Vector3 playerWorldPosition => transform.position;
    public Quaternion playerWorldRotation => transform.rotation;
}

public class PlayerGolfer : NetworkBehaviour
{
    public struct SwingDistanceEstimation
    {
        public float2 worldPosition2d;
        public float distance;
    }

    private PlayerInfo playerInfo;
    [SyncVar] private GolfBall ownBall;
    [SyncVar] private PlayerMatchResolution matchResolution;
    private TeeingSpot teeingSpot;
    private readonly HashSet<Hittable> processedHittableBuffer = new HashSet<Hittable>();
    private readonly Collider[] swingHitBuffer = new Collider[32];
    private PlayerGolfer activeSwinger;
    private bool isAimingSwing, isChargingSwing, isSwinging;
    private float swingNormalizedPower;
    private float swingPitch = 10f;
    private double airhornReactionEndTimestamp;
    private NativeArray<BezierCurve> levelBoundaryCurves;

    public PlayerInfo PlayerInfo => playerInfo != null ? playerInfo : (playerInfo = GetComponent<PlayerInfo>());
    public GolfBall NetworkownBall { get => ownBall; set => ownBall = value; }
    public GolfBall OwnBall => ownBall;
    public PlayerMatchResolution MatchResolution => matchResolution;
    public PlayerMatchResolution NetworkmatchResolution { get => matchResolution; set => matchResolution = value; }
    public bool IsMatchResolved => matchResolution != PlayerMatchResolution.Invalid;
    public bool IsAimingSwing => isAimingSwing;
    public bool IsChargingSwing => isChargingSwing;
    public bool IsSwinging => isSwinging;
    public float SwingNormalizedPower => swingNormalizedPower;
    public float SwingPitch => swingPitch;
    public float EstimatedHoleDistance { get; private set; }
    public bool EstimatedLandingOutOfBounds { get; private set; }

    // Input from PlayerInput: aim, charge, release.
    public void SetIsAimingSwing(bool aiming)
    {
        isAimingSwing = aiming && !isSwinging;
        if (PlayerInfo != null) PlayerInfo.NetworknetworkedIsAimingSwing = isAimingSwing;
        if (!aiming) { isChargingSwing = false; swingNormalizedPower = 0f; }
    }

    public void StartChargingSwing()
    {
        if (!isAimingSwing || isSwinging) return;
        isChargingSwing = true;
        swingNormalizedPower = 0f;
    }

    public void ReleaseSwing()
    {
        if (!isChargingSwing) return;
        isChargingSwing = false;
        StartCoroutine(SwingRoutine());
    }

    private void Update() => OnBUpdate();

    private void OnBUpdate()
    {
        if (isChargingSwing) swingNormalizedPower = Mathf.Min(swingNormalizedPower + Time.deltaTime, 1f);
        UpdateSwingStanceButtonPrompt();
        UpdateAdjustAnglePrompt();
        if (!isLocalPlayer) return;
        if (isAimingSwing) UpdateSwingTrajectoryPreview();
        else SwingTrajectoryPreview.ClearData();

        void UpdateSwingTrajectoryPreview()
        {
            Vector3 origin;
            float speed;
            bool ownBallInReach;
            Hittable target;
            Box box = GetSwingHitBox();
            int count = Physics.OverlapBoxNonAlloc(box.center, box.HalfSize, swingHitBuffer, box.orientation, -1, QueryTriggerInteraction.Ignore);
            origin = box.center;
            speed = GetSwingHitSpeedEstimate();
            ownBallInReach = false;
            target = null;
            Quaternion aim = GetSwingRotation();
            // The target is the first hittable the swing would strike, the own ball included.
            for (int i = 0; i < count; i++)
            {
                if (!CanHitCollider(swingHitBuffer[i], out Hittable hittable)) continue;
                if (hittable.AsEntity.AsGolfBall != null && hittable.AsEntity.AsGolfBall == ownBall) ownBallInReach = true;
                if (target == null) target = hittable;
            }
            if (target != null) origin = target.transform.position;
            _ = ownBallInReach && UpdateHoleDistanceEstimationForOwnBall();
            // The stand-in golfer never locks on: its swing has no homing target.
            SwingTrajectoryPreview.SetIsLockedOn(false);
            SwingTrajectoryPreview.SetData(origin, speed, aim * Vector3.forward);
        }

        bool UpdateHoleDistanceEstimationForOwnBall()
        {
            GolfBall ball = NetworkownBall;
            if (ball == null) return false;
            GolfBallSettings settings = GameManager.GolfBallSettings;
            Vector3 velocity = transform.forward * (GetSwingHitSpeedEstimate() * MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower));
            velocity.y += swingPitch * 0.1f * velocity.magnitude;
            float lift = ball.Collider != null ? ball.Collider.radius : 0.05f;
            Vector3 gravity = Physics.gravity;
            float drag = settings.LinearAirDragFactor;
            Vector3 position = ball.transform.position + Vector3.up * lift;
            const int samples = 16;
            NativeArray<SwingDistanceEstimation> estimates = new NativeArray<SwingDistanceEstimation>(samples, Allocator.TempJob);
            float step = 0.25f;
            for (int i = 0; i < samples; i++)
            {
                velocity += (gravity - velocity * drag) * step;
                position += velocity * step;
                if (position.y < ball.transform.position.y) position.y = ball.transform.position.y;
                estimates[i] = new SwingDistanceEstimation { worldPosition2d = new float2(position.x, position.z), distance = Vector3.Distance(ball.transform.position, position) };
            }
            if (!levelBoundaryCurves.IsCreated) levelBoundaryCurves = BoundsManager.GetLevelBoundaryCurves(Allocator.Persistent);
            NativeArray<float> angles = new NativeArray<float>(samples * levelBoundaryCurves.Length, Allocator.TempJob);
            GetBezierWindingAnglesSwingDistanceEstimationJob job = new GetBezierWindingAnglesSwingDistanceEstimationJob
            {
                curves = levelBoundaryCurves,
                estimatedDistances = estimates,
                windingAnglesRad = angles,
            };
            job.Schedule(angles.Length, 16, default).Complete();
            EstimatedHoleDistance = estimates[samples - 1].distance;
            // The landing point (the last sample) is inside the level when the boundary winds once around it.
            float winding = 0f;
            for (int i = angles.Length - levelBoundaryCurves.Length; i < angles.Length; i++) winding += angles[i];
            EstimatedLandingOutOfBounds = levelBoundaryCurves.Length > 0 && Mathf.Abs(winding) < Mathf.PI;
            estimates.Dispose();
            angles.Dispose();
            return true;
        }
    }

    public bool SwingStancePromptShown { get; private set; }
    public bool AdjustAnglePromptShown { get; private set; }

    private void UpdateSwingStanceButtonPrompt() => SwingStancePromptShown = isLocalPlayer && isAimingSwing;

    private void UpdateAdjustAnglePrompt() => AdjustAnglePromptShown = isLocalPlayer && isAimingSwing;

    private float GetSwingHitSpeedEstimate()
    {
        SwingHittableSettings settings = ownBall != null && ownBall.AsEntity != null && ownBall.AsEntity.AsHittable != null ? ownBall.AsEntity.AsHittable.SwingSettings : null;
        return settings != null ? Mathf.Lerp(settings.MinPowerSwingHitSpeed, settings.MaxPowerSwingHitSpeed, isChargingSwing ? swingNormalizedPower : 1f) : 20f;
    }

    // The swing's aim: the golfer's facing pitched up by the swing pitch.
    private Quaternion GetSwingRotation() => Quaternion.AngleAxis(-swingPitch, transform.right) * transform.rotation;

    private SwingType GetSwingType()
    {
        if (PlayerInfo != null && PlayerInfo.IsInJumboBurgerGiantForm) return SwingType.JUMBO_BURGER_GIANT;
        if (PlayerInfo != null && PlayerInfo.Inventory != null && PlayerInfo.Inventory.EquippedItem == ItemType.DuckDevil) return SwingType.DRIVER;
        return SwingType.FULL;
    }

    private Box GetSwingHitBox()
    {
        GolfSettings settings = GameManager.GolfSettings;
        return new Box(transform.TransformPoint(settings.SwingHitBoxLocalCenter), settings.SwingHitBoxSize, transform.rotation);
    }

    private bool CanHitCollider(Collider collider, out Hittable hittable)
    {
        hittable = collider != null ? collider.GetComponentInParent<Hittable>() : null;
        if (hittable == null || hittable.transform == transform || hittable.AsEntity == null) return false;
        GolfBall ball = hittable.AsEntity.AsGolfBall;
        if (ball != null && ball.Owner != this && !MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.HitOtherPlayersBalls)) return false;
        return true;
    }

    private IEnumerator SwingRoutine()
    {
        if (isSwinging) yield break;
        isSwinging = true;
        float power = swingNormalizedPower;
        SwingType swingType = GetSwingType();
        PlaySwingVfx();
        yield return null;
        // The swinger is set in the frame of the hit, so the golfer's local holds it through that frame's work.
        SetSwinger(GetSwingType() switch { SwingType.JUMBO_BURGER_GIANT => this, _ => this });
        processedHittableBuffer.Clear();
        Box box = GetSwingHitBox();
        int count = Physics.OverlapBoxNonAlloc(box.center, box.HalfSize, swingHitBuffer, box.orientation, -1, QueryTriggerInteraction.Ignore);
        bool hitOwnBall = false;
        for (int i = 0; i < count; i++)
        {
            if (!CanHitCollider(swingHitBuffer[i], out Hittable hittable) || !processedHittableBuffer.Add(hittable)) continue;
            if (hittable.AsEntity.AsGolfBall != null && hittable.AsEntity.AsGolfBall == ownBall) hitOwnBall = true;
            Vector3 direction = GetSwingRotation() * Vector3.forward;
            hittable.HitWithGolfSwing(hittable.transform.InverseTransformPoint(box.center), direction, power, false, null, false, swingType, this);
        }
        if (hitOwnBall) HoleProgressBarUi.IncrementStrokes();
        // A swing that hit nothing hittable (the golfer's own body and the ground are no hits) missed.
        if (processedHittableBuffer.Count == 0 && swingType == SwingType.DRIVER && PlayerInfo != null) PlayerInfo.Movement.InformMissedRocketDriverSwing(power);
        swingNormalizedPower = 0f;
        isSwinging = false;
        SetSwinger(null);
    }

    private void SetSwinger(PlayerGolfer swinger) => activeSwinger = swinger;

    private void PlaySwingVfx() => PlaySwingVfxInternal();

    private void PlaySwingVfxInternal()
    {
        Box box = GetSwingHitBox();
        VfxManager.PlayPooledVfxLocalOnly(VfxType.SwingHit, box.center, transform.rotation, Vector3.one);
    }

    public bool TryReactToBlownAirhorn(PlayerInventory airhornUser)
    {
        if (airhornUser == null || airhornUser.PlayerInfo == PlayerInfo || (!isAimingSwing && !isChargingSwing)) return false;
        airhornReactionEndTimestamp = Time.timeAsDouble + 1.5;
        SetIsAimingSwing(false);
        return true;
    }

    // Ball ownership
    public void ServerSpawnBall(Vector3 position, Quaternion rotation)
    {
        if (!isServer) return;
        GameObject prefab = GameManager.GolfSettings.BallPrefab;
        GolfBall ball = prefab != null ? Instantiate(prefab, position, rotation).GetComponent<GolfBall>() : CreateBall(position, rotation);
        ball.ServerInitialize(this);
        NetworkServer.Spawn(ball.gameObject);
        NetworkownBall = ball;
    }

    private static GolfBall CreateBall(Vector3 position, Quaternion rotation)
    {
        GameObject go = new GameObject("Golf Ball");
        go.transform.SetPositionAndRotation(position, rotation);
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>().radius = 0.05f;
        go.AddComponent<Entity>();
        go.AddComponent<Hittable>();
        return go.AddComponent<GolfBall>();
    }

    public void ServerReturnBallToPlayer()
    {
        if (ownBall == null) return;
        Vector3 position = transform.TransformPoint(GameManager.GolfSettings.SwingHitBoxLocalCenter);
        position.y = transform.position.y + 0.05f;
        ownBall.AsEntity.InformWillTeleport();
        ownBall.transform.position = position;
        if (ownBall.Rigidbody != null) { ownBall.Rigidbody.linearVelocity = Vector3.zero; ownBall.Rigidbody.angularVelocity = Vector3.zero; }
        ownBall.AsEntity.InformTeleported();
    }

    public void ServerSetTeeingSpot(TeeingSpot spot)
    {
        teeingSpot = spot;
        if (spot == null) return;
        PlayerInfo.Movement.Teleport(spot.playerWorldPosition, spot.playerWorldRotation, true);
        if (ownBall == null) ServerSpawnBall(spot.teeWorldPosition + Vector3.up * GameManager.GolfSettings.TeeBallLocalSpawnHeight, spot.teeWorldRotation);
    }

    // Elimination
    public void ServerEliminate(EliminationReason reason)
    {
        if (!isServer || IsMatchResolved) return;
        EliminationReason effective = GetEliminationReason(reason, out PlayerGolfer eliminator, out ItemUseId itemUseId);
        NetworkmatchResolution = PlayerMatchResolution.Eliminated;
        CourseManager.InformPlayerEliminated(this, effective, eliminator, itemUseId);
    }

    private EliminationReason GetEliminationReason(EliminationReason reason, out PlayerGolfer eliminator, out ItemUseId itemUseId)
    {
        eliminator = null;
        itemUseId = ItemUseId.Invalid;
        GolfBall ball = ownBall;
        if (ball != null && ball.LastHitter != null && ball.LastHitter != this) eliminator = ball.LastHitter;
        return reason;
    }
}

public class SwingTrajectoryPreview : SingletonBehaviour<SwingTrajectoryPreview>
{
    private LineRenderer lineRenderer;
    private Vector3 worldOrigin;
    private Vector3 direction;
    private bool isLockedOn;
    private bool hasData;
    private Vector3[] points = new Vector3[32];
    private float distance;

    protected override void Awake()
    {
        base.Awake();
        lineRenderer = GetComponent<LineRenderer>() ?? gameObject.AddComponent<LineRenderer>();
        lineRenderer.positionCount = points.Length;
    }

    public static void SetData(Vector3 worldOrigin, float distance, Vector3 direction)
    {
        if (!HasInstance) return;
        SwingTrajectoryPreview preview = Instance;
        preview.worldOrigin = worldOrigin;
        preview.distance = distance;
        preview.direction = direction;
        preview.hasData = true;
    }

    public static void SetIsLockedOn(bool isLockedOn)
    {
        if (HasInstance) Instance.isLockedOn = isLockedOn;
    }

    public static void ClearData()
    {
        if (HasInstance) Instance.hasData = false;
    }

    private void LateUpdate()
    {
        UpdateIsVisible();
        OnPostPostLateBUpdate();
    }

    private void UpdateIsVisible() => lineRenderer.enabled = hasData && !isLockedOn;

    private void OnPostPostLateBUpdate()
    {
        if (!lineRenderer.enabled) return;
        Vector3 offset = Vector3.up * 0.025f;
        float length = distance;
        lineRenderer.positionCount = points.Length;
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = worldOrigin + direction.normalized * (length * i / (points.Length - 1)) + offset;
            lineRenderer.SetPosition(i, points[i]);
        }
    }
}
