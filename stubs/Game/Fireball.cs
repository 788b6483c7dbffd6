// Stand-in for the game: Fireball (the igniter's flying fireball: flight, collision check, explosion that sets hittables on fire) and FireballVfx.
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

public class FireballVfx : MonoBehaviour
{
    public float Progress { get; private set; }
    public void SetProgress(float progress) => Progress = Mathf.Clamp01(progress);
}

public class Fireball : NetworkBehaviour
{
    [SerializeField] float collisionRadius = 0.35f;
    [SerializeField] float explosionRadius = 3f;
    [SerializeField] float maxLifetime = 8f;
    [SerializeField] EventReference flightSound;
    [SerializeField] EventReference explosionSound;
    Entity asEntity;
    Collider shootCollider;
    ItemUseId itemUseId;
    EventInstance soundInstance;
    bool didExplode;
    bool isInitialized;
    PlayerInfo shooter;
    double spawnTime;
    FireballVfx vfx;
    readonly Collider[] overlaps = new Collider[16];

    public FireballVfx Vfx { get { if (vfx == null) vfx = GetComponentInChildren<FireballVfx>(); return vfx; } }
    public bool NetworkisInitialized { get => isInitialized; set => isInitialized = value; }
    public PlayerInfo Networkshooter { get => shooter; set => shooter = value; }

    void Awake() => asEntity = GetComponent<Entity>();

    public void ServerInitializeSpawn(PlayerInfo shooterInfo)
    {
        Networkshooter = shooterInfo;
        shootCollider = shooterInfo != null ? shooterInfo.GetComponentInChildren<Collider>() : null;
    }

    public void ServerInitialize(PlayerInfo shooterInfo, Quaternion rotation, Vector3 velocity, ItemUseId itemUseId)
    {
        Networkshooter = shooterInfo;
        this.itemUseId = itemUseId;
        transform.rotation = rotation;
        if (asEntity != null && asEntity.Rigidbody != null) asEntity.Rigidbody.linearVelocity = velocity;
        spawnTime = NetworkTime.time;
        NetworkisInitialized = true;
    }

    public override void OnStartClient()
    {
        soundInstance = RuntimeManager.CreateInstance(flightSound);
        RuntimeManager.AttachInstanceToGameObject(soundInstance, gameObject);
        soundInstance.start();
        if (Vfx != null) Vfx.SetProgress(0f);
    }

    public override void OnStopClient()
    {
        soundInstance.stop(STOP_MODE.ALLOWFADEOUT);
        soundInstance.release();
    }

    void FixedUpdate() => OnFixedBUpdate();

    void OnFixedBUpdate()
    {
        if (!isInitialized || didExplode || asEntity == null || asEntity.IsDestroyed) return;
        if (Vfx != null) Vfx.SetProgress((float)((NetworkTime.time - spawnTime) / maxLifetime));
        if (!isServer) return;
        if (NetworkTime.time - spawnTime > maxLifetime) { ServerExplode(transform.position, false); return; }
        if (CheckCollision(out Vector3 point)) ServerExplode(point, true);

        bool CheckCollision(out Vector3 hitPoint)
        {
            hitPoint = transform.position;
            int count = Physics.OverlapSphereNonAlloc(transform.position, collisionRadius, overlaps, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = overlaps[i];
                if (other == shootCollider) continue;
                if (other.GetComponentInParent<Fireball>() == this) continue;
                hitPoint = other.ClosestPoint(transform.position);
                return true;
            }
            return false;
        }
    }

    void ServerExplode(Vector3 position, bool hitSomething)
    {
        if (didExplode) return;
        didExplode = true;
        PlayerInventory inventory = shooter != null ? shooter.Inventory : null;
        foreach (Collider other in Physics.OverlapSphere(position, explosionRadius, ~0, QueryTriggerInteraction.Ignore))
        {
            Hittable hittable = other.GetComponentInParent<Hittable>();
            if (hittable == null) continue;
            Vector3 direction = hittable.transform.position - position;
            hittable.HitWithItem(ItemType.Igniter, itemUseId, hittable.transform.InverseTransformPoint(other.ClosestPoint(position)), direction.normalized,
                hittable.transform.InverseTransformPoint(position), direction.magnitude, inventory, default, false, false, NetworkTime.time, 0);
        }
        OnExploded(position);
        asEntity.DestroyEntity();
    }

    void OnExploded(Vector3 position)
    {
        soundInstance.stop(STOP_MODE.IMMEDIATE);
        RuntimeManager.PlayOneShot(explosionSound, position);
    }
}
