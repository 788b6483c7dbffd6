// Stand-in for the game: PlayerMovement (golfer walking, jumping, diving, grounding, knockouts, scale), PlayerMovementSettings, StatusEffect.
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

[Flags]
public enum StatusEffect
{
    None = 0,
    SpeedBoost = 1,
    Invincible = 2,
}

public static class StatusEffectExtensions
{
    public static bool HasEffect(this StatusEffect effects, StatusEffect effect) => (effects & effect) == effect && effect != StatusEffect.None;
}

public class PlayerMovementSettings : ScriptableObject
{
    public float DefaultMoveSpeed { get; set; } = 5f;
    public float SpeedBoostFactor { get; set; } = 1.5f;
    public float JumpUpwardsSpeed { get; set; } = 6f;
    public float DiveHorizontalSpeed { get; set; } = 8f;
    public float DiveUpwardsSpeed { get; set; } = 3f;
    public float JumboBurgerGiantFormJumpUpwardsSpeed { get; set; } = 9f;
    public float JumboBurgerGiantFormDiveHorizontalSpeed { get; set; } = 12f;
    public float GravityAcceleration { get; set; } = 20f;
    public float GroundCheckDistance { get; set; } = 0.3f;
    public float GroundCheckDistanceAdditionWhenGrounded { get; set; } = 0.2f;
    public float AdditionalGroundingRaycastsRadius { get; set; } = 0.25f;
    public float VerticalVelocityGroundingThreshold { get; set; } = 2f;
    public float ShallowWaterWadingHeightThreshold { get; set; } = 0.5f;
    public float KnockoutDuration { get; set; } = 3f;
    public float KnockoutRecoveryDuration { get; set; } = 1f;
    public float KnockoutImmunityDuration { get; set; } = 2f;
    public float GroundedLinearDamping { get; set; } = 6f;
    public float AirborneLinearDamping { get; set; } = 0.1f;
}

public struct PlayerGroundData
{
    public Vector3 point;
    public Vector3 normal;
    public Collider collider;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
}

public class PlayerMovement : NetworkBehaviour
{
    public struct ImmunityStatus
    {
        public bool hasImmunity;
        public double endTimestamp;
    }

    private PlayerInfo playerInfo;
    private Rigidbody rigidbody;
    private CapsuleCollider uprightCollider;
    private CapsuleCollider divingCollider;
    private CapsuleColliderSettings uprightColliderDefaultSettings;
    private float uprightDefaultRadius = 0.35f, uprightDefaultHeight = 1.8f, divingDefaultRadius = 0.35f, divingDefaultHeight = 1.4f;
    private readonly HashSet<Hittable> diveHitHittables = new HashSet<Hittable>();
    private readonly HashSet<GolfCartInfo> knockoutImmuneGolfCarts = new HashSet<GolfCartInfo>();
    private bool isGrounded;
    private bool wasGroundedLastStep;
    private TerrainLayer groundTerrainLayer;
    private float currentMoveSpeed;
    private float appliedScale = 1f;
    private double knockoutEndTimestamp;
    private double recoveryEndTimestamp;
    private bool isRespawning;
    private bool isInWater;
    private bool isInLava;
    private float waterSurfaceHeight = float.NegativeInfinity;
    private float lavaSurfaceHeight = float.NegativeInfinity;
    [SyncVar(hook = nameof(OnStatusEffectsChanged))] private StatusEffect statusEffects;
    private double speedBoostEndTimestamp;
    private DivingState divingState;

    public Vector2 MoveInput;
    public bool IsVisible { get; private set; } = true;
    public PlayerGroundData GroundData { get; private set; }
    public ImmunityStatus KnockoutImmunityStatus { get; private set; }

