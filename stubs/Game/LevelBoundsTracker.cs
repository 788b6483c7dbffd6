// Stand-in for the game: LevelBoundsTracker (an entity's in/out-of-bounds state), MainOutOfBoundsHazard, LevelHazard and MatchEndCountdown.
using Mirror;
using Unity.Mathematics;
using UnityEngine;

public class LevelBoundsTracker : NetworkBehaviour
{
    Entity asEntity;
    [SyncVar(hook = nameof(OnAuthoritativeBoundsStateChanged))] BoundsState authoritativeBoundsState;
    float currentOutOfBoundsHazardWorldHeight;

    public BoundsState AuthoritativeBoundsState => authoritativeBoundsState;
    public float CurrentOutOfBoundsHazardWorldHeightLocalOnly => currentOutOfBoundsHazardWorldHeight;

    BoundsState NetworkauthoritativeBoundsState
    {
        get => authoritativeBoundsState;
        set
        {
            if (authoritativeBoundsState == value) return;
            BoundsState old = authoritativeBoundsState;
            authoritativeBoundsState = value;
            OnAuthoritativeBoundsStateChanged(old, value);
        }
    }

    void Awake() => asEntity = GetComponent<Entity>();

    void FixedUpdate()
    {
        if (!isServer || !SingletonBehaviour<BoundsManager>.HasInstance) return;
        float3 position = transform.position;
        float height = SingletonBehaviour<MainOutOfBoundsHazard>.HasInstance ? MainOutOfBoundsHazard.Height : float.NegativeInfinity;
        OutOfBoundsHazard type = SingletonBehaviour<MainOutOfBoundsHazard>.HasInstance ? MainOutOfBoundsHazard.Type : OutOfBoundsHazard.Water;
        var hazards = BoundsManager.SecondaryOutOfBoundsHazardInstances;
        BoundsState state = BoundsState.Valid;
        if (hazards.IsCreated)
        {
            state = BoundsJobHelper.IsInOutOfBoundsHazard(ref position, ref hazards, height, type, out float hazardHeight, out OutOfBoundsHazard hazard, out int index);
            if (BoundsStateExtensions.IsInOutOfBoundsHazard(state)) currentOutOfBoundsHazardWorldHeight = hazardHeight;
        }
        if (state == BoundsState.Valid && !BoundsManager.IsPointInLevelBoundsImmediate(transform.position)) state = BoundsState.LeavingValid;
        NetworkauthoritativeBoundsState = state;
    }

    public void ServerReturnToBounds(Vector3 position, Quaternion rotation)
    {
        if (asEntity != null) asEntity.InformWillTeleport();
        transform.SetPositionAndRotation(position, rotation);
        if (asEntity != null && asEntity.HasRigidbody)
        {
            asEntity.Rigidbody.position = position;
            asEntity.Rigidbody.rotation = rotation;
            asEntity.Rigidbody.linearVelocity = Vector3.zero;
            asEntity.Rigidbody.angularVelocity = Vector3.zero;
        }
        NetworkauthoritativeBoundsState = BoundsState.Valid;
        if (asEntity != null) asEntity.InformTeleported();
    }

    void OnAuthoritativeBoundsStateChanged(BoundsState oldState, BoundsState newState)
    {
        if (isServer) OnServerAuthoritativeBoundsStateChanged();

        void OnServerAuthoritativeBoundsStateChanged()
        {
            if (asEntity == null || authoritativeBoundsState == BoundsState.Valid || authoritativeBoundsState == BoundsState.LeavingValid) return;
            if (asEntity.IsGolfCart) asEntity.AsGolfCart.ServerDisappearOutOfBounds(EliminationReason.GolfCartOutOfBounds);
            else if (!asEntity.IsPlayer && !asEntity.IsGolfBall) asEntity.DestroyEntity();
        }
    }
}

public class MainOutOfBoundsHazard : SingletonBehaviour<MainOutOfBoundsHazard>
{
    [SerializeField] OutOfBoundsHazard type = OutOfBoundsHazard.Water;

    public static float Height => HasInstance ? Instance.transform.position.y : float.NegativeInfinity;
    public static OutOfBoundsHazard Type => HasInstance ? Instance.type : OutOfBoundsHazard.None;
}

public class LevelHazard : MonoBehaviour
{
}

public class MatchEndCountdown : SingletonNetworkBehaviour<MatchEndCountdown>
{
    [SyncVar] bool isInOvertime;
    bool isShown;

    public bool NetworkisInOvertime
    {
        get => isInOvertime;
        set => isInOvertime = value;
    }

    public static void Show()
    {
        if (HasInstance) Instance.isShown = true;
    }

    public static void Hide()
    {
        if (HasInstance) Instance.isShown = false;
    }
}
