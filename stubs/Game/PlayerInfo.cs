// Stand-in for the game: PlayerInfo (a golfer's hub: components, cart seat, item forms such as shield, giant and smoke) and PlayerSpectator, PlayerCosmetics.
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PlayerSpectator : MonoBehaviour
{
    public bool IsSpectating { get; set; }
}

public class PlayerCosmetics : NetworkBehaviour
{
    public struct CosmeticKey
    {
        public string metadataKey;
        public sbyte variationIndex;
    }

    [SyncVar] private CosmeticKey? golfBallCosmeticKey;
    public CosmeticKey? NetworkgolfBallCosmeticKey { get => golfBallCosmeticKey; set => golfBallCosmeticKey = value; }
    public PlayerCosmeticsSwitcher Switcher => GetComponentInChildren<PlayerCosmeticsSwitcher>(true);
}

public class PlayerInfo : NetworkBehaviour
{
    public static readonly Dictionary<ulong, PlayerInfo> playerInfoPerPlayerGuid = new Dictionary<ulong, PlayerInfo>();

    private Entity asEntity;
    private PlayerMovement movement;
    private PlayerInventory inventory;
    private PlayerGolfer asGolfer;
    private PlayerId playerId;
    private PlayerSpectator asSpectator;
    private PlayerAnimatorIo animatorIo;
    private PlayerVfx vfx;
    private PlayerCosmetics cosmetics;
    private GolfCartSeat activeGolfCartSeat;
    private GolfCartExitType pendingExitType;
    private PoolableParticleSystem electromagnetShieldVfx;
    private SphereCollider electromagnetShieldCollider;
    [SyncVar(hook = nameof(OnIsElectromagnetShieldActiveChanged))] private bool isElectromagnetShieldActive;
    [SyncVar] private ItemUseId electromagnetShieldItemUseId;
    private double electromagnetShieldEndTimestamp;
    [SyncVar(hook = nameof(OnIsInJumboBurgerGiantFormChanged))] private bool isInJumboBurgerGiantForm;
    [SyncVar] private float jumboBurgerGiantFormRemainingTime;
    [SyncVar] private ItemUseId jumboBurgerGiantFormItemUseId;
    [SyncVar] private bool isSmokeBombInvisibilityActive;
    [SyncVar] private ItemUseId smokeBombItemUseId;
    [SyncVar] private int networkedEquippedItemIndex = -1;
    [SyncVar] private bool networkedIsAimingSwing;
    private float flashCameraBlindness;
    private Coroutine flashCameraBlindnessRoutine;

    public Transform BonesParent;
    public Transform HeadBone;
    public EquipmentSwitcher LeftHandEquipmentSwitcher;
    public EquipmentSwitcher RightHandEquipmentSwitcher;
    public Team Team;

    T Find<T>(ref T cache) where T : Component { if (cache == null) cache = GetComponentInChildren<T>(true); return cache; }

    public Entity AsEntity => Find(ref asEntity);
    public Hittable AsHittable => AsEntity != null ? AsEntity.AsHittable : null;
    public PlayerMovement Movement => Find(ref movement);
    public PlayerInventory Inventory => Find(ref inventory);
    public PlayerGolfer AsGolfer => Find(ref asGolfer);
    public PlayerId PlayerId => Find(ref playerId);
    public PlayerSpectator AsSpectator => Find(ref asSpectator);
    public PlayerAnimatorIo AnimatorIo => Find(ref animatorIo);
    public PlayerVfx Vfx => Find(ref vfx);
    public PlayerCosmetics Cosmetics => Find(ref cosmetics);
    public GolfCartSeat ActiveGolfCartSeat => activeGolfCartSeat;
    public SphereCollider ElectromagnetShieldCollider => electromagnetShieldCollider;
    public bool IsElectromagnetShieldActive => isElectromagnetShieldActive;
    public ItemUseId ElectromagnetShieldItemUseId => electromagnetShieldItemUseId;
    public bool IsInJumboBurgerGiantForm => isInJumboBurgerGiantForm;
    public ItemUseId JumboBurgerGiantFormItemUseId => jumboBurgerGiantFormItemUseId;
    public bool IsSmokeBombInvisibilityActive => isSmokeBombInvisibilityActive;
    public ItemUseId SmokeBombItemUseId => smokeBombItemUseId;
    public int NetworkedEquippedItemIndex => networkedEquippedItemIndex;
    public bool NetworkedIsAimingSwing => networkedIsAimingSwing;
    public float FlashCameraBlindness => flashCameraBlindness;

