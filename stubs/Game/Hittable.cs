// Stand-in for the game: Hittable (everything that swings, items, dives and vehicles can hit) and its settings.
using System;
using System.Collections;
using Mirror;
using UnityEngine;

public class Hittable : NetworkBehaviour
{
    struct SwitcherooPair
    {
        public Entity instigator;
        public Entity target;
    }

    [SerializeField] HittableSettings settings;
    Entity asEntity;
    [SyncVar(hook = nameof(OnFrozenStateChanged))] FrozenState frozenState;
    double frozenStateChangeTimestamp;
    ulong freezerPlayerGuid;
    FreezeBombIceBlock iceBlock;
    [SyncVar] SwingType currentlySwungSwingType;
    [SyncVar] SwingProjectileState swingProjectileState;
    PlayerGolfer responsibleSwingProjectilePlayer;
    PlayerGolfer previousResponsibleSwingProjectilePlayer;
    ProjectileTrail projectileTrailVfx;
    OrbitalLaser targetingOrbitalLaser;
    Vector3 lastVelocity;
    double lastCollisionVfxTimestamp;
    BurnReason lastBurnReason;
    bool isBurning;

    public event Action<Hittable, bool> HitAsSwingProjectile;

    public Entity AsEntity => asEntity != null ? asEntity : asEntity = GetComponent<Entity>();
    public ItemHittableSettings ItemSettings => settings.ItemSettings;
    public SwingHittableSettings SwingSettings => settings.SwingSettings;
    public FrozenState FrozenState => frozenState;
    public double FrozenStateChangeTimestamp => frozenStateChangeTimestamp;
    public ulong FreezerPlayerGuid => freezerPlayerGuid;
    public FreezeBombIceBlock IceBlock => iceBlock;
    public SwingProjectileState SwingProjectileState => swingProjectileState;
    public PlayerGolfer ResponsibleSwingProjectilePlayer => responsibleSwingProjectilePlayer;
    public PlayerGolfer PreviousResponsibleSwingProjectilePlayer => previousResponsibleSwingProjectilePlayer;

    public FrozenState NetworkfrozenState
    {
        get => frozenState;
        set
        {
            if (frozenState == value) return;
            FrozenState old = frozenState;
            frozenState = value;
            OnFrozenStateChanged(old, value);
        }
    }

    public SwingType NetworkcurrentlySwungSwingType
    {
        get => currentlySwungSwingType;
        set => currentlySwungSwingType = value;
    }

    void Awake()
    {
        if (settings == null) settings = ScriptableObject.CreateInstance<HittableSettings>();
    }

    void Start()
    {
        if (AsEntity != null) AsEntity.WillTeleport += OnWillTeleport;
    }

    void OnFrozenStateChanged(FrozenState oldState, FrozenState newState)
    {
        frozenStateChangeTimestamp = NetworkTime.time;
        if (newState == FrozenState.Frozen && iceBlock == null && AsEntity != null && AsEntity.IsPlayer)
        {
            iceBlock = new GameObject("Freeze bomb ice block").AddComponent<FreezeBombIceBlock>();
            iceBlock.transform.SetParent(transform, false);
            iceBlock.Initialize(this);
        }
        else if (newState == FrozenState.NOT_FROZEN && iceBlock != null)
        {
            Destroy(iceBlock.gameObject);
            iceBlock = null;
        }
        if (AsEntity != null && AsEntity.IsPlayer && AsEntity.PlayerInfo.isLocalPlayer)
            AsEntity.PlayerInfo.Movement.OnLocalPlayerFrozenStateChanged(oldState, newState);
    }

    void FixedUpdate()
    {
        Rigidbody body = AsEntity != null ? AsEntity.Rigidbody : null;
        if (body == null) return;
        if (isServer && frozenState == FrozenState.Frozen &&
            NetworkTime.time - frozenStateChangeTimestamp >= GameManager.ItemSettings.FreezeBombFreezeDuration)
            NetworkfrozenState = FrozenState.NOT_FROZEN;
        // Air drag acts on a ball in the air; the ground damps a rolling one.
        if (AsEntity.IsGolfBall && !body.isKinematic && !AsEntity.AsGolfBall.IsGrounded)
        {
            GolfBallSettings ball = GameManager.GolfBallSettings;
            float drag = currentlySwungSwingType == SwingType.DRIVER ? ball.RocketDriverSwingLinearAirDragFactor
                : currentlySwungSwingType == SwingType.JUMBO_BURGER_GIANT ? ball.JumboBurgerGiantSwingLinearAirDragFactor
                : ball.LinearAirDragFactor;
            ApplyAirDamping(drag, settings.Wind.WindFactor, settings.Wind.CrossWindFactor);
        }
        lastVelocity = body.linearVelocity;
    }

