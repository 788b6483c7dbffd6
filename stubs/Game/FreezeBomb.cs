// Stand-in for the game: FreezeBomb (the thrown bomb that freezes hittables in range), FreezeBombIceBlock (the ice around a frozen golfer) and FrozenEntityVfx.
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class FrozenEntityVfx : MonoBehaviour
{
    public Vector3 Scale { get; private set; } = Vector3.one;

    public void SetScale(Vector3 scale)
    {
        Scale = scale;
        transform.localScale = scale;
    }
}

public class FreezeBombIceBlock : MonoBehaviour
{
    [SerializeField] FrozenEntityVfx vfx;
    BoxCollider boxCollider;
    Hittable target;

    public BoxCollider Collider => boxCollider;
    public Hittable Target => target;

    public void Initialize(Hittable frozen)
    {
        target = frozen;
        ItemHittableSettings settings = frozen.ItemSettings;
        if (boxCollider == null)
        {
            GameObject box = new GameObject("Ice block collider");
            box.transform.SetParent(transform, false);
            boxCollider = box.AddComponent<BoxCollider>();
        }
        if (vfx == null)
        {
            GameObject visual = new GameObject("Ice block vfx");
            visual.transform.SetParent(transform, false);
            vfx = visual.AddComponent<FrozenEntityVfx>();
        }
        boxCollider.transform.localScale = settings.FreezeBombIceBlockSize;
        boxCollider.transform.localPosition = settings.FreezeBombIceBlockLocalCenter;
        vfx.SetScale(settings.FreezeBombIceBlockSize);
        vfx.transform.localPosition = settings.FreezeBombIceBlockLocalCenter;
    }
}

public class FreezeBomb : NetworkBehaviour
{
    static readonly Collider[] overlappingColliderBuffer = new Collider[64];
    static readonly HashSet<Hittable> processedHittableBuffer = new HashSet<Hittable>();

    [SerializeField] float fuseDuration = 3f;
    [SerializeField] EventReference explosionSound;
    ItemUseId itemUseId;
    PlayerInventory thrower;
    Entity asEntity;
    double armedTime;
    bool hasExploded;


    void Awake() => asEntity = GetComponent<Entity>();

    public void ServerInitialize(PlayerInventory owner, ItemUseId use, Vector3 velocity)
    {
        thrower = owner;
        itemUseId = use;
        if (asEntity != null && asEntity.Rigidbody != null) asEntity.Rigidbody.linearVelocity = velocity;
    }

    public override void OnStartServer() => armedTime = NetworkTime.time;

    void FixedUpdate() => OnFixedBUpdate();

    void OnFixedBUpdate()
    {
        if (isServer && !hasExploded && NetworkTime.time - armedTime >= fuseDuration) ServerExplode();
    }

    void OnCollisionEnter(Collision collision)
    {
        if (isServer && !hasExploded && collision.collider.GetComponentInParent<Hittable>() != null) ServerExplode();
    }

    void ServerExplode()
    {
        if (hasExploded) return;
        hasExploded = true;
        float range = GameManager.ItemSettings.FreezeBombExplosionRange;
        int count = Physics.OverlapSphereNonAlloc(transform.position, range, overlappingColliderBuffer, GameManager.LayerSettings.FreezeBombHittablesMask.value, QueryTriggerInteraction.Ignore);
        processedHittableBuffer.Clear();
        for (int i = 0; i < count; i++)
        {
            Hittable hittable = overlappingColliderBuffer[i].GetComponentInParent<Hittable>();
            if (hittable == null || !processedHittableBuffer.Add(hittable)) continue;
            Vector3 offset = hittable.transform.position - transform.position;
            hittable.HitWithItem(ItemType.FreezeBomb, itemUseId, Vector3.zero, offset.normalized, hittable.transform.InverseTransformPoint(transform.position),
                offset.magnitude, thrower, default, false, true, NetworkTime.time, i);
        }
        OnExploded(transform.position);
        if (asEntity != null) asEntity.DestroyEntity();
    }

    void OnExploded(Vector3 position)
    {
        Vector3 scale = transform.localScale;
        VfxManager.PlayPooledVfxLocalOnly(VfxType.FreezeBombExplosion, position, Quaternion.identity, scale);
        RuntimeManager.PlayOneShot(explosionSound, position);
    }
}
