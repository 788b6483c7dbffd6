// Stand-in for the game: OrbitalLaser (a targeted strike: anticipation, explosion, ending) and OrbitalLaserManager (activates lasers).
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

public class OrbitalLaser : NetworkBehaviour
{
    ItemUseId itemUseId;
    PlayerInventory owner;
    [SyncVar(hook = nameof(OnStateChanged))] OrbitalLaserState state;
    double activationTimestamp;
    [SyncVar] Hittable target;
    [SyncVar] Vector3 targetPosition;
    PoolableParticleSystem anticipationVfx;
    EventInstance anticipationSoundInstance;
    bool hasExploded;

    public Hittable Networktarget
    {
        get => target;
        set => target = value;
    }

    public Vector3 NetworktargetPosition
    {
        get => targetPosition;
        set => targetPosition = value;
    }

    OrbitalLaserState Networkstate
    {
        get => state;
        set
        {
            if (state == value) return;
            OrbitalLaserState old = state;
            state = value;
            OnStateChanged(old, value);
        }
    }

    public void ServerInitialize(PlayerInventory owner, Hittable target, Vector3 targetPosition, ItemUseId itemUseId)
    {
        this.owner = owner;
        this.itemUseId = itemUseId;
        Networktarget = target;
        NetworktargetPosition = target != null ? target.transform.position : targetPosition;
        activationTimestamp = NetworkTime.time;
        Networkstate = OrbitalLaserState.Anticipation;
    }

    void Update() => OnBUpdate();

    public void OnBUpdate()
    {
        if (!isServer) return;
        switch (state)
        {
            case OrbitalLaserState.Anticipation: ServerUpdateAnticipation(); break;
            case OrbitalLaserState.Exploding: ServerUpdateExploding(); break;
            case OrbitalLaserState.Ending: ServerUpdateEnding(); break;
        }

        void ServerUpdateAnticipation()
        {
            ItemSettings settings = GameManager.ItemSettings;
            float elapsed = (float)(NetworkTime.time - activationTimestamp);
            if (elapsed < settings.OrbitalLaserActivationStopFollowTime)
            {
                if (target != null) NetworktargetPosition = target.transform.position;
            }
            else if (target != null)
                Networktarget = null;
            if (elapsed >= settings.OrbitalLaserAnticipationDuration) Networkstate = OrbitalLaserState.Exploding;
        }

        void ServerUpdateExploding()
        {
            ItemSettings settings = GameManager.ItemSettings;
            float elapsed = (float)(NetworkTime.time - activationTimestamp);
            if (!hasExploded)
            {
                hasExploded = true;
                int index = 0;
                foreach (Collider collider in Physics.OverlapSphere(targetPosition, settings.OrbitalLaserExplosionRange, -1, QueryTriggerInteraction.Ignore))
                {
                    Hittable hittable = collider.GetComponentInParent<Hittable>();
                    if (hittable == null) continue;
                    Vector3 direction = hittable.transform.position - targetPosition;
                    hittable.HitWithItem(ItemType.OrbitalLaser, itemUseId, hittable.transform.InverseTransformPoint(collider.ClosestPoint(targetPosition)),
                        direction.normalized, hittable.transform.InverseTransformPoint(targetPosition), direction.magnitude, owner,
                        ProjectileReflectionData.NotReflected, false, true, NetworkTime.time, index++);
                }
            }
            if (elapsed >= settings.OrbitalLaserExplosionEndTime) Networkstate = OrbitalLaserState.Ending;
        }

        void ServerUpdateEnding()
        {
            ItemSettings settings = GameManager.ItemSettings;
            float elapsed = (float)(NetworkTime.time - activationTimestamp);
            if (elapsed < settings.OrbitalLaserEndingEndTime) return;
            if (NetworkServer.active && netId != 0) NetworkServer.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    void OnStateChanged(OrbitalLaserState oldState, OrbitalLaserState newState)
    {
        if (newState == OrbitalLaserState.Anticipation) StartAnticipation();
        else if (oldState == OrbitalLaserState.Anticipation)
        {
            if (anticipationSoundInstance.isValid()) anticipationSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
            if (anticipationVfx != null) anticipationVfx.ReturnToPool();
            anticipationVfx = null;
        }

        void StartAnticipation()
        {
            if (!VfxPersistentData.TryGetPooledVfx(VfxType.LaserImpactEffect, out PoolableParticleSystem effect))
                effect = new GameObject("Orbital laser anticipation").AddComponent<PoolableParticleSystem>();
            effect.transform.position = targetPosition;
            anticipationVfx = effect;
            effect.Play(false);
            anticipationSoundInstance = RuntimeManager.CreateInstance(GameManager.AudioSettings.OrbitalLaserAnticipationEvent);
            RuntimeManager.AttachInstanceToGameObject(anticipationSoundInstance, gameObject, false);
            anticipationSoundInstance.start();
        }
    }
}

public class OrbitalLaserManager : SingletonNetworkBehaviour<OrbitalLaserManager>
{
    [SerializeField] OrbitalLaser laserPrefab;

    public static bool CanTargetAtAll(Hittable target) =>
        target != null && target.AsEntity != null && !target.AsEntity.IsDestroyed && (target.AsEntity.IsPlayer || target.AsEntity.IsGolfCart);

    public static void ServerActivateLaser(PlayerInventory owner, Hittable target, Vector3 targetPosition, ItemUseId itemUseId)
    {
        if (HasInstance) Instance.ServerActivateLaserInternal(owner, target, targetPosition, itemUseId);
    }

    public void ServerActivateLaserInternal(PlayerInventory owner, Hittable target, Vector3 targetPosition, ItemUseId itemUseId)
    {
        if (!CanTargetAtAll(target)) target = null;
        OrbitalLaser laser = laserPrefab != null ? Instantiate(laserPrefab, targetPosition, Quaternion.identity)
            : new GameObject("Orbital laser").AddComponent<OrbitalLaser>();
        laser.transform.position = targetPosition;
        laser.ServerInitialize(owner, target, targetPosition, itemUseId);
        target.InformTargetedByOrbitalLaser(laser);
        NetworkServer.Spawn(laser.gameObject);
    }
}