    public bool NetworkisElectromagnetShieldActive
    {
        get => isElectromagnetShieldActive;
        set { bool old = isElectromagnetShieldActive; isElectromagnetShieldActive = value; if (old != value) OnIsElectromagnetShieldActiveChanged(old, value); }
    }
    public bool NetworkisInJumboBurgerGiantForm
    {
        get => isInJumboBurgerGiantForm;
        set { bool old = isInJumboBurgerGiantForm; isInJumboBurgerGiantForm = value; if (old != value) OnIsInJumboBurgerGiantFormChanged(old, value); }
    }
    public float NetworkjumboBurgerGiantFormRemainingTime { get => jumboBurgerGiantFormRemainingTime; set => jumboBurgerGiantFormRemainingTime = value; }
    public int NetworknetworkedEquippedItemIndex { get => networkedEquippedItemIndex; set => networkedEquippedItemIndex = value; }
    public bool NetworknetworkedIsAimingSwing { get => networkedIsAimingSwing; set => networkedIsAimingSwing = value; }

    private void Awake()
    {
        if (BonesParent == null)
        {
            BonesParent = new GameObject("Bones").transform;
            BonesParent.SetParent(transform, false);
        }
        if (HeadBone == null)
        {
            HeadBone = new GameObject("Head").transform;
            HeadBone.SetParent(BonesParent, false);
            HeadBone.localPosition = Vector3.up * 1.7f;
        }
        GameObject shield = new GameObject("Electromagnet Shield");
        shield.transform.SetParent(transform, false);
        electromagnetShieldCollider = shield.AddComponent<SphereCollider>();
        electromagnetShieldCollider.radius = 1.5f;
        electromagnetShieldCollider.isTrigger = true;
        shield.SetActive(false);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (PlayerId != null) playerInfoPerPlayerGuid[PlayerId.Guid] = this;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (PlayerId != null) playerInfoPerPlayerGuid[PlayerId.Guid] = this;
        if (LeftHandEquipmentSwitcher != null) LeftHandEquipmentSwitcher.Initialize(this);
        if (RightHandEquipmentSwitcher != null) RightHandEquipmentSwitcher.Initialize(this);
    }

    private void OnDestroy()
    {
        if (PlayerId != null && playerInfoPerPlayerGuid.TryGetValue(PlayerId.Guid, out PlayerInfo info) && info == this) playerInfoPerPlayerGuid.Remove(PlayerId.Guid);
    }

    private void Update()
    {
        if (!isServer) return;
        if (isInJumboBurgerGiantForm)
        {
            NetworkjumboBurgerGiantFormRemainingTime = jumboBurgerGiantFormRemainingTime - Time.deltaTime;
            if (jumboBurgerGiantFormRemainingTime <= 0f) NetworkisInJumboBurgerGiantForm = false;
        }
        if (isElectromagnetShieldActive && Time.timeAsDouble >= electromagnetShieldEndTimestamp) NetworkisElectromagnetShieldActive = false;
    }

    public bool IsTeammateOf(PlayerInfo other) => other != null && other != this && Team != Team.None && other.Team == Team;

    // Golf cart seat
    public bool CanEnterGolfCart()
    {
        if (isInJumboBurgerGiantForm) return false;
        return !activeGolfCartSeat.IsValid() && Movement != null && !Movement.IsKnockedOutOrRecovering && !Movement.IsRespawningOrDrowning;
    }

    public void SetActiveGolfCartSeat(GolfCartSeat seat)
    {
        GolfCartSeat previous = activeGolfCartSeat;
        activeGolfCartSeat = seat;
        OnActiveGolfCartSeatChanged(previous, seat);
    }

    private void OnActiveGolfCartSeatChanged(GolfCartSeat previousSeat, GolfCartSeat currentSeat)
    {
        Rigidbody body = AsEntity != null ? AsEntity.Rigidbody : null;
        if (body != null) body.isKinematic = currentSeat.IsValid();
        if (previousSeat.IsValid() && !currentSeat.IsValid() && isLocalPlayer && Movement != null)
            Movement.InformLocalPlayerExitedGolfCart(previousSeat, pendingExitType);
        pendingExitType = GolfCartExitType.Default;
    }

