// Stand-in for the game: BNetworkManager, the game's Mirror network manager (host start/stop, players joining and leaving, game mode).
using System.Collections.Generic;
using Mirror;

public class BNetworkManager : NetworkManager
{
    public new static BNetworkManager singleton => NetworkManager.singleton as BNetworkManager;
    public static bool IsChangingSceneOrShuttingDown { get; set; }
    public string GameMode { get; private set; } = "Course";
    readonly Dictionary<NetworkConnectionToClient, ulong> playerGuids = new Dictionary<NetworkConnectionToClient, ulong>();

    public override void OnStartServer() => IsChangingSceneOrShuttingDown = false;
    public override void OnStopServer() { IsChangingSceneOrShuttingDown = true; playerGuids.Clear(); }
    public override void OnStartClient() { }
    public override void OnStopClient() { }

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        if (conn != null && !playerGuids.ContainsKey(conn)) playerGuids[conn] = (ulong)(conn.connectionId + 1);
        ServerUpdateGameMode();
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        if (conn != null) playerGuids.Remove(conn);
        base.OnServerDisconnect(conn);
    }

    public void ServerSetPlayerGuid(NetworkConnectionToClient conn, ulong guid) => playerGuids[conn] = guid;

    public bool ServerTryGetPlayerGuidFromConnection(NetworkConnectionToClient conn, out ulong guid)
    {
        guid = 0;
        return conn != null && playerGuids.TryGetValue(conn, out guid);
    }

    void ServerUpdateGameMode() => GameMode = SingletonBehaviour<DrivingRangeManager>.HasInstance ? "DrivingRange" : "Course";
}