    public PlayerInfo PlayerInfo => playerInfo != null ? playerInfo : (playerInfo = GetComponent<PlayerInfo>());
    public bool IsGrounded => isGrounded;
    public Vector3 Velocity => rigidbody != null ? rigidbody.linearVelocity : Vector3.zero;
    public CapsuleCollider UprightCollider => uprightCollider;
    public CapsuleCollider DivingCollider => divingCollider;
    public CapsuleCollider HittableCollider => divingCollider != null && divingCollider.enabled ? divingCollider : uprightCollider;
    public DivingState DivingState => divingState;
    public bool IsKnockedOut => Time.timeAsDouble < knockoutEndTimestamp;
    public bool IsKnockedOutOrRecovering => Time.timeAsDouble < recoveryEndTimestamp;
    public bool IsRespawningOrDrowning => isRespawning || (isInWater && !IsWadingInWaterNow());
    public StatusEffect StatusEffects => statusEffects;
    /// <summary>
    /// The setter stores the effects and calls OnStatusEffectsChanged on every change, on any side.
    /// Unlike a Mirror SyncVar setter, it marks nothing dirty, so clients never receive the effects
    /// the server sets in Update or InformDrankCoffee.
    /// </summary>
    public StatusEffect NetworkstatusEffects
    {
        get => statusEffects;
        set { StatusEffect old = statusEffects; statusEffects = value; if (old != value) OnStatusEffectsChanged(old, value); }
    }
    public float SpeedBoostRemainingTime => Mathf.Max(0f, (float)(speedBoostEndTimestamp - Time.timeAsDouble));

