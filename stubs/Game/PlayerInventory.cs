// Stand-in for the game: PlayerInventory (item slots, equipping, validated item uses, drops and the item actions) and PlayerInventorySettings.
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PlayerInventorySettings : ScriptableObject
{
    public int SlotCount { get; set; } = 3;
    public float DropItemVerticalOffset { get; set; } = 1f;
    public float DropItemForwardSpeed { get; set; } = 3f;
}

public class PlayerInventory : NetworkBehaviour
{
    private PlayerInfo playerInfo;
    private readonly SyncList<InventorySlot> slots = new SyncList<InventorySlot>();
    private readonly HashSet<ulong> serverValidItemUses = new HashSet<ulong>();
    private readonly HashSet<Hittable> processedLockOnTargetBuffer = new HashSet<Hittable>();
    private readonly RaycastHit[] firearmHitBuffer = new RaycastHit[16];
    private int equippedItemIndex = -1;
    private int currentItemUseIndex;
    private ItemUseType currentItemUse;
    [SyncVar(hook = nameof(InformNetworkedHasThunderstormSpiritChanged))] private bool networkedHasThunderstormSpirit;
    private ThunderstormSpiritVfx thunderstormSpiritVfx;

    public PlayerInfo PlayerInfo => playerInfo != null ? playerInfo : (playerInfo = GetComponent<PlayerInfo>());
    public int EquippedItemIndex => equippedItemIndex;
    public ItemType EquippedItem => GetEffectivelyEquippedItem();
    public double ItemUseTimestamp { get; private set; }
    public ItemUseType CurrentItemUse => currentItemUse;
    public IReadOnlyList<InventorySlot> Slots => slots;

    private static PlayerInventorySettings Settings => GameManager.PlayerInventorySettings;

    public override void OnStartServer()
    {
        base.OnStartServer();
        // A golfer spawning on the next hole takes the slots kept for it.
        if (BNetworkManager.singleton.ServerTryGetPlayerGuidFromConnection(connectionToClient, out ulong guid) && ServerPersistentCourseData.TryGetPlayerInventory(guid, out InventorySlot[] kept))
            foreach (InventorySlot slot in kept) slots.Add(slot);
        while (slots.Count < Settings.SlotCount) slots.Add(InventorySlot.Empty);
        for (int i = 0; i < slots.Count; i++) if (slots[i].itemType != ItemType.None) ServerAddValidItemUsesForSlot(slots[i]);
    }

    private void OnDestroy() => OnWillBeDestroyed();

    private void OnWillBeDestroyed()
    {
        if (thunderstormSpiritVfx != null) thunderstormSpiritVfx.gameObject.SetActive(false);
    }

    // Slots
    private InventorySlot GetEffectiveSlot(int index) => index >= 0 && index < slots.Count ? slots[index] : InventorySlot.Empty;

    public ItemType GetEffectivelyEquippedItem(bool ignoreUse = false) => GetEffectiveSlot(equippedItemIndex).itemType;

    public bool HasSpaceForItem(out int index)
    {
        for (index = 0; index < slots.Count; index++) if (slots[index].itemType == ItemType.None) return true;
        index = -1;
        return false;
    }

    public bool ServerTryAddItem(ItemType itemType, int remainingUses)
    {
        if (!isServer || itemType == ItemType.None || !HasSpaceForItem(out int index)) return false;
        InventorySlot slot = new InventorySlot(itemType, remainingUses);
        slots[index] = slot;
        ServerAddValidItemUsesForSlot(slot);
        return true;
    }

    private void ServerAddValidItemUsesForSlot(InventorySlot slot)
    {
        for (int use = 1; use <= slot.remainingUses; use++) serverValidItemUses.Add(slot.GetUsageValidationHash(use));
    }

    private void ServerRemoveValidItemUsesForSlot(InventorySlot slot)
    {
        for (int use = 1; use <= slot.remainingUses; use++) serverValidItemUses.Remove(slot.GetUsageValidationHash(use));
    }

    private bool ServerValidateAndConsumeItemUse(ulong validationHash) => serverValidItemUses.Remove(validationHash);

    private readonly System.Collections.Generic.Dictionary<ItemType, Sprite> icons = new System.Collections.Generic.Dictionary<ItemType, Sprite>();

