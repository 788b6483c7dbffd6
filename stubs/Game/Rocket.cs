// Stand-in for the game: item projectiles and placed items (Rocket, SwitcherooProjectile, Wall, ProjectileReflectionData, SwingProjectileState).
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public enum SwingProjectileState
{
    NotInProjectileMode = 0,
    BecomingSwingProjectile,
    BecomingReflectedSwingProjectile,
}

public struct ProjectileReflectionData
{
    public bool isReflected;
    public PlayerInfo previouslyResponsiblePlayer;
    public static readonly ProjectileReflectionData NotReflected = default;
}

internal static class ProjectileHits
{
    // Hits a hittable with an item from a world origin (knockback direction away from the origin).
    internal static void Hit(Hittable target, ItemType itemType, ItemUseId itemUseId, Vector3 worldOrigin, PlayerInventory itemUser)
    {
        Vector3 direction = target.transform.position - worldOrigin;
        target.HitWithItem(itemType, itemUseId, target.transform.InverseTransformPoint(worldOrigin), direction.normalized,
            target.transform.InverseTransformPoint(worldOrigin), direction.magnitude, itemUser, ProjectileReflectionData.NotReflected, false, false, NetworkTime.time, 0);
    }
}

public class Rocket : NetworkBehaviour
{
    private Entity asEntity;
    private Collider shootCollider;
    private ItemUseId itemUseId;
    private Hittable lockOnTarget;
    [SyncVar] private PlayerInfo launcher;
    private bool exploded;
    public float speed = 20f;
    public EventReference explosionSound;

    public PlayerInfo Networklauncher { get => launcher; set => launcher = value; }

    private void Awake()
    {
        asEntity = GetComponent<Entity>();
        shootCollider = GetComponentInChildren<Collider>(true);
    }

    public void ServerInitialize(PlayerInfo launcher, Hittable lockOnTarget, ItemUseId itemUseId)
    {
        Networklauncher = launcher;
        this.lockOnTarget = lockOnTarget;
        this.itemUseId = itemUseId;
    }

    private void FixedUpdate() => OnFixedBUpdate();

    // The rocket flies by its body's velocity, along its nose at its speed; the physics step moves it.
    private void OnFixedBUpdate()
    {
        if (exploded || asEntity == null || asEntity.Rigidbody == null) return;
        if (lockOnTarget != null) transform.rotation = Quaternion.LookRotation(lockOnTarget.transform.position - transform.position);
        asEntity.Rigidbody.linearVelocity = transform.forward * speed;
        Vector3 step = asEntity.Rigidbody.linearVelocity * Time.fixedDeltaTime;
        if (isServer && Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, step.magnitude, -1, QueryTriggerInteraction.Ignore) && CheckCollision(hit.collider))
        {
            ServerExplode(hit.point);
            return;
        }

        bool CheckCollision(Collider collider)
        {
            if (collider == shootCollider) return false;
            return launcher == null || !collider.transform.IsChildOf(launcher.transform);
        }
    }

    public void OnWasHitByRocketLauncherBackBlast(PlayerInventory launcherInventory)
    {
        if (isServer) ServerExplode(transform.position);
    }

    public void ServerExplode(Vector3 position)
    {
        if (exploded) return;
        exploded = true;
        float range = GameManager.ItemSettings.RocketExplosionRange;
        HashSet<Hittable> hit = new HashSet<Hittable>();
        foreach (Collider collider in Physics.OverlapSphere(position, range, -1, QueryTriggerInteraction.Ignore))
        {
            Hittable hittable = collider.GetComponentInParent<Hittable>();
            if (hittable == null || hittable.AsEntity == asEntity || !hit.Add(hittable)) continue;
            ProjectileHits.Hit(hittable, ItemType.Rocket, itemUseId, position, launcher != null ? launcher.Inventory : null);
        }
        VfxManager.ServerPlayPooledVfxForAllClients(VfxType.RocketExplodeBlast, position, Quaternion.identity, Vector3.one);
        RpcExploded(position);
        if (asEntity != null) asEntity.DestroyEntity();
        else NetworkServer.Destroy(gameObject);
    }

    public void RpcExploded(Vector3 position) => UserCode_RpcExploded__Vector3(position);

    protected void UserCode_RpcExploded__Vector3(Vector3 position) => OnExploded(position);

    private void OnExploded(Vector3 position)
    {
        RuntimeManager.PlayOneShot(explosionSound, position);
    }
}

public class SwitcherooProjectile : NetworkBehaviour
{
    private PlayerInfo launcher;
    private ItemUseId itemUseId;
    private Vector3 startPosition;
    private bool exploded;

    public PlayerInfo Launcher => launcher;

    public void ServerInitialize(PlayerInfo launcher, Quaternion rotation, Vector3 velocity, ItemUseId itemUseId)
    {
        this.launcher = launcher;
        this.itemUseId = itemUseId;
        transform.rotation = rotation;
        startPosition = transform.position;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = velocity;
    }

    private void FixedUpdate() => OnFixedBUpdate();

    private void OnFixedBUpdate()
    {
        if (!isServer || exploded) return;
        if ((transform.position - startPosition).magnitude > GameManager.ItemSettings.SwitcherooMaxTravelDistance) Explode(transform.position);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!isServer || exploded) return;
        Hittable hittable = collision.collider.GetComponentInParent<Hittable>();
        if (hittable != null && hittable.AsEntity != null && (launcher == null || hittable.transform != launcher.transform))
            ServerSwapPlace(hittable.transform.position, hittable);
        else Explode(transform.position);
    }

    private void ServerSwapPlace(Vector3 position, Hittable target)
    {
        exploded = true;
        ProjectileHits.Hit(target, ItemType.Switcheroo, itemUseId, transform.position, launcher != null ? launcher.Inventory : null);
        NetworkServer.Destroy(gameObject);
    }

    private void Explode(Vector3 position)
    {
        exploded = true;
        NetworkServer.Destroy(gameObject);
    }
}

public class Wall : NetworkBehaviour
{
    private Vector3 halfExtents;
    private ItemUseId itemUseId;
    [SyncVar] private float remainingDuration;
    public float duration = 10f;
    public Vector3 size = new Vector3(3f, 2f, 0.5f);

    public void ServerInitialize(PlayerInventory owner, ItemUseId itemUseId)
    {
        this.itemUseId = itemUseId;
        halfExtents = size * 0.5f;
        remainingDuration = duration;
        BoxCollider box = GetComponent<BoxCollider>() ?? gameObject.AddComponent<BoxCollider>();
        box.size = halfExtents * 2f;
    }

    public void ServerReduceDuration(float amount)
    {
        remainingDuration -= amount;
        if (remainingDuration <= 0f) NetworkServer.Destroy(gameObject);
    }

    private void Update()
    {
        if (isServer) ServerReduceDuration(Time.deltaTime);
    }
}
