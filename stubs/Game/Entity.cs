// Stand-in for the game: Entity, the shared component that ties a networked object's parts together.
using System;
using Mirror;
using UnityEngine;

public class Entity : NetworkBehaviour
{
    Rigidbody rigidbody;
    BPredictedRigidbody predictedRigidbody;
    Hittable asHittable;
    GolfBall asGolfBall;
    GolfCartInfo asGolfCart;
    PlayerInfo playerInfo;
    PhysicalItem asItem;
    LockOnTarget asLockOnTarget;
    LevelBoundsTracker levelBoundsTracker;
    bool isDestroyed;
    public Transform TargetReticlePosition;

    public event Action WillTeleport;
    public event Action Teleported;
    public event Action WillBeDestroyed;

    T Find<T>(ref T cache) where T : Component { if (cache == null) cache = GetComponent<T>(); return cache; }

    public Rigidbody Rigidbody => Find(ref rigidbody);
    public bool HasRigidbody => Rigidbody != null;
    public BPredictedRigidbody PredictedRigidbody => Find(ref predictedRigidbody);
    public Hittable AsHittable => Find(ref asHittable);
    public GolfBall AsGolfBall => Find(ref asGolfBall);
    public bool IsGolfBall => AsGolfBall != null;
    public GolfCartInfo AsGolfCart => Find(ref asGolfCart);
    public bool IsGolfCart => AsGolfCart != null;
    public PlayerInfo PlayerInfo => Find(ref playerInfo);
    public bool IsPlayer => PlayerInfo != null;
    public PhysicalItem AsItem => Find(ref asItem);
    public bool IsItem => AsItem != null;
    public LockOnTarget AsLockOnTarget => Find(ref asLockOnTarget);
    public LevelBoundsTracker LevelBoundsTracker => Find(ref levelBoundsTracker);
    public bool IsDestroyed => isDestroyed || this == null;

    public bool IsSimulatingRigidbody() => HasRigidbody && (isServer || authority || PredictedRigidbody != null);

    public void InformWillTeleport() => WillTeleport?.Invoke();
    public void InformTeleported() => Teleported?.Invoke();

    public Vector3 GetNetworkedPointVelocity(Vector3 point) => HasRigidbody ? Rigidbody.GetPointVelocity(point) : Vector3.zero;

    void OnDestroy()
    {
        if (isDestroyed) return;
        isDestroyed = true;
        WillBeDestroyed?.Invoke();
    }

    public void DestroyEntity()
    {
        if (isDestroyed) return;
        isDestroyed = true;
        WillBeDestroyed?.Invoke();
        if (NetworkServer.active && netId != 0) NetworkServer.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}