    public Sprite GetIconForSlot(int index)
    {
        InventorySlot slot = GetEffectiveSlot(index);
        return slot.itemType != ItemType.None && icons.TryGetValue(slot.itemType, out Sprite icon) ? icon : null;
    }

    public void GetUsesForSlot(int index, out int remainingUses, out int maxUses)
    {
        InventorySlot slot = GetEffectiveSlot(index);
        remainingUses = slot.remainingUses;
        maxUses = slot.itemType != ItemType.None && GameManager.AllItems != null && GameManager.AllItems.TryGetItemData(slot.itemType, out ItemData data) ? data.MaxUses : remainingUses;
    }

    public bool CanSelectItemAt(int index)
    {
        if (index < 0 || index >= slots.Count || slots[index].itemType == ItemType.None) return false;
        return !PlayerInfo.IsInJumboBurgerGiantForm;
    }

    public void SelectItemAt(int index)
    {
        if (index != -1 && !CanSelectItemAt(index)) return;
        equippedItemIndex = index;
        PlayerInfo.NetworknetworkedEquippedItemIndex = index;
        PlayerInfo.SetEquippedItem(GetEffectivelyEquippedItem());
        if (isLocalPlayer) LocalPlayerUpdateEquipmentSwitchers();
    }

    private void LocalPlayerUpdateEquipmentSwitchers() =>
        PlayerInfo.SetEquippedItem(PlayerInfo.IsInJumboBurgerGiantForm ? ItemType.None : GetEffectivelyEquippedItem());

    public void InformIsInJumboBurgerGiantFormChanged()
    {
        if (isLocalPlayer) LocalPlayerUpdateEquipmentSwitchers();
    }

    public void DecrementUseFromSlotAt(int index)
    {
        if (index < 0 || index >= slots.Count || slots[index].itemType == ItemType.None) return;
        InventorySlot slot = slots[index];
        slot.remainingUses--;
        slots[index] = slot;
        if (slot.remainingUses <= 0) RemoveItemAt(index, true, false);
    }

    // A client asks the server by command; the server empties the slot itself (serverOnly: never send the command).
    public void RemoveItemAt(int index, bool finishedUse, bool serverOnly)
    {
        if (index < 0 || index >= slots.Count) return;
        if (!isServer)
        {
            if (!serverOnly) CmdRemoveItemAt(index, finishedUse);
            return;
        }
        ServerRemoveValidItemUsesForSlot(slots[index]);
        slots[index] = InventorySlot.Empty;
        if (index == equippedItemIndex) SelectItemAt(-1);
    }

    /// <summary>
    /// Unlike a Mirror command, which a client sends to the server, this stub runs the server-side
    /// body at once on whichever side calls it. On a client, RemoveItemAt is re-entered with
    /// serverOnly true and isServer false, so it returns without emptying the slot.
    /// </summary>
    public void CmdRemoveItemAt(int index, bool finishedUse) => UserCode_CmdRemoveItemAt__Int32__Boolean(index, finishedUse);

    protected void UserCode_CmdRemoveItemAt__Int32__Boolean(int index, bool finishedUse) => RemoveItemAt(index, finishedUse, true);

    // Uses
    private ItemUseId IncrementAndGetCurrentItemUseId(ItemType itemType)
    {
        currentItemUseIndex++;
        return new ItemUseId(PlayerInfo.PlayerId != null ? PlayerInfo.PlayerId.Guid : 0UL, currentItemUseIndex, itemType, false);
    }

    private ulong GetEquippedItemUseHash() => GetEffectiveSlot(equippedItemIndex).GetUsageValidationHash(GetEffectiveSlot(equippedItemIndex).remainingUses);

    private void SetCurrentItemUse(ItemUseType use) => currentItemUse = use;

    private void CancelItemUse() => currentItemUse = ItemUseType.None;

    private bool CanUseEquippedItem(bool altUse, bool ignoreCooldown, InventorySlot slot)
    {
        if (slot.itemType == ItemType.None || slot.remainingUses <= 0) return false;
        if (PlayerInfo.IsInJumboBurgerGiantForm && slot.itemType != ItemType.JumboBurger) return false;
        return PlayerInfo.Movement == null || !PlayerInfo.Movement.IsKnockedOutOrRecovering;
    }

