// Stand-in for the game: player-side components (PlayerId name and guid, PlayerAnimatorIo, PlayerVfx, PlayerInput, PlayerShaderDataManager, cosmetics switchers).
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class PlayerId : NetworkBehaviour
{
    [SyncVar] private ulong guid;
    [SyncVar] private string playerName = "Golfer";
    private PlayerInfo playerInfo;
    private bool isNameTagEnabled;

    public ulong Guid => guid;
    /// <summary>
    /// The setter here only assigns the field. Nothing marks the change for sending to clients, as
    /// a change to a Mirror SyncVar would be.
    /// </summary>
    public ulong Networkguid { get => guid; set => guid = value; }
    public string PlayerName => playerName;
    public string NetworkplayerName { get => playerName; set => playerName = value; }
    public string PlayerNameNoRichText => System.Text.RegularExpressions.Regex.Replace(playerName ?? string.Empty, "<.*?>", string.Empty);
    public PlayerInfo PlayerInfo => playerInfo != null ? playerInfo : (playerInfo = GetComponent<PlayerInfo>());
    public bool IsNameTagEnabled => isNameTagEnabled;

    public void InformIsSmokeBombInvisibilityActiveChanged() => UpdateNameTagEnabled();

    public void UpdateNameTagEnabled()
    {
        isNameTagEnabled = ShouldBeEnabled();

        bool ShouldBeEnabled() => !isLocalPlayer && PlayerInfo != null && (!PlayerInfo.IsSmokeBombInvisibilityActive || GameManager.LocalPlayerInfo == null || GameManager.LocalPlayerInfo.CanDetectSmokeBombInvisiblePlayer(PlayerInfo));
    }
}

public class PlayerAnimatorIo : MonoBehaviour
{
    private PlayerInfo playerInfo;
    private Vector3 localVelocity;
    private ItemType equippedItem;
    private bool isUpperBodyLayerEnabled;

    private void Awake() => playerInfo = GetComponentInParent<PlayerInfo>();

    private void Update()
    {
        if (playerInfo != null && playerInfo.Movement != null) SetLocalVelocity(transform.InverseTransformDirection(playerInfo.Movement.Velocity));
        LocalPlayerUpdateUpperBodyLayerEnabled();
    }

    public void SetLocalVelocity(Vector3 velocity) => localVelocity = velocity;

    public void SetEquippedItem(ItemType itemType) => equippedItem = itemType;

    private void LocalPlayerUpdateUpperBodyLayerEnabled()
    {
        isUpperBodyLayerEnabled = ShouldUpperBodyLayerBeEnabled();

        bool ShouldUpperBodyLayerBeEnabled() => equippedItem != ItemType.None && playerInfo != null && !playerInfo.Movement.IsKnockedOut;
    }
}

public class PlayerVfx : MonoBehaviour
{
    public enum InvisibilityVfxType { None, Transparent, Hidden }

    private PlayerInfo playerInfo;
    public InvisibilityVfxType CurrentInvisibilityVfxType { get; private set; }

    private void Awake() => playerInfo = GetComponentInParent<PlayerInfo>();

    public void SetProgress(float progress) { }

    public void UpdateInvisibilityVfxType()
    {
        PlayerInfo local = GameManager.LocalPlayerInfo;
        if (playerInfo == null || !playerInfo.IsSmokeBombInvisibilityActive) CurrentInvisibilityVfxType = InvisibilityVfxType.None;
        else if (local != null && local.CanDetectSmokeBombInvisiblePlayer(playerInfo)) CurrentInvisibilityVfxType = InvisibilityVfxType.Transparent;
        else CurrentInvisibilityVfxType = InvisibilityVfxType.Hidden;
    }
}

public class PlayerInput : MonoBehaviour
{
    private PlayerInfo playerInfo;
    private readonly GameControls controls = new GameControls();
    public readonly UnityEngine.InputSystem.InputAction MoveAction = new UnityEngine.InputSystem.InputAction("Move");
    public readonly UnityEngine.InputSystem.InputAction LookAction = new UnityEngine.InputSystem.InputAction("Look");
    public readonly UnityEngine.InputSystem.InputAction SteerAction = new UnityEngine.InputSystem.InputAction("Steer");

    private void Awake() => playerInfo = GetComponentInParent<PlayerInfo>();

    private void Update()
    {
        if (playerInfo == null || !playerInfo.isLocalPlayer) return;
        if (playerInfo.ActiveGolfCartSeat.IsValid()) UpdateGolfCartMovementInput();
        else UpdateMovementInput();
        UpdateCameraInput();

        void UpdateMovementInput() => playerInfo.Movement.MoveInput = MoveAction.ReadValue<Vector2>();

        void UpdateCameraInput()
        {
            Vector2 look = LookAction.ReadValue<Vector2>();
            playerInfo.transform.rotation *= Quaternion.Euler(0f, look.x, 0f);
        }

        void UpdateGolfCartMovementInput()
        {
            GameControls.GolfCartDriverActions actions = controls.GolfCartDriver;
            GolfCartMovement movement = playerInfo.ActiveGolfCartSeat.golfCart.Movement;
            movement.SetForwardInput(Mathf.RoundToInt(actions.Accelerate.ReadValue<float>() - actions.Brake.ReadValue<float>()));
            movement.SetSteering(SteerAction.ReadValue<float>());
        }
    }

    private bool GolfCartJump()
    {
        GolfCartInfo cart = playerInfo != null ? playerInfo.ActiveGolfCartSeat.golfCart : null;
        if (cart == null || !playerInfo.ActiveGolfCartSeat.IsDriver()) return false;
        if (cart.Movement.IsJumping || cart.Movement.GetGroundedWheelCount() == 0) return false;
        cart.Movement.Jump();
        return true;
    }
}

public class PlayerShaderDataManager : MonoBehaviour
{
    public static readonly Vector4[] PlayerPositions = new Vector4[16];

    private void Update()
    {
        PlayerInfo local;
        Vector4 first;
        int count;
        Vector3 position;
        Vector4 entry;
        PlayerInfo other;
        local = GameManager.LocalPlayerInfo;
        position = local != null ? local.transform.position : Vector3.zero;
        first = new Vector4(position.x, position.y, position.z, local != null ? 1f : 0f);
        PlayerPositions[0] = first;
        count = 1;
        foreach (PlayerInfo remote in GameManager.RemotePlayers)
        {
            other = remote;
            if (other == null || count >= PlayerPositions.Length) continue;
            position = other.transform.position;
            entry = new Vector4(position.x, position.y, position.z, 1f);
            PlayerPositions[count++] = entry;
        }
    }
}

public class PlayerCosmeticsSwitcher : MonoBehaviour
{
    private SkinnedMeshRenderer headRenderer;
    public Team team;

    private void Awake() => headRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);

    public Team GetEffectiveTeam() => team;
}

public static class PlayerCosmeticsMetadata
{
    public enum Category { head, body, gameObject }
}

public class PlayerCosmeticsObjectSwitcher : MonoBehaviour
{
    public PlayerCosmetics.CosmeticKey? CurrentKey { get; private set; }

    public UniTask OverrideModel(PlayerCosmetics.CosmeticKey? key, PlayerCosmeticsSwitcher switcher, PlayerCosmeticsMetadata.Category category, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested) CurrentKey = key;
        return default;
    }
}

public enum Team
{
    None = 0,
    Red,
    Blue,
}
