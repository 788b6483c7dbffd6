// Stand-in for Mirror: NetworkIdentity, NetworkBehaviour (with its synced state), NetworkManager, SyncDirection and the Mirror attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

        // This identity's components, in order: the sync payloads follow it (both sides must have the same components).
        internal NetworkBehaviour[] NetworkBehaviours
        {
            get
            {
                try { return GetComponentsInChildren<NetworkBehaviour>(true).Where(b => ReferenceEquals(b.netIdentity, this)).ToArray(); }
                catch (Exception) { return new NetworkBehaviour[0]; }
            }
        }

        // Mirror logs a failing callback and carries on with the other components.
        void Each(Action<NetworkBehaviour> call)
        {
            foreach (NetworkBehaviour b in NetworkBehaviours)
            {
                try { call(b); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The spawn payload (every component's full state) or a state payload (the components with recorded changes,
        // whose changes are then cleared): a mask of the components written, then each one's state.
        internal ArraySegment<byte> Serialize(bool initialState)
        {
            NetworkBehaviour[] behaviours = NetworkBehaviours;
            ulong mask = 0;
            for (int i = 0; i < behaviours.Length && i < 64; i++)
                if (initialState || behaviours[i].syncObjectDirtyBits != 0 || behaviours[i].syncVarDirtyBits != 0) mask |= 1UL << i;
            var writer = new NetworkWriter();
            writer.WriteULong(mask);
            for (int i = 0; i < behaviours.Length && i < 64; i++)
                if ((mask & (1UL << i)) != 0) behaviours[i].OnSerialize(writer, initialState);
            return new ArraySegment<byte>(writer.ToArray());
        }

        internal void Deserialize(ArraySegment<byte> payload, bool initialState)
        {
            var reader = new NetworkReader(payload.ToArray());
            ulong mask = reader.ReadULong();
            NetworkBehaviour[] behaviours = NetworkBehaviours;
            for (int i = 0; i < behaviours.Length && i < 64; i++)
                if ((mask & (1UL << i)) != 0) behaviours[i].OnDeserialize(reader, initialState);
        }

        // The host's own client shares the server's objects; only remote observers are sent state.
        internal bool HasRemoteObservers => observers.Values.Any(c => !ReferenceEquals(c, NetworkServer.localConnection));

        internal void InitSyncObjects() { foreach (NetworkBehaviour b in NetworkBehaviours) b.InitSyncObjects(); }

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

        // What Mirror's weaver lists for a component: its synced collections and its SyncVars (instance fields, base
        // class first, in declaration order).
        static readonly Dictionary<Type, (FieldInfo[] objects, FieldInfo[] vars)> syncFields = new Dictionary<Type, (FieldInfo[], FieldInfo[])>();
        [NonSerialized] internal ulong syncObjectDirtyBits, syncVarDirtyBits;
        [NonSerialized] object[] syncVarsSent;

        static (FieldInfo[] objects, FieldInfo[] vars) SyncFields(Type type)
        {
            if (syncFields.TryGetValue(type, out var known)) return known;
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                fields.InsertRange(0, t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .OrderBy(f => f.MetadataToken));
            return syncFields[type] = (fields.Where(f => typeof(SyncObject).IsAssignableFrom(f.FieldType)).ToArray(),
                fields.Where(f => f.IsDefined(typeof(SyncVarAttribute))).ToArray());
        }

        SyncObject[] SyncObjects => SyncFields(GetType()).objects.Select(f => (SyncObject)f.GetValue(this)).ToArray();

        // On the server each synced collection records its changes; a change marks it dirty and goes out at once.
        internal void InitSyncObjects()
        {
            SyncObject[] objects = SyncObjects;
            for (int i = 0; i < objects.Length && i < 64; i++)
            {
                ulong bit = 1UL << i;
                if (objects[i] == null) continue;
                objects[i].IsRecording = () => isServer && netIdentity.HasRemoteObservers;
                objects[i].OnDirty = () => { syncObjectDirtyBits |= bit; NetworkServer.SendChanges(netIdentity); };
            }
        }

        // The game stand-in's SyncVar setters store plainly, so the server's late update marks each SyncVar whose value
        // differs from the one last seen dirty, as the weaver's setters do; true when one is.
        internal bool CheckSyncVars()
        {
            FieldInfo[] vars = SyncFields(GetType()).vars;
            object[] values = vars.Select(f => f.GetValue(this)).ToArray();
            for (int i = 0; syncVarsSent != null && i < vars.Length && i < 64; i++)
                if (!Equals(values[i], syncVarsSent[i])) syncVarDirtyBits |= 1UL << i;
            syncVarsSent = values;
            return syncVarDirtyBits != 0;
        }

        // The full state (every collection, then every SyncVar) or the changes: a mask of the dirty collections, then
        // each one's recorded changes, which are cleared, then a mask of the dirty SyncVars and their values.
        public virtual void OnSerialize(NetworkWriter writer, bool initialState)
        {
            SyncObject[] objects = SyncObjects;
            FieldInfo[] vars = SyncFields(GetType()).vars;
            if (initialState)
            {
                foreach (SyncObject o in objects) o.OnSerializeAll(writer);
                foreach (FieldInfo f in vars) Weaved.Write(writer, f.FieldType, f.GetValue(this));
                return;
            }
            writer.WriteULong(syncObjectDirtyBits);
            for (int i = 0; i < objects.Length && i < 64; i++)
                if ((syncObjectDirtyBits & (1UL << i)) != 0) { objects[i].OnSerializeDelta(writer); objects[i].ClearChanges(); }
            writer.WriteULong(syncVarDirtyBits);
            for (int i = 0; i < vars.Length && i < 64; i++)
                if ((syncVarDirtyBits & (1UL << i)) != 0) Weaved.Write(writer, vars[i].FieldType, vars[i].GetValue(this));
            syncObjectDirtyBits = syncVarDirtyBits = 0;
        }

        // A SyncVar whose value changes calls its hook with the old and the new value.
        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
            SyncObject[] objects = SyncObjects;
            FieldInfo[] vars = SyncFields(GetType()).vars;
            if (initialState)
            {
                foreach (SyncObject o in objects) o.OnDeserializeAll(reader);
                foreach (FieldInfo f in vars) Read(f);
                return;
            }
            ulong dirty = reader.ReadULong();
            for (int i = 0; i < objects.Length && i < 64; i++)
                if ((dirty & (1UL << i)) != 0) objects[i].OnDeserializeDelta(reader);
            dirty = reader.ReadULong();
            for (int i = 0; i < vars.Length && i < 64; i++)
                if ((dirty & (1UL << i)) != 0) Read(vars[i]);

            void Read(FieldInfo f)
            {
                object old = f.GetValue(this), value = Weaved.Read(reader, f.FieldType);
                f.SetValue(this, value);
                string hook = f.GetCustomAttribute<SyncVarAttribute>().hook;
                if (hook != null && !Equals(old, value))
                    f.DeclaringType.GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, new[] { old, value });
            }
        }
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