    public bool TryUseItem(bool altUse)
    {
        InventorySlot slot = GetEffectiveSlot(equippedItemIndex);
        if (!CanUseEquippedItem(altUse, false, slot)) return false;
        ItemUseTimestamp = Time.timeAsDouble;
        PlayerInfo.LocalPlayerCancelSmokeBombInvisibility();
        // The magnet and the burger take their use (hash, id, slot) when they take effect.
        if (slot.itemType == ItemType.ElectroMagnet) { StartCoroutine(ActivateElectromagnetRoutine()); return true; }
        if (slot.itemType == ItemType.JumboBurger) { StartCoroutine(EatJumboBurgerRoutine()); return true; }
        ulong hash = GetEquippedItemUseHash();
        ItemUseId id = IncrementAndGetCurrentItemUseId(slot.itemType);
        switch (slot.itemType)
        {
            case ItemType.Coffee: CmdDrinkCoffee(hash); break;
            case ItemType.Airhorn: CmdInformBlownAirhorn(FindHittablesInRange(GameManager.ItemSettings.AirhornRange), hash); break;
            case ItemType.Camera: UseFlashCamera(hash); break;
            case ItemType.RocketLauncher: CmdInformShotRocket(transform.position + Vector3.up * 1.5f + transform.forward, transform.rotation, id, hash); break;
            case ItemType.Landmine: CmdSpawnLandmine(transform.position + transform.forward, transform.rotation, Vector3.zero, Vector3.zero, LandmineArmType.BecomeArmedOnContact, id, hash); break;
            case ItemType.Pistol: case ItemType.ElephantGun: ShootFirearm(slot.itemType, id, hash); break;
            case ItemType.DomeBomb: StartCoroutine(PlaceWallRoutine(equippedItemIndex, id, hash)); return true;
            case ItemType.Railgun: StartCoroutine(ChargeRailgunRoutine(equippedItemIndex, hash)); return true;
            case ItemType.OrbitalLaser: CmdConsumeUse(hash); OrbitalLaserManager.ServerActivateLaser(this, null, transform.position + transform.forward * 10f, id); break;
            case ItemType.Igniter: CmdConsumeUse(hash); ShootFireball(id); break;
            case ItemType.Switcheroo: CmdConsumeUse(hash); ThrowSwitcheroo(id); break;
            case ItemType.FreezeBomb: CmdConsumeUse(hash); ThrowFreezeBomb(id); break;
            case ItemType.SmokeBomb: CmdConsumeUse(hash); PlayerInfo.LocalPlayerActivateSmokeBombInvisibility(id); break;
            case ItemType.Thunderstorm: CmdConsumeUse(hash); SpawnThunderstorm(id); break;
            default: CmdConsumeUse(hash); break;
        }
        DecrementUseFromSlotAt(equippedItemIndex);
        return true;
    }

    private Hittable[] FindHittablesInRange(float range)
    {
        List<Hittable> found = new List<Hittable>();
        foreach (Collider collider in Physics.OverlapSphere(transform.position, range, -1, QueryTriggerInteraction.Ignore))
        {
            Hittable hittable = collider.GetComponentInParent<Hittable>();
            if (hittable != null && hittable.transform != transform && !found.Contains(hittable)) found.Add(hittable);
        }
        return found.ToArray();
    }

    /// <summary>
    /// The hash check runs locally here instead of being sent to the server as a Mirror command. On
    /// a client it checks that client's own serverValidItemUses, which OnStartServer and
    /// ServerTryAddItem fill only when the server side runs them.
    /// </summary>
    public void CmdConsumeUse(ulong hash) => UserCode_CmdConsumeUse__UInt64__NetworkConnectionToClient(hash, connectionToClient);

    protected void UserCode_CmdConsumeUse__UInt64__NetworkConnectionToClient(ulong hash, NetworkConnectionToClient sender) => ServerValidateAndConsumeItemUse(hash);

    public void CmdDrinkCoffee(ulong hash) => UserCode_CmdDrinkCoffee__UInt64__NetworkConnectionToClient(hash, connectionToClient);

    protected void UserCode_CmdDrinkCoffee__UInt64__NetworkConnectionToClient(ulong hash, NetworkConnectionToClient sender)
    {
        if (ServerValidateAndConsumeItemUse(hash) && PlayerInfo.Movement != null) PlayerInfo.Movement.InformDrankCoffee();
    }

