// Stand-in for Mirror: NetworkServer, NetworkClient, connections and NetworkTime in host mode (messages delivered synchronously).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;
        public bool isReady;
        public NetworkIdentity identity { get; internal set; }
        // Stand-in only: messages sent over a remote connection, as its far side decodes them (raw bytes when T has no reader).
        public readonly List<object> Sent = new List<object>();
        internal bool connected = true;

        protected NetworkConnection(int networkConnectionId) { connectionId = networkConnectionId; }

        /// <summary>
        /// The channelId argument is ignored in this stub, while Mirror sends each message on the
        /// transport channel it names, such as reliable or unreliable.
        /// </summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!connected) return;
            byte[] data = MessagePacking.Pack(message);
            if (!DeliverLocally(data)) Sent.Add(MessagePacking.Unpack<T>(data));
        }

        internal abstract bool DeliverLocally(byte[] data);
        public abstract void Disconnect();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int networkConnectionId) : base(networkConnectionId) { }

        // The host's own connection hands messages straight to the local client.
        internal override bool DeliverLocally(byte[] data)
        {
            if (!ReferenceEquals(this, NetworkServer.localConnection)) return false;
            if (NetworkClient.active) NetworkClient.Receive(data);
            return true;
        }

        public override void Disconnect()
        {
            if (!connected) return;
            connected = false;
            isReady = false;
            if (NetworkServer.connections.TryGetValue(connectionId, out var c) && ReferenceEquals(c, this))
                NetworkServer.connections.Remove(connectionId);
            foreach (NetworkIdentity id in NetworkServer.spawned.Values) id.observers.Remove(connectionId);
            NetworkManager manager = NetworkManager.singleton;
            if (manager != null) manager.OnServerDisconnect(this);
            else NetworkServer.DestroyPlayerForConnection(this);
        }

        public override string ToString() => $"connection({connectionId})";
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        public NetworkConnectionToServer() : base(0) { }

        // On the host the server is in the same process: messages go to its handlers with the local connection.
        internal override bool DeliverLocally(byte[] data)
        {
            if (!NetworkServer.active || NetworkServer.localConnection == null) return false;
            NetworkServer.Receive(NetworkServer.localConnection, data);
            return true;
        }

        public override void Disconnect() => NetworkClient.Disconnect();

        public override string ToString() => "connection(server)";
    }

    // A spawn carries the object's full synced state; each later change goes out as an EntityStateMessage.
    public struct SpawnMessage : NetworkMessage { public uint netId; public bool isOwner; public ArraySegment<byte> payload; }
    public struct EntityStateMessage : NetworkMessage { public uint netId; public ArraySegment<byte> payload; }
    public struct ObjectHideMessage : NetworkMessage { public uint netId; }
    public struct ObjectDestroyMessage : NetworkMessage { public uint netId; }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static readonly Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>> handlers =
            new Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>>();
        static uint nextNetworkId = 1;
        static int nextConnectionId = 1;

        static NetworkServer()
        {
            Writer<SpawnMessage>.write = (w, m) => { w.WriteUInt(m.netId); w.WriteBool(m.isOwner); w.WriteBytesAndSizeSegment(m.payload); };
            Reader<SpawnMessage>.read = r => new SpawnMessage { netId = r.ReadUInt(), isOwner = r.ReadBool(), payload = r.ReadBytesAndSizeSegment() };
            Writer<EntityStateMessage>.write = (w, m) => { w.WriteUInt(m.netId); w.WriteBytesAndSizeSegment(m.payload); };
            Reader<EntityStateMessage>.read = r => new EntityStateMessage { netId = r.ReadUInt(), payload = r.ReadBytesAndSizeSegment() };
            Writer<ObjectHideMessage>.write = (w, m) => w.WriteUInt(m.netId);
            Reader<ObjectHideMessage>.read = r => new ObjectHideMessage { netId = r.ReadUInt() };
            Writer<ObjectDestroyMessage>.write = (w, m) => w.WriteUInt(m.netId);
            Reader<ObjectDestroyMessage>.read = r => new ObjectDestroyMessage { netId = r.ReadUInt() };
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            handlers[MessagePacking.Id<T>()] = (conn, reader) =>
            {
                if (requireAuthentication && !conn.isAuthenticated)
                {
                    Debug.LogWarning($"Disconnecting unauthenticated {conn} that sent {typeof(T).Name}.");
                    conn.Disconnect();
                    return;
                }
                if (MessagePacking.TryRead(reader, out T message)) handler(conn, message);
            };
        }

        internal static void Receive(NetworkConnectionToClient conn, byte[] data)
        {
            var reader = new NetworkReader(data);
            ushort id = reader.ReadUShort();
            // An unknown message id is only warned about here, and a handler that throws is only
            // logged, while Mirror disconnects the sending connection in both cases.
            if (!handlers.TryGetValue(id, out var handler))
            {
                Debug.LogWarning($"Server: no handler for message {MessagePacking.Name(id)} from {conn}.");
                return;
            }
            try { handler(conn, reader); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            // A missing NetworkIdentity is added in this stub, while Mirror logs an error and
            // spawns nothing.
            if (identity == null) identity = obj.AddComponent<NetworkIdentity>();
            if (spawned.TryGetValue(identity.netId, out var known) && ReferenceEquals(known, identity)) return;
            // A copy made from a spawned object starts out unspawned.
            identity.ResetState();
            identity.netId = nextNetworkId++;
            identity.isServer = true;
            identity.connectionToClient = ownerConnection as NetworkConnectionToClient;
            spawned[identity.netId] = identity;
            identity.InitSyncObjects();
            identity.OnStartServer();
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
                if (conn.isReady) AddObserver(identity, conn);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            // As in Spawn, a missing NetworkIdentity is added, while Mirror logs a warning and
            // returns false.
            if (identity == null) identity = player.AddComponent<NetworkIdentity>();
            if (conn.identity != null) return false;
            conn.identity = identity;
            identity.connectionToClient = conn;
            if (ReferenceEquals(conn, localConnection)) NetworkClient.localPlayer = identity;
            Spawn(player, conn);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy() called without an active server.");
                return;
            }
            if (obj == null) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) Despawn(identity, false);
            UnityEngine.Object.Destroy(obj);
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) Destroy(conn.identity.gameObject);
            conn.identity = null;
        }

        // Takes an identity out of both sides' spawned lists, with the stop callbacks; nothing when not spawned.
        // A destroyed object keeps its netId (as in Mirror); reset clears it.
        internal static void Despawn(NetworkIdentity identity, bool reset)
        {
            uint netId = identity.netId;
            if (netId == 0) return;
            bool onServer = spawned.TryGetValue(netId, out var s) && ReferenceEquals(s, identity);
            if (onServer)
                foreach (NetworkConnectionToClient conn in identity.observers.Values.ToArray())
                    if (!ReferenceEquals(conn, localConnection)) conn.Send(new ObjectDestroyMessage { netId = netId });
            NetworkClient.Remove(identity);
            if (onServer)
            {
                identity.OnStopServer();
                spawned.Remove(netId);
                NetworkConnectionToClient owner = identity.connectionToClient;
                if (owner != null && ReferenceEquals(owner.identity, identity)) owner.identity = null;
            }
            identity.observers.Clear();
            if (reset) identity.ResetState();
        }

        static void AddObserver(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (identity.observers.ContainsKey(conn.connectionId)) return;
            identity.observers[conn.connectionId] = conn;
            SendSpawnMessage(identity, conn);
        }

        // A spawn reaching the host's own client: the identity joins NetworkClient.spawned and starts on the client.
        internal static void SendSpawnMessage(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            bool owner = ReferenceEquals(identity.connectionToClient, conn);
            if (ReferenceEquals(conn, localConnection))
            {
                if (!NetworkClient.active) return;
                NetworkClient.spawned[identity.netId] = identity;
                identity.isClient = true;
                identity.isOwned = owner;
                if (owner && ReferenceEquals(conn.identity, identity)) NetworkClient.localPlayer = identity;
                identity.OnStartClient();
            }
            else conn.Send(new SpawnMessage { netId = identity.netId, isOwner = owner, payload = identity.Serialize(true) });
        }

        // The recorded changes of a spawned object's synced state, sent at once to its remote observers.
        internal static void SendChanges(NetworkIdentity identity)
        {
            var message = new EntityStateMessage { netId = identity.netId, payload = identity.Serialize(false) };
            foreach (NetworkConnectionToClient conn in identity.observers.Values.ToArray())
                if (!ReferenceEquals(conn, localConnection)) conn.Send(message);
        }

        // Mirror's late update: the spawned objects whose SyncVars changed send those changes to their remote observers
        // (every component is checked, so each marks its own changed SyncVars).
        internal static void NetworkLateUpdate()
        {
            // This runs on every call, with no send interval, while Mirror broadcasts changes only
            // at the NetworkManager's send rate.
            if (!active) return;
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
                if (identity != null && identity.HasRemoteObservers && identity.NetworkBehaviours.Count(b => b.CheckSyncVars()) > 0)
                    SendChanges(identity);
        }

        internal static void HideForConnection(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (!ReferenceEquals(conn, localConnection)) conn.Send(new ObjectHideMessage { netId = identity.netId });
        }

        internal static void ShowForConnection(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (conn.isReady) SendSpawnMessage(identity, conn);
        }

        // A connection that became ready sees every spawned object.
        internal static void SpawnObserversForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in spawned.Values.ToArray()) AddObserver(identity, conn);
        }

        internal static int NextConnectionId() => nextConnectionId++;

        internal static void Shutdown()
        {
            // Spawned objects are only reset and stay in the scene, while Mirror destroys spawned
            // non-scene objects when the server shuts down.
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity != null) identity.OnStopServer();
                identity.ResetState();
            }
            spawned.Clear();
            foreach (NetworkConnectionToClient conn in connections.Values) { conn.connected = false; conn.isReady = false; }
            connections.Clear();
            localConnection = null;
            handlers.Clear();
            active = false;
            nextNetworkId = 1;
            nextConnectionId = 1;
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        public static bool isConnected { get; internal set; }
        public static bool ready { get; internal set; }
        public static NetworkConnectionToServer connection { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static readonly Dictionary<ushort, Action<NetworkReader>> handlers = new Dictionary<ushort, Action<NetworkReader>>();

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            handlers[MessagePacking.Id<T>()] = reader =>
            {
                if (requireAuthentication && (connection == null || !connection.isAuthenticated))
                {
                    Debug.LogWarning($"Client: dropping {typeof(T).Name} on an unauthenticated connection.");
                    return;
                }
                if (MessagePacking.TryRead(reader, out T message)) handler(message);
            };
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null || !isConnected)
            {
                Debug.LogError("NetworkClient.Send when not connected to a server");
                return;
            }
            connection.Send(message, channelId);
        }

        // A pure client applies the server's state to the object it has under that netId (MirrorHost.ClientSpawn makes it).
        internal static void RegisterSystemHandlers()
        {
            RegisterHandler<SpawnMessage>(m => Apply(m.netId, m.payload, true));
            RegisterHandler<EntityStateMessage>(m => Apply(m.netId, m.payload, false));
        }

        static void Apply(uint netId, ArraySegment<byte> payload, bool initialState)
        {
            if (spawned.TryGetValue(netId, out var identity) && identity != null) identity.Deserialize(payload, initialState);
            else Debug.LogWarning($"Client: no spawned object with netId {netId} for its state.");
        }

        internal static void Receive(byte[] data)
        {
            var reader = new NetworkReader(data);
            ushort id = reader.ReadUShort();
            if (!handlers.TryGetValue(id, out var handler))
            {
                Debug.LogWarning($"Client: no handler for message {MessagePacking.Name(id)}.");
                return;
            }
            try { handler(reader); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public static void Disconnect()
        {
            if (!active) return;
            NetworkManager manager = NetworkManager.singleton;
            if (manager != null) manager.OnStopClient();
            Shutdown();
        }

        internal static void Remove(NetworkIdentity identity)
        {
            if (!spawned.TryGetValue(identity.netId, out var c) || !ReferenceEquals(c, identity)) return;
            identity.OnStopClient();
            spawned.Remove(identity.netId);
            identity.isClient = false;
            if (ReferenceEquals(localPlayer, identity)) localPlayer = null;
        }

        internal static void Shutdown()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity != null) identity.OnStopClient();
                identity.isClient = false;
                if (!identity.isServer) identity.ResetState();
            }
            spawned.Clear();
            handlers.Clear();
            if (connection != null) connection.connected = false;
            connection = null;
            localPlayer = null;
            active = isConnected = ready = false;
        }
    }

    public static class NetworkTime
    {
        /// <summary>
        /// Both read the local unscaled clock, while in Mirror a client's time follows the server's
        /// clock and predictedTime runs ahead of it by the measured latency.
        /// </summary>
        public static double time => Time.unscaledTimeAsDouble;
        public static double predictedTime => time;
    }

    // Stand-in only: starts and stops host mode (or a plain client) and plays a remote peer's part for the example and tests.
    public static class MirrorHost
    {
        static NetworkManager Manager => NetworkManager.singleton != null ? NetworkManager.singleton : null;

        // Mirror's host start: OnStartServer, OnStartClient, the local client becomes ready, then OnServerAddPlayer.
        public static void StartHost(bool addPlayer = true)
        {
            StopHost();
            NetworkServer.active = true;
            var local = new NetworkConnectionToClient(0) { isAuthenticated = true };
            NetworkServer.localConnection = local;
            NetworkServer.connections[0] = local;
            Manager?.OnStartServer();
            NetworkClient.active = true;
            NetworkClient.connection = new NetworkConnectionToServer { isAuthenticated = true, isReady = true };
            NetworkClient.isConnected = true;
            Manager?.OnStartClient();
            NetworkClient.ready = true;
            local.isReady = true;
            NetworkServer.SpawnObserversForConnection(local);
            if (addPlayer) Manager?.OnServerAddPlayer(local);
        }

        // Mirror's host stop: OnStopClient and client shutdown, then OnStopServer and server shutdown. Handlers and spawned are cleared.
        public static void StopHost()
        {
            if (NetworkClient.active) Manager?.OnStopClient();
            NetworkClient.Shutdown();
            if (NetworkServer.active) Manager?.OnStopServer();
            NetworkServer.Shutdown();
        }

        // A plain client of a remote server: NetworkClient.Send is recorded in NetworkClient.connection.Sent; use FromServer to receive.
        public static void StartClient()
        {
            StopHost();
            NetworkClient.active = true;
            NetworkClient.connection = new NetworkConnectionToServer { isAuthenticated = true, isReady = true };
            NetworkClient.isConnected = true;
            NetworkClient.RegisterSystemHandlers();
            Manager?.OnStartClient();
            NetworkClient.ready = true;
        }

        // A remote client joining the host: its messages to it are recorded in Sent; it sees every spawned object once ready.
        public static NetworkConnectionToClient AddClient(bool ready = true, bool addPlayer = false)
        {
            var conn = new NetworkConnectionToClient(NetworkServer.NextConnectionId()) { isAuthenticated = true };
            NetworkServer.connections[conn.connectionId] = conn;
            if (ready) { conn.isReady = true; NetworkServer.SpawnObserversForConnection(conn); }
            if (addPlayer) Manager?.OnServerAddPlayer(conn);
            return conn;
        }

        // A message from a remote client, serialized and handed to the server handler with that connection.
        public static void FromClient<T>(NetworkConnectionToClient conn, T message) where T : struct, NetworkMessage
        {
            if (conn.connected && NetworkServer.active) NetworkServer.Receive(conn, MessagePacking.Pack(message));
        }

        // A message from the remote server, serialized and handed to the client handler.
        public static void FromServer<T>(T message) where T : struct, NetworkMessage
        {
            if (NetworkClient.active) NetworkClient.Receive(MessagePacking.Pack(message));
        }

        // A plain client learning of a server object: it joins NetworkClient.spawned with that netId and starts on the client.
        public static NetworkIdentity ClientSpawn(GameObject obj, uint netId, bool isLocalPlayer = false)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null) identity = obj.AddComponent<NetworkIdentity>();
            identity.netId = netId;
            identity.isClient = true;
            identity.isOwned = isLocalPlayer;
            NetworkClient.spawned[netId] = identity;
            if (isLocalPlayer) NetworkClient.localPlayer = identity;
            identity.OnStartClient();
            return identity;
        }
    }
}