    public void ExitGolfCart(GolfCartExitType exitType = GolfCartExitType.Default)
    {
        GolfCartSeat seat = activeGolfCartSeat;
        if (!seat.IsValid()) return;
        if (isServer && seat.golfCart != null) seat.golfCart.OnServerPassengerLeftSeat(this);
        if (seat.golfCart != null) transform.position = seat.golfCart.transform.position + seat.golfCart.transform.right * -1.5f + Vector3.up * 0.5f;
        pendingExitType = exitType;
        SetActiveGolfCartSeat(default);
    }

    // Equipped item (mirrors the inventory for remote clients)
    public void SetEquippedItem(ItemType itemType)
    {
        if (RightHandEquipmentSwitcher != null) RightHandEquipmentSwitcher.SetEquipment(itemType == ItemType.None ? EquipmentType.GOLF_CLUB : itemType == ItemType.Landmine ? EquipmentType.Landmine : EquipmentType.None);
    }

    // Electromagnet shield
    public void LocalPlayerActivateElectromagnetShield(ItemUseId itemUseId)
    {
        LocalPlayerCancelSmokeBombInvisibility();
        CmdActivateElectromagnetShield(itemUseId);
    }

    /// <summary>
    /// In this stub the command body runs at once on the calling instance. A Mirror command would
    /// instead send the call to the server and run it there. The other Cmd methods below work the
    /// same way.
    /// </summary>
    public void CmdActivateElectromagnetShield(ItemUseId itemUseId) => UserCode_CmdActivateElectromagnetShield__ItemUseId(itemUseId);

    protected void UserCode_CmdActivateElectromagnetShield__ItemUseId(ItemUseId itemUseId)
    {
        electromagnetShieldItemUseId = itemUseId;
        electromagnetShieldEndTimestamp = Time.timeAsDouble + GameManager.ItemSettings.ElectromagnetShieldDuration;
        NetworkisElectromagnetShieldActive = true;
    }

    private void OnIsElectromagnetShieldActiveChanged(bool wasActive, bool isActive)
    {
        electromagnetShieldCollider.gameObject.SetActive(isActive);
        if (isActive)
        {
            if (VfxPersistentData.TryGetPooledVfx(VfxType.ElectromagnetShield, out electromagnetShieldVfx))
            {
                electromagnetShieldVfx.transform.SetParent(transform, false);
                electromagnetShieldVfx.Play(false);
            }
        }
        else if (electromagnetShieldVfx != null)
        {
            electromagnetShieldVfx.ReturnToPool();
            electromagnetShieldVfx = null;
        }
    }

    public void PlayElectromagnetShieldHit(Vector3 worldPoint)
    {
        PlayElectromagnetShieldHitInternal(worldPoint);
    }

    private void PlayElectromagnetShieldHitInternal(Vector3 worldPoint)
    {
        if (!isElectromagnetShieldActive) return;
        PlayHit(worldPoint);

        void PlayHit(Vector3 point)
        {
            if (!VfxPersistentData.TryGetPooledVfx(VfxType.ElectromagnetShieldHit, out PoolableParticleSystem hit)) return;
            hit.transform.position = point;
            hit.transform.SetParent(electromagnetShieldCollider.transform, true);
            hit.Play(true);
        }
    }

    // Jumbo burger giant form
    public void LocalPlayerActivateJumboBurgerGiantForm(ItemUseId itemUseId)
    {
        LocalPlayerCancelSmokeBombInvisibility();
        CmdActivateJumboBurgerGiantForm(itemUseId);
    }

    public void CmdActivateJumboBurgerGiantForm(ItemUseId itemUseId) => UserCode_CmdActivateJumboBurgerGiantForm__ItemUseId(itemUseId);

    protected void UserCode_CmdActivateJumboBurgerGiantForm__ItemUseId(ItemUseId itemUseId)
    {
        jumboBurgerGiantFormItemUseId = itemUseId;
        NetworkjumboBurgerGiantFormRemainingTime = GameManager.ItemSettings.JumboBurgerGiantFormDuration;
        if (ActiveGolfCartSeat.IsValid()) ExitGolfCart(GolfCartExitType.Default);
        NetworkisInJumboBurgerGiantForm = true;
    }

    public void LocalPlayerCancelJumboBurgerGiantForm(bool playEffects) => CmdCancelJumboBurgerGiantForm(playEffects);

    public void CmdCancelJumboBurgerGiantForm(bool playEffects) => UserCode_CmdCancelJumboBurgerGiantForm__Boolean(playEffects);