    // Airhorn
    public void CmdInformBlownAirhorn(Hittable[] hits, ulong hash) => UserCode_CmdInformBlownAirhorn__Hittable_Arr__UInt64__NetworkConnectionToClient(hits, hash, connectionToClient);

    protected void UserCode_CmdInformBlownAirhorn__Hittable_Arr__UInt64__NetworkConnectionToClient(Hittable[] hits, ulong hash, NetworkConnectionToClient sender)
    {
        bool accepted = ServerValidateAndConsumeItemUse(hash);
        if (!accepted) return;
        float range = GameManager.ItemSettings.AirhornRange;
        foreach (Hittable hit in hits)
        {
            if (hit == null || hit.AsEntity == null || !hit.AsEntity.IsPlayer) continue;
            if ((hit.transform.position - transform.position).sqrMagnitude > range * range) continue;
            hit.AsEntity.PlayerInfo.RpcInformOfBlownAirhorn(this);
        }
    }

    // Flash camera
    public void CmdInformUsedFlashCamera(Hittable[] hits, float[] distances, ulong hash) => UserCode_CmdInformUsedFlashCamera__Hittable_Arr__Single_Arr__UInt64__NetworkConnectionToClient(hits, distances, hash, connectionToClient);

    protected void UserCode_CmdInformUsedFlashCamera__Hittable_Arr__Single_Arr__UInt64__NetworkConnectionToClient(Hittable[] hits, float[] distances, ulong hash, NetworkConnectionToClient sender)
    {
        bool accepted = ServerValidateAndConsumeItemUse(hash);
        if (!accepted) return;
        foreach (Hittable hit in hits)
            if (hit != null && hit.AsEntity != null && hit.AsEntity.IsPlayer && hit.AsEntity.PlayerInfo != PlayerInfo)
                hit.AsEntity.PlayerInfo.ServerInformPlayerOfFlashCameraHit(this, transform.position);
    }

    private void Update()
    {
        if (isLocalPlayer && GetEffectivelyEquippedItem() == ItemType.Camera) LocalPlayerUpdateFlashCameraTargets();
        else processedLockOnTargetBuffer.Clear();
    }

    private void UseFlashCamera(ulong hash)
    {
        LocalPlayerUpdateFlashCameraTargets();
        Hittable[] hits = new Hittable[processedLockOnTargetBuffer.Count];
        processedLockOnTargetBuffer.CopyTo(hits);
        float[] distances = new float[hits.Length];
        for (int i = 0; i < hits.Length; i++) distances[i] = Vector3.Distance(transform.position, hits[i].transform.position);
        CmdInformUsedFlashCamera(hits, distances, hash);
    }

    // processedLockOnTargetBuffer holds the targets whose indicator is shown.
    private void LocalPlayerUpdateFlashCameraTargets()
    {
        LocalPlayerUpdateFlashCameraTargetIndicators();

        void LocalPlayerUpdateFlashCameraTargetIndicators()
        {
            HashSet<Hittable> targets = new HashSet<Hittable>();
            foreach (Hittable hittable in FindHittablesInRange(GameManager.ItemSettings.FlashCameraMaxRange))
                if (hittable.AsEntity != null && hittable.AsEntity.IsPlayer && hittable.AsEntity.PlayerInfo != PlayerInfo) targets.Add(hittable);
            processedLockOnTargetBuffer.IntersectWith(targets);
            processedLockOnTargetBuffer.UnionWith(targets);
        }
    }

    // Rockets
    public void CmdInformShotRocket(Vector3 position, Quaternion rotation, ItemUseId itemUseId, ulong hash) =>
        UserCode_CmdInformShotRocket__Vector3__Quaternion__ItemUseId__UInt64__NetworkConnectionToClient(position, rotation, itemUseId, hash, connectionToClient);

    protected void UserCode_CmdInformShotRocket__Vector3__Quaternion__ItemUseId__UInt64__NetworkConnectionToClient(Vector3 position, Quaternion rotation, ItemUseId itemUseId, ulong hash, NetworkConnectionToClient sender)
    {
        if (!ServerValidateAndConsumeItemUse(hash)) return;
        SpawnRocket(position, rotation);

        void SpawnRocket(Vector3 at, Quaternion facing)
        {
            Rocket rocket = Instantiate(GameManager.ItemSettings.RocketPrefab, at, facing);
            rocket.ServerInitialize(PlayerInfo, null, itemUseId);
            NetworkServer.Spawn(rocket.gameObject);
        }
    }

