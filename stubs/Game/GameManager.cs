// Stand-in for the game: GameManager (the game's settings assets, its camera and the local and remote players), GameLayerSettings and GameAudioSettings.
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class GameLayerSettings : ScriptableObject
{
    public LayerMask BallGroundableMask = ~(1 << 8); // not the players' layer: a ball is grounded on the course, not on a golfer
    public LayerMask PlayerGroundableMask = ~0;
    public LayerMask GolfCartGroundMask = ~0;
    public LayerMask GolfCartsMask = ~0;
    public LayerMask GunHittablesMask = ~0;
    public LayerMask RailgunAimablesMask = ~0;
    public LayerMask FreezeBombHittablesMask = ~0;
    public LayerMask LandmineDetectableMask = 1 << 8 | 1 << 9 | 1 << 10 | 1 << 11; // players, balls, carts; not the ground
    public LayerMask PlayerOcclusionMask = ~0;
    public LayerMask PlayersMask = 1 << 8;
    public LayerMask BallMask = 1 << 9;
    public int StationaryBallLayer = 9;
    public int DynamicBallLayer = 10;
}

public class GameAudioSettings : ScriptableObject
{
    public EventReference FinishedWhistleEvent;
    public EventReference OrbitalLaserAnticipationEvent;
    public EventReference OrbitalLaserExplosionEvent;
    public EventReference ThunderstormLightningStrikeEvent;
}

public class GameManager : SingletonBehaviour<GameManager>
{
    [SerializeField] Camera mainCamera;
    [SerializeField] ItemSettings itemSettings;
    [SerializeField] ItemCollection allItems;
    [SerializeField] GolfSettings golfSettings;
    [SerializeField] GolfBallSettings golfBallSettings;
    [SerializeField] GolfCartSettings golfCartSettings;
    [SerializeField] GameLayerSettings layerSettings;
    [SerializeField] GameAudioSettings audioSettings;
    [SerializeField] PlayerMovementSettings playerMovementSettings;
    [SerializeField] PlayerInventorySettings playerInventorySettings;

    static readonly Dictionary<System.Type, ScriptableObject> fallbacks = new Dictionary<System.Type, ScriptableObject>();
    static readonly List<PlayerInfo> remotePlayers = new List<PlayerInfo>();
    static readonly Dictionary<int, PlayerInfo> remotePlayerPerConnectionId = new Dictionary<int, PlayerInfo>();
    static PlayerInfo localPlayerInfo;
    static int playersScannedFrame = -1;

    // Settings made for a manager without assets go with it.
    protected override void OnDestroy() { base.OnDestroy(); fallbacks.Clear(); }

    static T Settings<T>(T assigned) where T : ScriptableObject
    {
        if (assigned != null) return assigned;
        if (!fallbacks.TryGetValue(typeof(T), out ScriptableObject fallback) || fallback == null)
            fallbacks[typeof(T)] = fallback = ScriptableObject.CreateInstance<T>();
        return (T)fallback;
    }

    public static ItemSettings ItemSettings => Settings(HasInstance ? Instance.itemSettings : null);
    public static ItemCollection AllItems => Settings(HasInstance ? Instance.allItems : null);
    public static GolfSettings GolfSettings => Settings(HasInstance ? Instance.golfSettings : null);
    public static GolfBallSettings GolfBallSettings => Settings(HasInstance ? Instance.golfBallSettings : null);
    public static GolfCartSettings GolfCartSettings => Settings(HasInstance ? Instance.golfCartSettings : null);
    public static GameLayerSettings LayerSettings => Settings(HasInstance ? Instance.layerSettings : null);
    public static GameAudioSettings AudioSettings => Settings(HasInstance ? Instance.audioSettings : null);
    public static PlayerMovementSettings PlayerMovementSettings => Settings(HasInstance ? Instance.playerMovementSettings : null);
    public static PlayerInventorySettings PlayerInventorySettings => Settings(HasInstance ? Instance.playerInventorySettings : null);

    public static Camera Camera
    {
        get => HasInstance ? Instance.mainCamera : null;
        set { if (HasInstance) Instance.mainCamera = value; }
    }

    static void ScanPlayers()
    {
        if (playersScannedFrame == Time.frameCount && localPlayerInfo != null) return;
        playersScannedFrame = Time.frameCount;
        localPlayerInfo = null;
        remotePlayers.Clear();
        remotePlayerPerConnectionId.Clear();
        foreach (PlayerInfo player in Object.FindObjectsByType<PlayerInfo>(FindObjectsSortMode.None))
        {
            if (player.isLocalPlayer) { localPlayerInfo = player; continue; }
            remotePlayers.Add(player);
            if (player.connectionToClient != null) remotePlayerPerConnectionId[player.connectionToClient.connectionId] = player;
        }
    }

    public static PlayerInfo LocalPlayerInfo { get { ScanPlayers(); return localPlayerInfo; } }
    public static PlayerMovement LocalPlayerMovement => LocalPlayerInfo != null ? LocalPlayerInfo.Movement : null;
    public static PlayerGolfer LocalPlayerAsGolfer => LocalPlayerInfo != null ? LocalPlayerInfo.AsGolfer : null;
    public static List<PlayerInfo> RemotePlayers { get { ScanPlayers(); return remotePlayers; } }
    public static Dictionary<int, PlayerInfo> RemotePlayerPerConnectionId { get { ScanPlayers(); return remotePlayerPerConnectionId; } }

    public static bool TryFindPlayerByGuid(ulong guid, out PlayerInfo player)
    {
        ScanPlayers();
        if (localPlayerInfo != null && localPlayerInfo.PlayerId != null && localPlayerInfo.PlayerId.Guid == guid) { player = localPlayerInfo; return true; }
        foreach (PlayerInfo remote in remotePlayers)
            if (remote != null && remote.PlayerId != null && remote.PlayerId.Guid == guid) { player = remote; return true; }
        player = null;
        return false;
    }
}