    private static PlayerMovementSettings Settings => GameManager.PlayerMovementSettings;
    private bool IsWadingInWaterNow() => transform.position.y > waterSurfaceHeight - Settings.ShallowWaterWadingHeightThreshold;

    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        rigidbody.useGravity = false;
        CapsuleCollider[] capsules = GetComponentsInChildren<CapsuleCollider>(true);
        uprightCollider = capsules.Length > 0 ? capsules[0] : gameObject.AddComponent<CapsuleCollider>();
        divingCollider = capsules.Length > 1 ? capsules[1] : gameObject.AddComponent<CapsuleCollider>();
        if (capsules.Length < 1) { uprightCollider.radius = uprightDefaultRadius; uprightCollider.height = uprightDefaultHeight; uprightCollider.center = new Vector3(0f, uprightDefaultHeight / 2f, 0f); }
        if (capsules.Length < 2) { divingCollider.radius = divingDefaultRadius; divingCollider.height = divingDefaultHeight; divingCollider.direction = 2; divingCollider.center = new Vector3(0f, divingDefaultRadius, 0f); }
        uprightDefaultRadius = uprightCollider.radius; uprightDefaultHeight = uprightCollider.height;
        divingDefaultRadius = divingCollider.radius; divingDefaultHeight = divingCollider.height;
        divingCollider.enabled = false;
        uprightColliderDefaultSettings = new CapsuleColliderSettings { center = uprightCollider.center, radius = uprightDefaultRadius, height = uprightDefaultHeight, direction = 1 };
    }

    private void Update()
    {
        if (statusEffects.HasEffect(StatusEffect.SpeedBoost) && isServer && SpeedBoostRemainingTime <= 0f)
            NetworkstatusEffects = statusEffects & ~StatusEffect.SpeedBoost;
        if (GetEffectiveCharacterScale() != appliedScale) ApplyCharacterScale();
    }

    private void FixedUpdate()
    {
        if (rigidbody == null || rigidbody.isKinematic || (!isLocalPlayer && !isServer)) return;
        PerformGroundCheck();
        UpdateWaterState();
        UpdateLavaState();
        UpdatePhysicsParameters();
        UpdateRigidbodyDamping();
        UpdateMovementSpeed();
        if (!isGrounded) ApplyGravity();
        else if (divingState == DivingState.Active) divingState = DivingState.Sliding;
        if (isGrounded && divingState == DivingState.Sliding && new Vector2(rigidbody.linearVelocity.x, rigidbody.linearVelocity.z).magnitude < 0.5f) EndDive();
    }

    // Ground check: a ray down from the feet; within reach the golfer stands on the hit point.
    private void PerformGroundCheck()
    {
        float reach = Settings.GroundCheckDistance * 1f + (isGrounded ? Settings.GroundCheckDistanceAdditionWhenGrounded : 0f);
        wasGroundedLastStep = isGrounded;
        bool canGround = CanGround();
        if (canGround && TryFindGround(reach, out PlayerGroundData hit))
        {
            GroundData = hit;
            isGrounded = true;
            groundTerrainLayer = hit.collider is TerrainCollider && TerrainManager.HasInstance ? TerrainManager.GetDominantGlobalLayerAtPoint(hit.point) : hit.collider != null && hit.collider.GetComponentInParent<TerrainAddition>() is TerrainAddition addition ? addition.GetEffectiveTerrainLayer(hit.normal) : default;
            SnapToGround();
        }
        else isGrounded = false;
    }

    private bool CanGround() => rigidbody.linearVelocity.y <= Settings.VerticalVelocityGroundingThreshold;

    private bool TryFindGround(float reach, out PlayerGroundData ground)
    {
        ground = default;
        float lift = 0.2f * GetEffectiveCharacterScale();
        Vector3 origin = transform.position + Vector3.up * lift;
        float radius = Settings.AdditionalGroundingRaycastsRadius;
        Vector3[] offsets = { Vector3.zero, Vector3.forward * radius, Vector3.back * radius, Vector3.left * radius, Vector3.right * radius };
        bool found = false;
        float best = float.PositiveInfinity;
        foreach (Vector3 offset in offsets)
            foreach (RaycastHit hit in Physics.RaycastAll(origin + offset, Vector3.down, lift + reach, -5, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || CheckForRaycastBlockingColliders(hit)) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                ground = new PlayerGroundData { point = hit.point - offset, normal = hit.normal, collider = hit.collider };
                found = true;
            }
        return found;

        bool CheckForRaycastBlockingColliders(RaycastHit hit) => hit.normal.y < 0.01f || hit.collider.attachedRigidbody == rigidbody;
    }

    private void SnapToGround()
    {
        Vector3 position = transform.position;
        position.y = GroundData.point.y;
        rigidbody.position = position;
        Vector3 velocity = rigidbody.linearVelocity;
        if (velocity.y < 0f) { velocity.y = 0f; rigidbody.linearVelocity = velocity; }
    }

    public void Unground(bool suppressGrounding)
    {
        isGrounded = false;
        wasGroundedLastStep = false;
        if (suppressGrounding) transform.position += Vector3.up * 0.05f;
    }

    private float GetBaseGravitySpeedDelta() => Settings.GravityAcceleration * Time.fixedDeltaTime;

    private void ApplyGravity()
    {
        Vector3 velocity = rigidbody.linearVelocity;
        velocity.y -= GetBaseGravitySpeedDelta();
        rigidbody.linearVelocity = velocity;
    }

    private void UpdateWaterState()
    {
        isInWater = transform.position.y < waterSurfaceHeight && !IsWadingInWater();

        bool IsWadingInWater() => transform.position.y > waterSurfaceHeight - Settings.ShallowWaterWadingHeightThreshold;
    }

    private void UpdateLavaState()
    {
        bool touching = IsTouchingLava();
        isInLava = touching && !IsWadingInLava();

        bool IsTouchingLava() => transform.position.y < lavaSurfaceHeight;
        bool IsWadingInLava() => transform.position.y > lavaSurfaceHeight - Settings.ShallowWaterWadingHeightThreshold;
    }

    private void UpdatePhysicsParameters()
    {
        TerrainLayerSettings layer = TerrainManager.GetLayerSettings(groundTerrainLayer);
        foreach (CapsuleCollider collider in new[] { uprightCollider, divingCollider })
        {
            if (collider == null) continue;
            if (collider.sharedMaterial == null) collider.sharedMaterial = new PhysicsMaterial("Golfer");
            collider.sharedMaterial.staticFriction = isGrounded ? layer.StaticFriction : 0f;
            collider.sharedMaterial.dynamicFriction = isGrounded ? layer.DynamicFriction : 0f;
        }
    }

    private void UpdateRigidbodyDamping()
    {
        if (!isGrounded) { rigidbody.linearDamping = Settings.AirborneLinearDamping; return; }
        TerrainLayerSettings layer = TerrainManager.GetLayerSettings(groundTerrainLayer);
        float damping = IsKnockedOut || divingState != DivingState.None ? layer.DynamicFriction : Settings.GroundedLinearDamping;
        rigidbody.linearDamping = groundTerrainLayer == TerrainLayer.ICE ? Mathf.Min(damping, layer.PlayerLinearDamping) : damping;
    }

    private void UpdateMovementSpeed()
    {
        // A golfer frozen in ice is not driven by its input.
        if (IsKnockedOut || divingState != DivingState.None || IsRespawningOrDrowning || PlayerInfo.AsHittable.FrozenState != FrozenState.NOT_FROZEN) return;
        currentMoveSpeed = GetTargetSpeed();
        Vector3 wish = transform.rotation * new Vector3(MoveInput.x, 0f, MoveInput.y);
        if (wish.sqrMagnitude > 1f) wish.Normalize();
        Vector3 velocity = rigidbody.linearVelocity;
        if (isGrounded || wish.sqrMagnitude > 0f)
        {
            velocity.x = wish.x * currentMoveSpeed;
            velocity.z = wish.z * currentMoveSpeed;
            rigidbody.linearVelocity = velocity;
        }

        float GetTargetSpeed()
        {
            float speed = Settings.DefaultMoveSpeed * MatchSetupRules.GetValue(MatchSetupRules.Rule.MoveSpeed);
            if (statusEffects.HasEffect(StatusEffect.SpeedBoost)) speed *= Settings.SpeedBoostFactor;
            if (PlayerInfo != null && PlayerInfo.IsInJumboBurgerGiantForm) speed *= GameManager.ItemSettings.JumboBurgerGiantFormSpeedBoostFactor;
            return speed;
        }
    }

    public bool CanJump() => isGrounded && !IsKnockedOutOrRecovering && divingState == DivingState.None && !IsRespawningOrDrowning;

    public bool TryJump()
    {
        if (!CanJump()) return false;
        TriggerJumpInternal();
        return true;
    }

    private void TriggerJumpInternal()
    {
        float speed = PlayerInfo != null && PlayerInfo.IsInJumboBurgerGiantForm ? Settings.JumboBurgerGiantFormJumpUpwardsSpeed : Settings.JumpUpwardsSpeed;
        Unground(true);
        Vector3 velocity = rigidbody.linearVelocity;
        velocity.y = speed;
        rigidbody.linearVelocity = velocity;
    }

    public void TriggerSpringBootsJump()
    {
        Unground(true);
        ItemSettings items = GameManager.ItemSettings;
        rigidbody.linearVelocity = transform.forward * items.SpringBootsJumpHorizontalSpeed + Vector3.up * items.SpringBootsJumpUpwardsSpeed;
    }

    public bool TryDive() => TryDiveInternal(DiveType.Regular, transform.forward);

    public bool TryDive(DiveType diveType, Vector3 direction) => TryDiveInternal(diveType, direction);

    private bool TryDiveInternal(DiveType diveType, Vector3 direction)
    {
        if (divingState != DivingState.None || IsKnockedOutOrRecovering || IsRespawningOrDrowning) return false;
        diveHitHittables.Clear();
        divingState = diveType == DiveType.Sliding ? DivingState.Sliding : DivingState.Active;
        uprightCollider.enabled = false;
        divingCollider.enabled = true;
        if (diveType == DiveType.Sliding) rigidbody.linearVelocity = direction;
        else if (diveType == DiveType.ElephantGun) ApplyElephantGunDive(direction);
        else ApplyRegularDive(direction);
        return true;

        void ApplyRegularDive(Vector3 dir)
        {
            float horizontal = PlayerInfo != null && PlayerInfo.IsInJumboBurgerGiantForm ? Settings.JumboBurgerGiantFormDiveHorizontalSpeed : Settings.DiveHorizontalSpeed;
            Vector3 flat = Vector3.ProjectOnPlane(dir, Vector3.up).normalized;
            Unground(true);
            rigidbody.linearVelocity = flat * horizontal + Vector3.up * Settings.DiveUpwardsSpeed;
        }

        void ApplyElephantGunDive(Vector3 dir)
        {
            ItemSettings items = GameManager.ItemSettings;
            Vector3 velocity = -dir.normalized * items.ElephantGunShotDiveSpeed;
            velocity.y = Mathf.Max(velocity.y, items.ElephantGunShotDiveMinUpwardsSpeed);
            Unground(true);
            rigidbody.linearVelocity = velocity;
        }
    }

    private void EndDive()
    {
        divingState = DivingState.None;
        divingCollider.enabled = false;
        uprightCollider.enabled = true;
    }

    public void InformMissedRocketDriverSwing(float normalizedPower)
    {
        ItemSettings items = GameManager.ItemSettings;
        float speed = Mathf.Lerp(items.RocketDriverBaseSwingMissDiveSpeed, items.RocketDriverFullSwingMissDiveSpeed, normalizedPower);
        Vector3 velocity = transform.forward * speed;
        velocity.y = Mathf.Max(velocity.y, items.RocketDriverSwingMissMinUpwardsSpeed);
        Unground(true);
        rigidbody.linearVelocity = velocity;
    }

    public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity)
    {
        PlayerInfo?.AsEntity?.InformWillTeleport();
        Unground(false);
        transform.SetPositionAndRotation(position, rotation);
        if (resetVelocity && rigidbody != null) { rigidbody.linearVelocity = Vector3.zero; rigidbody.angularVelocity = Vector3.zero; }
        PlayerInfo?.AsEntity?.InformTeleported();
    }

    public void ServerSwitcherooTeleport(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
    {
        Teleport(position, rotation, false);
        rigidbody.linearVelocity = velocity;
        rigidbody.angularVelocity = angularVelocity;
    }

    public float GetEffectiveCharacterScale()
    {
        float scale = 1f;
        if (PlayerInfo != null && PlayerInfo.IsInJumboBurgerGiantForm) scale *= GameManager.ItemSettings.JumboBurgerGiantFormScale;
        return scale;
    }

    public Bounds GetOrbitCameraSubjectLocalBounds() => uprightColliderDefaultSettings.Scale(GetEffectiveCharacterScale()).ToLocalBounds();

    private void ApplyCharacterScale()
    {
        float scale = GetEffectiveCharacterScale();
        appliedScale = scale;
        if (PlayerInfo != null && PlayerInfo.BonesParent != null) PlayerInfo.BonesParent.localScale = Vector3.one * scale;
        uprightCollider.radius = uprightDefaultRadius * scale;
        uprightCollider.height = uprightDefaultHeight * scale;
        uprightCollider.center = new Vector3(0f, uprightDefaultHeight * scale / 2f, 0f);
        divingCollider.radius = divingDefaultRadius * scale;
        divingCollider.height = divingDefaultHeight * scale;
        divingCollider.center = new Vector3(0f, divingDefaultRadius * scale, 0f);
    }

    private void ApplyJumboBurgerGiantModeScaleInstantly(bool isGiant) => ApplyCharacterScale();

    public void InformDrankCoffee()
    {
        speedBoostEndTimestamp = Time.timeAsDouble + GameManager.ItemSettings.CoffeeEffectDuration;
        if (isServer) NetworkstatusEffects = statusEffects | StatusEffect.SpeedBoost;
    }

    private void OnStatusEffectsChanged(StatusEffect previous, StatusEffect current)
    {
        if (!current.HasEffect(StatusEffect.SpeedBoost)) speedBoostEndTimestamp = 0d;
    }

    public void InformLocalPlayerExitedGolfCart(GolfCartSeat seat, GolfCartExitType exitType)
    {
        if (seat.IsValid()) knockoutImmuneGolfCarts.Add(seat.golfCart);
        Unground(false);
    }

    public void OnLocalPlayerWillApplyJumpPadPhysics() => Unground(true);

    public void OnLocalPlayerFrozenStateChanged(FrozenState previous, FrozenState current)
    {
        if (rigidbody == null) return;
        if (current != FrozenState.NOT_FROZEN) { rigidbody.linearVelocity = Vector3.zero; rigidbody.angularVelocity = Vector3.zero; }
    }

    public void OnLocalPlayerWillApplySwingProjectileHitPhysics(Hittable projectile, Vector3 worldDirection, float normalizedForce, PlayerGolfer responsiblePlayer, ProjectileReflectionData reflectionData)
    {
        KnockoutType type = projectile != null && projectile.AsEntity.IsGolfBall ? KnockoutType.BallToCollider : KnockoutType.None;
        TryKnockOut(responsiblePlayer != null ? responsiblePlayer.PlayerInfo : null, type, false, Vector3.zero, 0f, PlayerInfo.AsHittable.GetSwingProjectileHitKnockback(worldDirection, normalizedForce),
            ElectromagnetShieldHitBlockType.None, ItemUseId.Invalid, false, reflectionData, false, out _, out _);
    }

    public void OnLocalPlayerWillApplyItemHitPhysics(PlayerInfo responsiblePlayer, ItemType itemType, ItemUseId itemUseId, Vector3 knockbackVelocity)
    {
        ItemSettings items = GameManager.ItemSettings;
        Vector3 velocity = knockbackVelocity;
        if (itemType == ItemType.ElephantGun) velocity.y = Mathf.Max(velocity.y, items.ElephantGunShotDiveMinUpwardsSpeed);
        TryKnockOut(responsiblePlayer, itemType == ItemType.Pistol ? KnockoutType.Bullet : KnockoutType.None, false, Vector3.zero, 0f, velocity,
            ElectromagnetShieldHitBlockType.None, itemUseId, false, ProjectileReflectionData.NotReflected, false, out _, out _);
    }

    public bool TryKnockOut(PlayerInfo responsiblePlayer, KnockoutType knockoutType, bool immune, Vector3 localHitPoint, float knockoutDurationOverride,
        Vector3 knockbackVelocity, ElectromagnetShieldHitBlockType shieldBlockType, ItemUseId itemUseId, bool isHoming,
        ProjectileReflectionData reflectionData, bool ignoreImmunity, out bool isNewKnockout, out bool wasBlocked)
    {
        isNewKnockout = false;
        wasBlocked = shieldBlockType != ElectromagnetShieldHitBlockType.None || (PlayerInfo != null && PlayerInfo.IsElectromagnetShieldActive);
        if (wasBlocked || IsRespawningOrDrowning) return false;
        if (!ignoreImmunity && (statusEffects.HasEffect(StatusEffect.Invincible) || (KnockoutImmunityStatus.hasImmunity && Time.timeAsDouble < KnockoutImmunityStatus.endTimestamp)))
            return false;
        float duration = knockoutDurationOverride > 0f ? knockoutDurationOverride : Settings.KnockoutDuration;
        if (PlayerInfo != null && PlayerInfo.IsInJumboBurgerGiantForm) duration *= 0.5f;
        isNewKnockout = !IsKnockedOut;
        knockoutEndTimestamp = Time.timeAsDouble + duration;
        recoveryEndTimestamp = knockoutEndTimestamp + Settings.KnockoutRecoveryDuration;
        if (immune) KnockoutImmunityStatus = new ImmunityStatus { hasImmunity = true, endTimestamp = recoveryEndTimestamp + Settings.KnockoutImmunityDuration };
        if (rigidbody != null && !rigidbody.isKinematic)
        {
            Unground(true);
            rigidbody.linearVelocity += knockbackVelocity;
        }
        if (PlayerInfo != null && PlayerInfo.ActiveGolfCartSeat.IsValid()) PlayerInfo.ExitGolfCart(GolfCartExitType.Default);
        if (isServer) ServerInformKnockedOut(responsiblePlayer, knockoutType, isNewKnockout, itemUseId);
        else CmdInformKnockedOut(responsiblePlayer, knockoutType, isNewKnockout, itemUseId);
        return true;
    }

    /// <summary>
    /// This calls the server body directly instead of sending a Mirror command. A knockout that a
    /// client reports from TryKnockOut therefore reaches CourseManager on that same client, not on
    /// the server.
    /// </summary>
    public void CmdInformKnockedOut(PlayerInfo responsiblePlayer, KnockoutType knockoutType, bool isNewKnockout, ItemUseId itemUseId) =>
        UserCode_CmdInformKnockedOut__PlayerInfo__KnockoutType__Boolean__ItemUseId(responsiblePlayer, knockoutType, isNewKnockout, itemUseId);

    protected void UserCode_CmdInformKnockedOut__PlayerInfo__KnockoutType__Boolean__ItemUseId(PlayerInfo responsiblePlayer, KnockoutType knockoutType, bool isNewKnockout, ItemUseId itemUseId) =>
        ServerInformKnockedOut(responsiblePlayer, knockoutType, isNewKnockout, itemUseId);

    private void ServerInformKnockedOut(PlayerInfo responsiblePlayer, KnockoutType knockoutType, bool isNewKnockout, ItemUseId itemUseId)
    {
        CourseManager.InformPlayerKnockedOut(this, responsiblePlayer, knockoutType, isNewKnockout, itemUseId);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.rigidbody == null) return;
        if (divingState != DivingState.None && collision.rigidbody.GetComponentInParent<Hittable>() is Hittable hittable && diveHitHittables.Add(hittable))
            hittable.HitWithDive(rigidbody.linearVelocity - collision.rigidbody.linearVelocity, this);
        HandlePotentiallyKnockingOutCollision(collision);

        void HandlePotentiallyKnockingOutCollision(Collision other)
        {
            GolfCartInfo cart = other.rigidbody.GetComponentInParent<GolfCartInfo>();
            if (cart == null || !isLocalPlayer || knockoutImmuneGolfCarts.Contains(cart)) return;
            if (other.relativeVelocity.magnitude < 5f) return;
            TryKnockOut(null, KnockoutType.None, true, Vector3.zero, 0f, other.relativeVelocity, ElectromagnetShieldHitBlockType.None,
                ItemUseId.Invalid, false, ProjectileReflectionData.NotReflected, false, out _, out _);
        }
    }

    public void SetIsVisible(bool visible) => IsVisible = visible;

    public void SetRespawning(bool respawning) => isRespawning = respawning;
}
