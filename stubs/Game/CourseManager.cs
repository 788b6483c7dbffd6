// Stand-in for the game: CourseManager (the running course: match state, countdown, per-player scores, item spawns, knockouts and eliminations).
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class CourseManager : SingletonNetworkBehaviour<CourseManager>
{
    public struct PlayerState
    {
        public ulong playerGuid;
        public int joinIndex;
        public int courseScore;
        public int matchScore;
        public int courseStrokes;
        public int knockouts;
        public bool isConnected;
        public bool isInSpectatorMode;
    }

    static readonly SyncList<PlayerState> playerStates = new SyncList<PlayerState>();
    static readonly HashSet<GolfBall> overtimeActiveBalls = new HashSet<GolfBall>();
    static int currentHoleGlobalIndex;

    [SerializeField] float holeDuration = 300f;
    float countdownRemainingTime;
    [SyncVar] MatchState matchState;

    public static SyncList<PlayerState> PlayerStates => playerStates;
    public static HashSet<GolfBall> OvertimeActiveBalls => overtimeActiveBalls;
    public static int CurrentHoleGlobalIndex => currentHoleGlobalIndex;
    public static MatchState MatchState => HasInstance ? Instance.matchState : MatchState.None;
    public float CountdownRemainingTime => countdownRemainingTime;

    public MatchState NetworkmatchState { get => matchState; set => matchState = value; }

    public override void OnStartServer() => StartCourseInternal();
    public override void OnStopServer() => EndCourseInternal();

    void StartCourseInternal()
    {
        overtimeActiveBalls.Clear();
        countdownRemainingTime = holeDuration;
        NetworkmatchState = MatchState.HoleInProgress;
    }

    void EndCourseInternal()
    {
        overtimeActiveBalls.Clear();
        NetworkmatchState = MatchState.None;
    }

    public void ServerStartNextHole()
    {
        // Each golfer's inventory is kept for the next hole.
        ServerPersistentCourseData.ServerWritePlayerInventories();
        currentHoleGlobalIndex++;
        StartCourseInternal();
    }

    void Update()
    {
        if (!isServer || matchState != MatchState.HoleInProgress) return;
        countdownRemainingTime -= Time.deltaTime;
        if (countdownRemainingTime <= 0f) NetworkmatchState = MatchState.ShowLeaderboard;
    }

    public static void ServerAddPlayer(PlayerInfo player)
    {
        if (player == null || player.PlayerId == null || TryGetPlayerState(player.PlayerId.Guid, out _)) return;
        playerStates.Add(new PlayerState { playerGuid = player.PlayerId.Guid, joinIndex = playerStates.Count, isConnected = true });
    }

    public static bool TryGetPlayerState(ulong guid, out PlayerState state)
    {
        foreach (PlayerState candidate in playerStates)
            if (candidate.playerGuid == guid) { state = candidate; return true; }
        state = default;
        return false;
    }

    public static bool TryGetPlayerState(PlayerInfo player, out PlayerState state)
    {
        state = default;
        return player != null && player.PlayerId != null && TryGetPlayerState(player.PlayerId.Guid, out state);
    }

    static void ModifyPlayerState(ulong guid, System.Func<PlayerState, PlayerState> change)
    {
        for (int i = 0; i < playerStates.Count; i++)
            if (playerStates[i].playerGuid == guid) { playerStates[i] = change(playerStates[i]); return; }
    }

    public static void AddPenaltyStroke(PlayerGolfer golfer, bool informPlayer)
    {
        if (golfer == null || golfer.PlayerInfo == null || golfer.PlayerInfo.PlayerId == null) return;
        ModifyPlayerState(golfer.PlayerInfo.PlayerId.Guid, s => { s.courseStrokes++; return s; });
    }

    public static void ServerInformBallEnteredHole(GolfBall ball, GolfHole hole)
    {
        overtimeActiveBalls.Remove(ball);
        PlayerGolfer owner = ball != null ? ball.Owner : null;
        if (owner == null || owner.PlayerInfo == null || owner.PlayerInfo.PlayerId == null) return;
        ModifyPlayerState(owner.PlayerInfo.PlayerId.Guid, s => { s.courseScore += 10; s.matchScore += 10; return s; });
    }

    public static void InformPlayerKnockedOut(PlayerMovement victim, PlayerInfo responsiblePlayer, KnockoutType knockoutType, bool isNewKnockout, ItemUseId itemUseId)
    {
        if (HasInstance) Instance.InformPlayerKnockedOutInternal(victim, responsiblePlayer, knockoutType, isNewKnockout, itemUseId);
    }

    void InformPlayerKnockedOutInternal(PlayerMovement victim, PlayerInfo responsiblePlayer, KnockoutType knockoutType, bool isNewKnockout, ItemUseId itemUseId)
    {
        if (!isNewKnockout || responsiblePlayer == null || victim == null || victim.PlayerInfo == responsiblePlayer || responsiblePlayer.PlayerId == null) return;
        ModifyPlayerState(responsiblePlayer.PlayerId.Guid, s => { s.knockouts++; s.courseScore++; s.matchScore++; return s; });
    }

    public static void InformPlayerEliminated(PlayerGolfer golfer, EliminationReason reason, PlayerGolfer eliminator, ItemUseId itemUseId)
    {
        if (golfer == null || golfer.PlayerInfo == null || golfer.PlayerInfo.PlayerId == null) return;
        ModifyPlayerState(golfer.PlayerInfo.PlayerId.Guid, s => { s.isInSpectatorMode = true; return s; });
    }

    public static void ServerSpawnItem(ItemType itemType, int remainingUses, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, ItemUseId itemUseId, PlayerInventory dropper)
    {
        if (HasInstance) Instance.ServerSpawnItem(itemType, remainingUses, position, rotation, velocity, angularVelocity, dropper, itemUseId, true);
    }

    PhysicalItem ServerSpawnItem(ItemType itemType, int remainingUses, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, PlayerInventory dropper, ItemUseId itemUseId, bool networkSpawn)
    {
        if (!GameManager.AllItems.TryGetItemData(itemType, out ItemData data) || data.Prefab == null) return null;
        GameObject spawned = Instantiate(data.Prefab, position, rotation);
        PhysicalItem item = spawned.GetComponent<PhysicalItem>();
        Rigidbody body = spawned.GetComponent<Rigidbody>();
        if (body != null) { body.linearVelocity = velocity; body.angularVelocity = angularVelocity; }
        if (item != null) item.ServerInitialize(remainingUses, dropper);
        if (networkSpawn) NetworkServer.Spawn(spawned);
        return item;
    }

    public static void ServerSpawnLandmine(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, LandmineArmType armType, ItemUseId itemUseId, PlayerInventory owner)
    {
        if (!GameManager.AllItems.TryGetItemData(ItemType.Landmine, out ItemData data) || data.Prefab == null) return;
        GameObject spawned = Instantiate(data.Prefab, position, rotation);
        Rigidbody body = spawned.GetComponent<Rigidbody>();
        if (body != null) { body.linearVelocity = velocity; body.angularVelocity = angularVelocity; }
        Landmine mine = spawned.GetComponent<Landmine>();
        if (mine != null) mine.ServerInitialize(armType, itemUseId, owner);
        NetworkServer.Spawn(spawned);
    }
}