    // Walls (the dome bomb item): placed after the use time; the last use empties the slot once placed.
    private IEnumerator PlaceWallRoutine(int slotIndex, ItemUseId itemUseId, ulong hash)
    {
        float useTime = GameManager.ItemSettings.WallUseTime;
        if (useTime > 0f) yield return new WaitForSeconds(useTime);
        CmdPlaceWall(transform.position + transform.forward * 2f, transform.rotation, itemUseId, hash);
        DecrementUseFromSlotAt(slotIndex);
    }

    /// <summary>
    /// As with the other Cmd methods here, the wall is validated and spawned on the calling side
    /// rather than on the server.
    /// </summary>
    public void CmdPlaceWall(Vector3 position, Quaternion rotation, ItemUseId itemUseId, ulong hash) =>
        UserCode_CmdPlaceWall__Vector3__Quaternion__ItemUseId__UInt64__NetworkConnectionToClient(position, rotation, itemUseId, hash, connectionToClient);

    protected void UserCode_CmdPlaceWall__Vector3__Quaternion__ItemUseId__UInt64__NetworkConnectionToClient(Vector3 position, Quaternion rotation, ItemUseId itemUseId, ulong hash, NetworkConnectionToClient sender)
    {
        if (!ServerValidateAndConsumeItemUse(hash)) return;
        Wall wall = new GameObject("Wall").AddComponent<Wall>();
        wall.transform.SetPositionAndRotation(position, rotation);
        wall.ServerInitialize(this, itemUseId);
        NetworkServer.Spawn(wall.gameObject);
    }

    // Landmines
    public void CmdSpawnLandmine(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, LandmineArmType armType, ItemUseId itemUseId, ulong hash) =>
        UserCode_CmdSpawnLandmine__Vector3__Quaternion__Vector3__Vector3__LandmineArmType__ItemUseId__UInt64__NetworkConnectionToClient(position, rotation, velocity, angularVelocity, armType, itemUseId, hash, connectionToClient);

    protected void UserCode_CmdSpawnLandmine__Vector3__Quaternion__Vector3__Vector3__LandmineArmType__ItemUseId__UInt64__NetworkConnectionToClient(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, LandmineArmType armType, ItemUseId itemUseId, ulong hash, NetworkConnectionToClient sender)
    {
        if (!ServerValidateAndConsumeItemUse(hash)) return;
        CourseManager.ServerSpawnLandmine(position, rotation, velocity, angularVelocity, armType, itemUseId, this);
    }

    // Drops
    private void DropItem()
    {
        if (equippedItemIndex < 0) return;
        Vector3 velocity = transform.forward * Settings.DropItemForwardSpeed;
        CmdDropItemAt(equippedItemIndex, transform.position, velocity, IncrementAndGetCurrentItemUseId(GetEffectivelyEquippedItem()));
    }

    /// <summary>
    /// This runs in place rather than as a Mirror command, so the drop is validated and spawned on
    /// whichever side calls it.
    /// </summary>
    public void CmdDropItemAt(int index, Vector3 position, Vector3 velocity, ItemUseId itemUseId) =>
        UserCode_CmdDropItemAt__Int32__Vector3__Vector3__ItemUseId(index, position, velocity, itemUseId);

    protected void UserCode_CmdDropItemAt__Int32__Vector3__Vector3__ItemUseId(int index, Vector3 position, Vector3 velocity, ItemUseId itemUseId)
    {
        InventorySlot slot = GetEffectiveSlot(index);
        if (slot.itemType == ItemType.None) return;
        float height = Settings.DropItemVerticalOffset;
        Vector3 side = GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxLocalCenter();
        Vector3 point = position + Vector3.up * height + transform.rotation * new Vector3(side.x, 0f, 0f);
        RemoveItemAt(index, false, true);
        CourseManager.ServerSpawnItem(slot.itemType, slot.remainingUses, point, transform.rotation, velocity, Vector3.zero, itemUseId, this);
    }

    // Firearms
    internal Vector3 GetDuelingPistolBarrelEndPosition() => transform.position + Vector3.up * 1.4f + transform.forward * 0.6f;

    private Vector3 GetRailgunBeamOriginPosition() => transform.position + Vector3.up * 1.4f + transform.forward * 0.8f;