    void ApplyAirDamping(float linearAirDragFactor, float windFactor, float crossWindFactor)
    {
        Rigidbody body = AsEntity.Rigidbody;
        Vector3 velocity = body.linearVelocity;
        Vector3 wind = WindManager.Wind;
        Vector3 along = velocity.sqrMagnitude > 0f ? Vector3.Project(wind, velocity) : wind;
        Vector3 relative = velocity - along * windFactor - (wind - along) * crossWindFactor;
        float fraction = BMath.Max(0f, linearAirDragFactor * relative.sqrMagnitude * Time.fixedDeltaTime);
        body.linearVelocity = velocity - relative * Mathf.Min(fraction, 1f);
    }

    void OnCollisionEnter(Collision collision)
    {
        Vector3 previousVelocity = lastVelocity;
        TryPlayCollisionVfx();
        if (!isServer || collision.rigidbody == null) return;
        Entity other = collision.rigidbody.GetComponentInParent<Entity>();
        if (other == null || other == AsEntity) return;
        if (other.IsGolfCart && AsEntity.IsPlayer && AsEntity.HasRigidbody)
        {
            Vector3 knockback = ApplyVehicleHitKnockbackReduction(-collision.relativeVelocity);
            AsEntity.Rigidbody.linearVelocity += knockback;
        }
        else if (swingProjectileState != SwingProjectileState.NotInProjectileMode && other.AsHittable != null && other.IsPlayer)
        {
            Vector3 direction = previousVelocity.sqrMagnitude > 0f ? previousVelocity.normalized : Vector3.forward;
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
            other.AsHittable.HitWithSwingProjectile(other.transform.InverseTransformPoint(point), direction, 1f, this, false,
                currentlySwungSwingType, ProjectileReflectionData.NotReflected, responsibleSwingProjectilePlayer);
            HitAsSwingProjectile?.Invoke(other.AsHittable, false);
            ServerStopBeingSwingProjectile(true);
        }

        void TryPlayCollisionVfx()
        {
            if (collision.contactCount == 0) return;
            if (-Vector3.Dot(previousVelocity, collision.GetContact(0).normal) < 1f) return;
            lastCollisionVfxTimestamp = Time.timeAsDouble;
        }
    }

    void OnWillTeleport()
    {
        lastVelocity = Vector3.zero;
        if (swingProjectileState != SwingProjectileState.NotInProjectileMode) ServerStopBeingSwingProjectile(false);
    }

    public Vector3 ApplyDefaultKnockbackReduction(Vector3 knockback) => knockback * (1f - settings.KnockbackReduction);

    Vector3 ApplyVehicleHitKnockbackReduction(Vector3 knockback) => knockback * (1f - settings.VehicleKnockbackReduction);

    void ApplyKnockback(Vector3 velocity)
    {
        if (AsEntity == null || !AsEntity.HasRigidbody || AsEntity.Rigidbody.isKinematic) return;
        AsEntity.Rigidbody.linearVelocity += velocity;
    }

    static Vector3 Knockback(Vector3 direction, float distance, float nearDistance, float farDistance,
        float nearSpeed, float farSpeed, float nearMinUpwardsSpeed, float farMinUpwardsSpeed)
    {
        float t = Mathf.InverseLerp(nearDistance, farDistance, distance);
        Vector3 velocity = (direction.sqrMagnitude > 0f ? direction.normalized : Vector3.up) * Mathf.Lerp(nearSpeed, farSpeed, t);
        velocity.y = Mathf.Max(velocity.y, Mathf.Lerp(nearMinUpwardsSpeed, farMinUpwardsSpeed, t));
        return velocity;
    }

