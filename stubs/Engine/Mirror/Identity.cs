// Stand-in for Mirror: NetworkIdentity, NetworkBehaviour, NetworkManager, SyncDirection and the Mirror attributes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public enum SyncDirection { ServerToClient, ClientToServer }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        [field: NonSerialized] public uint netId { get; internal set; }
        [field: NonSerialized] public bool isServer { get; internal set; }
        [field: NonSerialized] public bool isClient { get; internal set; }
        [field: NonSerialized] public bool isOwned { get; internal set; }
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);
        [field: NonSerialized] public NetworkConnectionToClient connectionToClient { get; internal set; }
        public Dictionary<int, NetworkConnectionToClient> observers { get; internal set; } = new Dictionary<int, NetworkConnectionToClient>();

        internal void ResetState()
        {
            netId = 0;
            isServer = isClient = isOwned = false;
            connectionToClient = null;
            observers = new Dictionary<int, NetworkConnectionToClient>();
        }

        internal void OnStartServer() => Each(b => b.OnStartServer());
        internal void OnStopServer() => Each(b => b.OnStopServer());
        internal void OnStartClient() => Each(b => b.OnStartClient());
        internal void OnStopClient() => Each(b => b.OnStopClient());

        // Mirror logs a failing callback and carries on with the other components.
        void Each(Action<NetworkBehaviour> call)
        {
            NetworkBehaviour[] behaviours;
            try { behaviours = GetComponentsInChildren<NetworkBehaviour>(true); }
            catch (Exception) { return; }
            foreach (NetworkBehaviour b in behaviours)
            {
                if (!ReferenceEquals(b.netIdentity, this)) continue;
                try { call(b); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // An object destroyed without NetworkServer.Destroy still leaves the spawned lists.
        void OnDestroy() => NetworkServer.Despawn(this, false);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public SyncDirection syncDirection = SyncDirection.ServerToClient;
        [NonSerialized] NetworkIdentity identity;
        [NonSerialized] GameObject identityFor;

        // The nearest NetworkIdentity upwards; one is added when there is none (Unity's RequireComponent).
        public NetworkIdentity netIdentity
        {
            get
            {
                GameObject go = gameObject;
                if (identity is null || !ReferenceEquals(identityFor, go))
                {
                    if (go is null) return identity;
                    identity = go.GetComponentInParent<NetworkIdentity>(true);
                    if (identity is null) identity = go.AddComponent<NetworkIdentity>();
                    identityFor = go;
                }
                return identity;
            }
        }

        public uint netId => netIdentity.netId;
        public bool isServer => netIdentity.isServer;
        public bool isClient => netIdentity.isClient;
        public bool isOwned => netIdentity.isOwned;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity.connectionToClient;
        // The side that computes this component's state: the server for ServerToClient, the owning client for ClientToServer.
        public bool authority => syncDirection == SyncDirection.ServerToClient ? isServer : isOwned;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public virtual void Awake() { singleton = this; }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn) { }
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);
    }

    [AttributeUsage(AttributeTargets.Method)] public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { public bool includeOwner = true; }
    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }
}