    private void ShootFirearm(ItemType itemType, ItemUseId itemUseId, ulong hash)
    {
        Vector3 origin = GetDuelingPistolBarrelEndPosition();
        // The elephant gun's shot leaves up to its max inaccuracy angle off the aim, to a random side.
        Vector3 direction = itemType != ItemType.ElephantGun ? transform.forward
            : Quaternion.AngleAxis(Random.Range(0f, 360f), transform.forward) * Quaternion.AngleAxis(Random.Range(0f, GameManager.ItemSettings.ElephantGunMaxInaccuracyAngle), transform.up) * transform.forward;
        int count = Physics.RaycastNonAlloc(origin, direction, firearmHitBuffer, GameManager.ItemSettings.DuelingPistolMaxShotDistance, -1, QueryTriggerInteraction.Ignore);
        if (TryParseFirearmRaycastResults(firearmHitBuffer, count, PlayerInfo, out RaycastHit hit, out Hittable target))
            VfxManager.PlayDuelingPistolHit(this, new VfxManager.GunShotHitVfxData { hitHittable = target, localHitPoint = target != null ? target.transform.InverseTransformPoint(hit.point) : hit.point, worldHitPoint = hit.point });
        else VfxManager.PlayDuelingPistolMiss(this, direction);
        CmdConsumeUse(hash);
        if (target != null) ProjectileHits.Hit(target, itemType, itemUseId, origin, this);
        // The recoil throws the shooter back against the aim.
        if (itemType == ItemType.ElephantGun && PlayerInfo.Movement != null) PlayerInfo.Movement.TryDive(DiveType.ElephantGun, transform.forward);
    }