    bool IsHittableBySwing(PlayerGolfer hitter)
    {
        if (AsEntity == null || AsEntity.IsDestroyed) return false;
        GolfBall ball = AsEntity.AsGolfBall;
        if (ball == null || hitter == null || hitter.OwnBall == ball) return true;
        return MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.HitOtherPlayersBalls);
    }

    float GetSwingHitSpeed(bool isPutt, SwingType swingType, float normalizedPower)
    {
        SwingHittableSettings swing = SwingSettings;
        if (swingType == SwingType.DRIVER)
            return isPutt ? Mathf.Lerp(swing.MinPowerRocketDriverPuttHitSpeed, swing.MaxPowerRocketDriverPuttHitSpeed, normalizedPower)
                : Mathf.Lerp(swing.MinPowerRocketDriverSwingHitSpeed, swing.MaxPowerRocketDriverSwingHitSpeed, normalizedPower);
        return isPutt ? Mathf.Lerp(swing.MinPowerPuttHitSpeed, swing.MaxPowerPuttHitSpeed, normalizedPower)
            : Mathf.Lerp(swing.MinPowerSwingHitSpeed, swing.MaxPowerSwingHitSpeed, normalizedPower);
    }

    public void HitWithGolfSwing(Vector3 localHitPoint, Vector3 worldDirection, float normalizedPower, bool isPutt,
        Hittable homingTargetHittable, bool isReflected, SwingType swingType, PlayerGolfer hitter)
    {
        if (IsHittableBySwing(hitter))
            HitWithGolfSwingInternal(localHitPoint, worldDirection, normalizedPower, isPutt, homingTargetHittable, isReflected, swingType, hitter);
    }

    public void HitWithGolfSwingInternal(Vector3 localHitPoint, Vector3 worldDirection, float normalizedPower, bool isPutt,
        Hittable homingTargetHittable, bool isReflected, SwingType swingType, PlayerGolfer hitter)
    {
        NetworkcurrentlySwungSwingType = swingType;
        float speed = GetSwingHitSpeed(isPutt, swingType, normalizedPower);
        if (AsEntity.IsGolfBall) speed *= MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower);
        if (homingTargetHittable != null)
            worldDirection = Vector3.Slerp(worldDirection.normalized, (homingTargetHittable.transform.position - transform.position).normalized, 0.5f);
        Vector3 impulse = ApplyDefaultKnockbackReduction(worldDirection.normalized * speed);
        Rigidbody body = AsEntity.Rigidbody;
        if (body == null || body.isKinematic) return;
        Vector3 velocity = body.linearVelocity;
        body.linearVelocity = velocity + impulse;
        AsEntity.AsGolfBall?.OnWasHitByGolfSwing(hitter, swingType);
        if (!AsEntity.IsPlayer) BecomeSwingProjectile(hitter, isReflected);
    }

    public void HitWithSwingProjectile(Vector3 localHitPoint, Vector3 direction, float normalizedForce, Hittable projectile,
        bool isHoming, SwingType swingType, ProjectileReflectionData reflectionData, PlayerGolfer responsiblePlayer)
    {
        HitWithSwingProjectileInternal(localHitPoint, direction, normalizedForce, projectile, isHoming, swingType, reflectionData, responsiblePlayer);
    }

    public void HitWithSwingProjectileInternal(Vector3 localHitPoint, Vector3 direction, float normalizedForce, Hittable projectile,
        bool isHoming, SwingType swingType, ProjectileReflectionData reflectionData, PlayerGolfer responsiblePlayer)
    {
        // A golfer takes the hit through its own hit physics.
        if (AsEntity.IsPlayer)
        {
            AsEntity.PlayerInfo.Movement.OnLocalPlayerWillApplySwingProjectileHitPhysics(projectile, direction, normalizedForce, responsiblePlayer, reflectionData);
            return;
        }
        ApplyKnockback(GetSwingProjectileHitKnockback(direction, normalizedForce));
    }

    public Vector3 GetSwingProjectileHitKnockback(Vector3 direction, float normalizedForce)
    {
        SwingHittableSettings swing = SwingSettings;
        float speed = Mathf.Lerp(swing.ProjectileMinHitCollisionSpeed, swing.ProjectileMaxHitCollisionSpeed, normalizedForce);
        return ApplyDefaultKnockbackReduction(direction.normalized * speed);
    }

    // A golfer's own ball coming back knocks the golfer out, as a ball hit does.
    public void ServerHitWithReturnedBall()
    {
        Vector3 knockback = ApplyDefaultKnockbackReduction(Vector3.up * ItemSettings.DefaultKnockbackSpeed * 0.5f);
        if (AsEntity == null || !AsEntity.IsPlayer) { ApplyKnockback(knockback); return; }
        AsEntity.PlayerInfo.Movement.TryKnockOut(null, KnockoutType.BallToCollider, false, Vector3.zero, 0f, knockback,
            ElectromagnetShieldHitBlockType.None, ItemUseId.Invalid, false, ProjectileReflectionData.NotReflected, false, out _, out _);
    }

    public void HitWithDive(Vector3 relativeVelocity, PlayerMovement diver) => HitWithDiveInternal(relativeVelocity, diver);

    public void HitWithDiveInternal(Vector3 relativeVelocity, PlayerMovement diver)
    {
        ApplyKnockback(ApplyDefaultKnockbackReduction(relativeVelocity));
    }

    public void HitWithRocketLauncherBackBlastInternal(Vector3 localHitPoint, Vector3 direction, float distance, PlayerInventory launcher)
    {
        ItemHittableSettings item = ItemSettings;
        ApplyKnockback(ApplyDefaultKnockbackReduction(Knockback(direction, distance, item.RocketMinKnockbackDistance,
            item.RocketMaxKnockbackDistance, item.RocketMaxKnockbackSpeed, item.RocketMinKnockbackSpeed, 0f, 0f)));
    }

    public void HitWithRocketDriverSwingPostHitSpinInternal(Vector3 localHitPoint, Vector3 direction, float normalizedPower, PlayerGolfer hitter)
    {
        ApplyKnockback(ApplyDefaultKnockbackReduction(direction.normalized * GetSwingHitSpeed(false, SwingType.DRIVER, normalizedPower)));
    }

    public void HitWithJumpPadLocalOnly(Vector3 launchVelocity)
    {
        if (AsEntity != null && AsEntity.HasRigidbody) AsEntity.Rigidbody.linearVelocity = launchVelocity;
    }

    public void HitWithItem(ItemType itemType, ItemUseId itemUseId, Vector3 localHitPoint, Vector3 direction, Vector3 localOrigin,
        float distance, PlayerInventory itemUser, ProjectileReflectionData reflectionData, bool isHoming, bool canHitSelf,
        double timestamp, int hitIndex)
    {
        HitWithItemInternal(itemType, itemUseId, localHitPoint, direction, localOrigin, distance, itemUser, reflectionData, isHoming,
            canHitSelf, timestamp, hitIndex);
    }

    public void HitWithItemInternal(ItemType itemType, ItemUseId itemUseId, Vector3 localHitPoint, Vector3 direction, Vector3 localOrigin,
        float distance, PlayerInventory itemUser, ProjectileReflectionData reflectionData, bool isHoming, bool canHitSelf,
        double timestamp, int hitIndex)
    {
        ItemHittableSettings item = ItemSettings;
        Vector3 knockback;
        switch (itemType)
        {
            case ItemType.FreezeBomb:
                if (!item.IsAffectedByFreezeBomb) return;
                freezerPlayerGuid = itemUseId.userGuid;
                NetworkfrozenState = FrozenState.Frozen;
                return;
            case ItemType.Switcheroo:
                ServerSwapPlaces(itemUser, itemUseId);
                return;
            case ItemType.Igniter:
                ServerBurn(itemUser, itemUseId, direction, item.DefaultKnockbackSpeed, false, BurnReason.Fireball, reflectionData);
                return;
            case ItemType.DomeBomb:
                knockback = item.WallKnockbackSpeed * direction;
                break;
            case ItemType.Landmine:
                knockback = Knockback(direction, distance, item.LandmineMaxKnockbackDistance, item.LandmineMinKnockbackDistance,
                    item.LandmineMaxKnockbackSpeed, item.LandmineMinKnockbackSpeed, item.LandmineMaxMinUpwardsKnockbackSpeed,
                    item.LandmineMinMinUpwardsKnockbackSpeed);
                break;
            case ItemType.ElectroMagnet:
                knockback = Knockback(direction, distance, 0f, item.ElectromagnetShieldExplosionMaxDistance,
                    item.ElectromagnetShieldExplosionMaxKnockbackSpeed, item.ElectromagnetShieldExplosionMinKnockbackSpeed,
                    item.ElectromagnetShieldExplosionMaxMinUpwardsKnockbackSpeed, item.ElectromagnetShieldExplosionMinMinUpwardsKnockbackSpeed);
                break;
            case ItemType.Pistol:
                knockback = Knockback(direction, distance, item.DuelingPistolMaxKnockbackDistance, item.DuelingPistolMinKnockbackDistance,
                    item.DuelingPistolMaxKnockbackSpeed, item.DuelingPistolMinKnockbackSpeed, 0f, 0f);
                break;
            case ItemType.ElephantGun:
                knockback = Knockback(direction, distance, item.ElephantGunMaxKnockbackDistance, item.ElephantGunMinKnockbackDistance,
                    item.ElephantGunMaxKnockbackSpeed, item.ElephantGunMinKnockbackSpeed, 0f, 0f);
                break;
            case ItemType.Rocket:
                knockback = Knockback(direction, distance, item.RocketMinKnockbackDistance, item.RocketMaxKnockbackDistance,
                    item.RocketMaxKnockbackSpeed, item.RocketMinKnockbackSpeed, 0f, 0f);
                break;
            default:
                knockback = direction.normalized * item.DefaultKnockbackSpeed;
                break;
        }
        knockback = ApplyDefaultKnockbackReduction(knockback);
        // A golfer takes the hit through its own hit physics.
        if (AsEntity.IsPlayer)
            AsEntity.PlayerInfo.Movement.OnLocalPlayerWillApplyItemHitPhysics(itemUser != null ? itemUser.PlayerInfo : null, itemType, itemUseId, knockback);
        else ApplyKnockback(knockback);
    }

    void ServerSwapPlaces(PlayerInventory itemUser, ItemUseId itemUseId)
    {
        if (itemUser == null || itemUser.PlayerInfo == null) return;
        StartCoroutine(ServerResolveSwitcherooTeleport());

        IEnumerator ServerResolveSwitcherooTeleport()
        {
            SwitcherooPair pair = new SwitcherooPair { instigator = itemUser.PlayerInfo.AsEntity, target = AsEntity };
            Vector3 instigatorPosition = pair.instigator.transform.position;
            Vector3 targetPosition = pair.target.transform.position;
            yield return null;
            if (pair.instigator == null || pair.target == null) yield break;
            Teleport(pair.instigator, targetPosition);
            Teleport(pair.target, instigatorPosition);
            if (!itemUseId.IsValid()) yield break;
        }

        static void Teleport(Entity entity, Vector3 position)
        {
            if (entity.IsPlayer)
            {
                entity.PlayerInfo.Movement.ServerSwitcherooTeleport(position, entity.transform.rotation, Vector3.zero, Vector3.zero);
                return;
            }
            entity.InformWillTeleport();
            entity.transform.position = position;
            if (entity.HasRigidbody) { entity.Rigidbody.position = position; entity.Rigidbody.linearVelocity = Vector3.zero; }
            entity.InformTeleported();
        }
    }

    void BecomeSwingProjectile(PlayerGolfer responsiblePlayer, bool isReflected)
    {
        previousResponsibleSwingProjectilePlayer = responsibleSwingProjectilePlayer;
        responsibleSwingProjectilePlayer = responsiblePlayer;
        swingProjectileState = isReflected ? SwingProjectileState.BecomingReflectedSwingProjectile : SwingProjectileState.BecomingSwingProjectile;
    }

    public void ServerStopBeingSwingProjectile(bool keepResponsiblePlayer)
    {
        swingProjectileState = SwingProjectileState.NotInProjectileMode;
        if (!keepResponsiblePlayer) responsibleSwingProjectilePlayer = null;
    }

    void RpcSetInitialState(NetworkConnectionToClient target, SwingProjectileState state, PlayerGolfer responsible, PlayerGolfer previous) =>
        UserCode_RpcSetInitialState__NetworkConnectionToClient__SwingProjectileState__PlayerGolfer__PlayerGolfer(target, state, responsible, previous);

    void UserCode_RpcSetInitialState__NetworkConnectionToClient__SwingProjectileState__PlayerGolfer__PlayerGolfer(
        NetworkConnectionToClient target, SwingProjectileState state, PlayerGolfer responsible, PlayerGolfer previous)
    {
        swingProjectileState = state;
        responsibleSwingProjectilePlayer = responsible;
        previousResponsibleSwingProjectilePlayer = previous;
    }

    void ServerBurn(PlayerInventory burner, ItemUseId itemUseId, Vector3 direction, float speed, bool ignoreImmunity,
        BurnReason reason, ProjectileReflectionData reflectionData)
    {
        isBurning = true;
        lastBurnReason = reason;
        ApplyKnockback(direction.normalized * speed);
    }

    public void InformTargetedByOrbitalLaser(OrbitalLaser laser) => targetingOrbitalLaser = laser;
}