    protected void UserCode_CmdCancelJumboBurgerGiantForm__Boolean(bool playEffects)
    {
        NetworkjumboBurgerGiantFormRemainingTime = 0f;
        NetworkisInJumboBurgerGiantForm = false;
    }

    private void OnIsInJumboBurgerGiantFormChanged(bool wasGiant, bool isGiant)
    {
        if (Inventory != null) Inventory.InformIsInJumboBurgerGiantFormChanged();
    }

    // Smoke bomb invisibility
    public void LocalPlayerActivateSmokeBombInvisibility(ItemUseId itemUseId) => CmdSetSmokeBombInvisibility(true, itemUseId);

    public void LocalPlayerCancelSmokeBombInvisibility()
    {
        if (isSmokeBombInvisibilityActive) CmdSetSmokeBombInvisibility(false, smokeBombItemUseId);
    }

    public void CmdSetSmokeBombInvisibility(bool active, ItemUseId itemUseId) => UserCode_CmdSetSmokeBombInvisibility__Boolean__ItemUseId(active, itemUseId);

    protected void UserCode_CmdSetSmokeBombInvisibility__Boolean__ItemUseId(bool active, ItemUseId itemUseId)
    {
        isSmokeBombInvisibilityActive = active;
        smokeBombItemUseId = itemUseId;
        if (PlayerId != null) PlayerId.InformIsSmokeBombInvisibilityActiveChanged();
        if (Vfx != null) Vfx.UpdateInvisibilityVfxType();
    }

    public bool CanDetectSmokeBombInvisiblePlayer(PlayerInfo other) => other == null || other == this || IsTeammateOf(other);

    // Airhorn
    public void RpcInformOfBlownAirhorn(PlayerInventory airhornUser) => UserCode_RpcInformOfBlownAirhorn__PlayerInventory(airhornUser);

    protected void UserCode_RpcInformOfBlownAirhorn__PlayerInventory(PlayerInventory airhornUser)
    {
        if (AsGolfer != null) AsGolfer.TryReactToBlownAirhorn(airhornUser);
    }

    // Flash camera
    public void ServerInformPlayerOfFlashCameraHit(PlayerInventory flasherInventory, Vector3 flashPosition)
    {
        PlayerInfo flasher = flasherInventory != null ? flasherInventory.PlayerInfo : null;
        float range = GameManager.ItemSettings.FlashCameraMaxRange;
        float distance = Vector3.Distance(flashPosition, transform.position);
        if (distance > range) return;
        RpcInformOfFlashCameraHit(range > 0f ? distance / range : 0f);
    }

    public void RpcInformOfFlashCameraHit(float normalizedDistance) => UserCode_RpcInformOfFlashCameraHit__Single(normalizedDistance);

    protected void UserCode_RpcInformOfFlashCameraHit__Single(float normalizedDistance)
    {
        if (!isLocalPlayer) return;
        LocalPlayerCancelSmokeBombInvisibility();
        if (flashCameraBlindnessRoutine != null) StopCoroutine(flashCameraBlindnessRoutine);
        flashCameraBlindnessRoutine = StartCoroutine(FlashCameraBlindnessRoutine(1f - 0.5f * Mathf.Clamp01(normalizedDistance)));

        IEnumerator FlashCameraBlindnessRoutine(float intensity)
        {
            ItemSettings settings = GameManager.ItemSettings;
            float full = settings.FlashCameraFullBlindnessDuration;
            flashCameraBlindness = intensity;
            for (float t = 0f; t < full; t += Time.deltaTime) yield return null;
            float fade = settings.FlashCameraBlindnessFadeOutDuration;
            for (float t = 0f; t < fade; t += Time.deltaTime)
            {
                flashCameraBlindness = intensity * (1f - t / fade);
                yield return null;
            }
            flashCameraBlindness = 0f;
            flashCameraBlindnessRoutine = null;
        }
    }

    // Text pop-ups above the head
    private void PopUpText(string text, bool isNegative) => PopUpInternal(text, isNegative);

    private void PopUpInternal(string text, bool isNegative)
    {
        if (!CanPopUp()) return;
        TextPopupUi popup = TextPopupManager.GetUnusedPopup();
        if (popup == null) return;
        popup.Text = text;
        popup.transform.position = HeadBone.position + Vector3.up * 0.5f;

        bool CanPopUp() => HeadBone != null && Movement != null && Movement.IsVisible && !isSmokeBombInvisibilityActive;
    }
}