    private bool TryParseFirearmRaycastResults(RaycastHit[] buffer, int count, PlayerInfo shooter, out RaycastHit hit, out Hittable target)
    {
        hit = default;
        target = null;
        float best = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            if (buffer[i].collider == null || buffer[i].collider.transform.IsChildOf(shooter.transform) || buffer[i].distance >= best) continue;
            best = buffer[i].distance;
            hit = buffer[i];
            target = buffer[i].collider.GetComponentInParent<Hittable>();
        }
        return best < float.PositiveInfinity;
    }

    // Igniter and switcheroo: the projectile leaves from chest height in front, flying forward.
    private void ShootFireball(ItemUseId itemUseId)
    {
        Fireball fireball = Instantiate(GameManager.ItemSettings.FireballProjectilePrefab, transform.position + Vector3.up * 1.2f + transform.forward * 1.5f, transform.rotation);
        fireball.ServerInitializeSpawn(PlayerInfo);
        fireball.ServerInitialize(PlayerInfo, transform.rotation, transform.forward * 20f, itemUseId);
        NetworkServer.Spawn(fireball.gameObject);
    }

    private void ThrowSwitcheroo(ItemUseId itemUseId)
    {
        GameObject go = new GameObject("Switcheroo projectile");
        go.transform.position = transform.position + Vector3.up * 1.2f + transform.forward * 1.5f;
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>().useGravity = false;
        // Its visuals: a particle system and a trail.
        GameObject visuals = new GameObject("Visuals");
        visuals.transform.SetParent(go.transform, false);
        visuals.AddComponent<ParticleSystem>();
        visuals.AddComponent<TrailRenderer>();
        SwitcherooProjectile projectile = go.AddComponent<SwitcherooProjectile>();
        projectile.ServerInitialize(PlayerInfo, transform.rotation, transform.forward * 40f, itemUseId);
        NetworkServer.Spawn(go);
    }

    // Freeze bomb: thrown forward from chest height; it explodes when its fuse runs out or it meets a hittable.
    private void ThrowFreezeBomb(ItemUseId itemUseId)
    {
        FreezeBomb bomb = Instantiate(GameManager.ItemSettings.FreezeBombBombPrefab, transform.position + Vector3.up * 1.2f + transform.forward * 1.5f, transform.rotation);
        bomb.ServerInitialize(this, itemUseId, transform.forward * 10f + Vector3.up * 4f);
        NetworkServer.Spawn(bomb.gameObject);
    }

    // Thunderstorm: the storm is spawned over the user and strikes around there until it ends.
    private void SpawnThunderstorm(ItemUseId itemUseId)
    {
        Thunderstorm storm = new GameObject("Thunderstorm").AddComponent<Thunderstorm>();
        storm.transform.position = transform.position;
        storm.ServerInitialize(this, itemUseId);
        NetworkServer.Spawn(storm.gameObject);
    }

    // Railgun: charges for the charge duration, then shoots along the aim; the use is spent once shot.
    private IEnumerator ChargeRailgunRoutine(int slotIndex, ulong hash)
    {
        float chargeDuration = GameManager.ItemSettings.RailgunChargeDuration;
        if (chargeDuration > 0f) yield return new WaitForSeconds(chargeDuration);
        PlayRailgunShotEffects(new ItemAimPoint { worldPoint = GetRailgunBeamOriginPosition() + transform.forward * GameManager.ItemSettings.RailgunMaxShotDistance });
        CmdConsumeUse(hash);
        DecrementUseFromSlotAt(slotIndex);
    }

    private void PlayRailgunShotEffects(ItemAimPoint aim) => PlayRailgunShotEffectsInternal(aim);

    private void PlayRailgunShotEffectsInternal(ItemAimPoint aim)
    {
        RailgunShootVfx vfx = GetComponentInChildren<RailgunShootVfx>(true);
        if (vfx != null) vfx.SetPoints(GetRailgunBeamOriginPosition(), aim.GetEffectiveWorldPoint());
    }

    // Electromagnet and burger
    private void ConsumeEquippedUse(ulong hash)
    {
        CmdConsumeUse(hash);
        DecrementUseFromSlotAt(equippedItemIndex);
    }

    private IEnumerator ActivateElectromagnetRoutine()
    {
        yield return null;
        if (GetEffectivelyEquippedItem() != ItemType.ElectroMagnet) yield break;
        ulong hash = GetEquippedItemUseHash();
        ItemUseId itemUseId = IncrementAndGetCurrentItemUseId(ItemType.ElectroMagnet);
        PlayerInfo.LocalPlayerActivateElectromagnetShield(itemUseId);
        ConsumeEquippedUse(hash);
    }

    private IEnumerator EatJumboBurgerRoutine()
    {
        SetCurrentItemUse(ItemUseType.EatJumboBurger);
        PlayJumboBurgerEatStartEffectsForAllClients();
        ItemSettings settings = GameManager.ItemSettings;
        for (float t = 0f; t < settings.JumboBurgerEffectStartTime; t += Time.deltaTime) yield return null;
        ApplyEffect();
        CancelItemUse();

        void PlayJumboBurgerEatStartEffectsForAllClients()
        {
            if (PlayerInfo.AnimatorIo != null) PlayerInfo.AnimatorIo.SetEquippedItem(ItemType.JumboBurger);
        }

        void ApplyEffect()
        {
            if (GetEffectivelyEquippedItem() != ItemType.JumboBurger) return;
            ulong hash = GetEquippedItemUseHash();
            ItemUseId itemUseId = IncrementAndGetCurrentItemUseId(ItemType.JumboBurger);
            PlayerInfo.LocalPlayerActivateJumboBurgerGiantForm(itemUseId);
            ConsumeEquippedUse(hash);
        }
    }

    // Thunderstorm spirit
    private void InformNetworkedHasThunderstormSpiritChanged(bool hadSpirit, bool hasSpirit)
    {
        if (hasSpirit && thunderstormSpiritVfx == null)
        {
            thunderstormSpiritVfx = VfxPersistentData.GetUnusedThunderstormSpirit();
            if (thunderstormSpiritVfx != null) thunderstormSpiritVfx.transform.SetParent(transform, false);
        }
        else if (!hasSpirit && thunderstormSpiritVfx != null)
        {
            thunderstormSpiritVfx.gameObject.SetActive(false);
            thunderstormSpiritVfx = null;
        }
    }

    /// <summary>
    /// The setter stores the value and calls the hook on every change, on any side. It marks
    /// nothing dirty, so it never sends the change to other clients as a Mirror SyncVar setter
    /// would.
    /// </summary>
    public bool NetworknetworkedHasThunderstormSpirit
    {
        get => networkedHasThunderstormSpirit;
        set { bool old = networkedHasThunderstormSpirit; networkedHasThunderstormSpirit = value; if (old != value) InformNetworkedHasThunderstormSpiritChanged(old, value); }
    }
}