public class HittableSettings : ScriptableObject
{
    [Serializable]
    public class WindFactors
    {
        public float WindFactor = 1f;
        public float CrossWindFactor = 1f;
    }

    public ItemHittableSettings ItemSettings = new ItemHittableSettings();
    public SwingHittableSettings SwingSettings = new SwingHittableSettings();
    public WindFactors Wind = new WindFactors();
    public float KnockbackReduction;
    public float VehicleKnockbackReduction = 0.5f;
}

[Serializable]
public class ItemHittableSettings
{
    public bool IsAffectedByFreezeBomb { get; set; } = true;
    public Vector3 FreezeBombIceBlockSize { get; set; } = new Vector3(1.2f, 2.2f, 1.2f);
    public Vector3 FreezeBombIceBlockLocalCenter { get; set; } = new Vector3(0f, 1f, 0f);
    public float DefaultKnockbackSpeed { get; set; } = 8f;
    public float WallKnockbackSpeed { get; set; } = 10f;
    public bool WallHasMinUpwardsKnockbackSpeed { get; set; } = true;
    public float WallMinUpwardsKnockbackSpeed { get; set; } = 3f;
    public float LandmineMinKnockbackDistance { get; set; } = 4f;
    public float LandmineMaxKnockbackDistance { get; set; } = 0.5f;
    public float LandmineMinKnockbackSpeed { get; set; } = 8f;
    public float LandmineMaxKnockbackSpeed { get; set; } = 20f;
    public float LandmineMinMinUpwardsKnockbackSpeed { get; set; } = 4f;
    public float LandmineMaxMinUpwardsKnockbackSpeed { get; set; } = 10f;
    public float ElectromagnetShieldExplosionMaxDistance { get; set; } = 5f;
    public float ElectromagnetShieldExplosionMinKnockbackSpeed { get; set; } = 6f;
    public float ElectromagnetShieldExplosionMaxKnockbackSpeed { get; set; } = 15f;
    public float ElectromagnetShieldExplosionMinMinUpwardsKnockbackSpeed { get; set; } = 2f;
    public float ElectromagnetShieldExplosionMaxMinUpwardsKnockbackSpeed { get; set; } = 6f;
    public float DuelingPistolMinKnockbackDistance { get; set; } = 30f;
    public float DuelingPistolMaxKnockbackDistance { get; set; } = 2f;
    public float DuelingPistolMinKnockbackSpeed { get; set; } = 6f;
    public float DuelingPistolMaxKnockbackSpeed { get; set; } = 14f;
    public float ElephantGunMinKnockbackDistance { get; set; } = 40f;
    public float ElephantGunMaxKnockbackDistance { get; set; } = 3f;
    public float ElephantGunMinKnockbackSpeed { get; set; } = 10f;
    public float ElephantGunMaxKnockbackSpeed { get; set; } = 30f;
    public float RocketMinKnockbackDistance { get; set; } = 0.5f;
    public float RocketMaxKnockbackDistance { get; set; } = 4f;
    public float RocketMinKnockbackSpeed { get; set; } = 6f;
    public float RocketMaxKnockbackSpeed { get; set; } = 18f;
}
