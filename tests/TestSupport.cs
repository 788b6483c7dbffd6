// Shared test support: the engine, network and Harmony state are process-wide, so tests run one at a time
// and each starts from a fresh engine with the plug-in loaded the way BepInEx loads it.
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Plugin
{
    /// <summary>Clears the engine and the network, then loads the plug-in once more (its Awake applies
    /// every patch, so the patches and tuning tables of the previous load are removed first).</summary>
    internal static FenviTec Load()
    {
        MirrorHost.StopHost();
        EngineLoop.Reset();
        new Harmony("local.superbattlegolf.fenvitec").UnpatchAll("local.superbattlegolf.fenvitec");
        // ChaosTuning's tables take each mapping once per process, as the game loads the plug-in once.
        foreach (string table in new[] { "indices", "factors" })
            Traverse.Create(typeof(ChaosTuning)).Field(table).Method("Clear").GetValue();
        return HostedMatch.LoadPlugin();
    }

    /// <summary>Loads the plug-in anew and starts the example's hosted match (rules, local player, ball, cart).</summary>
    internal static HostedMatch.Handles Match() => HostedMatch.Start(Load());

    internal static MatchSetupRules Rules => SingletonNetworkBehaviour<MatchSetupRules>.Instance;

    internal static void Set(int rule, float value) => Rules.SetValue((MatchSetupRules.Rule)rule, value);
    internal static void Set(ChaosKey key, float value) => Set((int)key, value);

    // Runs the engine for the given game time in fixed steps.
    internal static void Run(float seconds) => EngineLoop.Run(Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
}

// Chaos events started as the host's test command starts them.
internal static class Events
{
    internal static void Option(ChaosEvent id, int offset, float value) =>
        FenviTec.StoredRules(Plugin.Rules)[EventCatalog.All[(int)id].Key(offset)] = value;

    internal static string Test(ChaosEvent id) => ChaosEvents.Test(EventCatalog.All[(int)id]);

    internal static void Start(ChaosEvent id) => Assert.StartsWith("Testing", Test(id));
}

internal static class Golfers
{
    // The example's golfer body with a PlayerInput, added as the host's player or spawned as a server object.
    internal static PlayerInfo Local(Vector3 at, bool local = true)
    {
        var player = HostedMatch.Golfer("Player", at, 0);
        player.gameObject.AddComponent<PlayerInput>();
        if (local) NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, player.gameObject);
        else NetworkServer.Spawn(player.gameObject);
        return player;
    }

    // A golfer without gravity, added as the player of a connection.
    internal static PlayerInfo Join(Vector3 at, ulong guid, NetworkConnectionToClient conn)
    {
        var p = HostedMatch.Golfer("Player " + guid, at, guid, gravity: false);
        NetworkServer.AddPlayerForConnection(conn, p.gameObject);
        BNetworkManager.singleton.ServerSetPlayerGuid(conn, guid);
        return p;
    }

    // A modded client that joined, passed the version handshake and subscribed to every stream.
    internal static (PlayerInfo, NetworkConnectionToClient) Remote(Vector3 at, ulong guid, bool subscribe = true)
    {
        var conn = MirrorHost.AddClient();
        var p = Join(at, guid, conn);
        MirrorHost.FromClient(conn, new ExpansionNetwork.Hello { Version = "4.0.0" });
        if (subscribe) Messages.Send(conn, typeof(ChaosCoffee), "Subscribe", true);
        EngineLoop.Step();
        return (p, conn);
    }

    // A remote modded golfer (handshake done, optionally subscribed) that is on the scoreboard.
    internal static (PlayerInfo, NetworkConnectionToClient) Rival(Vector3 at, ulong guid, bool subscribe = true)
    {
        var (p, conn) = Remote(at, guid, subscribe);
        CourseManager.ServerAddPlayer(p);
        return (p, conn);
    }

    internal static (PlayerInfo, NetworkConnectionToClient) Rival(ulong guid = 2, bool subscribe = true) =>
        Rival(new Vector3(8 * guid, 0, 5), guid, subscribe);

    // A pure client's own golfer as its spawn message builds it.
    internal static PlayerInfo ClientOwn()
    {
        var me = new GameObject("Me");
        me.AddComponent<Rigidbody>().useGravity = false;
        var p = me.AddComponent<PlayerInfo>();
        me.AddComponent<Entity>();
        me.AddComponent<PlayerMovement>();
        me.AddComponent<PlayerSpectator>();
        return p;
    }

    internal static int Score(ulong guid) => CourseManager.TryGetPlayerState(guid, out var s) ? s.courseScore : int.MinValue;
}

// The plug-in's private messages, sent from a remote client or the server, or read from a connection's outbox.
internal static class Messages
{
    const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    // Sends a private message type of the plug-in from a remote client; bool fields all take `flags`.
    internal static void Send(NetworkConnectionToClient conn, Type owner, string name, bool flags)
    {
        var t = owner.GetNestedType(name, BindingFlags.NonPublic | BindingFlags.Public);
        object m = Activator.CreateInstance(t);
        foreach (var f in t.GetFields(Fields))
            if (f.FieldType == typeof(bool)) f.SetValue(m, flags);
        typeof(MirrorHost).GetMethod("FromClient").MakeGenericMethod(t).Invoke(null, new[] { conn, m });
    }

    // A private message of the plug-in from a remote client, with the named fields set.
    internal static void Send(NetworkConnectionToClient conn, Type owner, string name, params (string, object)[] fields)
    {
        var t = owner.GetNestedType(name, BindingFlags.NonPublic | BindingFlags.Public) ?? owner;
        object m = Activator.CreateInstance(t);
        foreach (var (f, v) in fields) t.GetField(f, Fields).SetValue(m, v);
        typeof(MirrorHost).GetMethod("FromClient").MakeGenericMethod(t).Invoke(null, new[] { conn, m });
    }

    // A private message of the plug-in arriving from the server, its uint field set to `id`.
    internal static void FromServer(Type owner, string name, uint id)
    {
        var t = owner.GetNestedType(name, BindingFlags.NonPublic | BindingFlags.Public);
        object m = Activator.CreateInstance(t);
        foreach (var f in t.GetFields(Fields))
            if (f.FieldType == typeof(uint)) f.SetValue(m, id);
        typeof(MirrorHost).GetMethod("FromServer").MakeGenericMethod(t).Invoke(null, new[] { m });
    }

    internal static object[] Got(NetworkConnectionToClient conn, string type) =>
        conn.Sent.Where(m => m.GetType().Name == type).ToArray();

    internal static T Field<T>(object m, string name) => (T)m.GetType().GetField(name, Fields).GetValue(m);
}

internal static class Items
{
    // A hosted match whose new items are enhanced with the given chance (StrongChance, percent).
    internal static HostedMatch.Handles Match(float chance)
    {
        var m = Plugin.Match();
        Plugin.Set(ChaosKey.StrongChance, chance);
        EngineLoop.Step();
        return m;
    }

    // The item is added to the local player's bag and selected.
    internal static PlayerInventory Give(HostedMatch.Handles m, ItemType type, int uses = 1)
    {
        var inv = m.Player.Inventory;
        Assert.True(inv.ServerTryAddItem(type, uses));
        inv.SelectItemAt(inv.Slots.ToList().FindIndex(s => s.itemType == type));
        return inv;
    }

    // The start's catalogue narrowed to these items.
    internal static void Only(params ItemType[] types) => GameManager.AllItems.items.RemoveAll(d => !types.Contains(d.Type));

    internal static PhysicalItem Spawn(ItemType type, Vector3 at)
    {
        var data = GameManager.AllItems.items.Single(d => d.Type == type);
        var item = UnityEngine.Object.Instantiate(data.Prefab, at, Quaternion.identity).GetComponent<PhysicalItem>();
        NetworkServer.Spawn(item.gameObject);
        return item;
    }
}

internal static class Contacts
{
    // The stand-in physics has no contact solver, so a contact is delivered as the engine would: a collision message.
    internal static void Touch(object target, Collider other, Vector3 velocity, Vector3 point, Vector3 normal, Collider own) =>
        Traverse.Create(target).Method("OnCollisionEnter", new Collision(other, velocity, new ContactPoint(point, normal, own))).GetValue();

    internal static void Touch(GolfBall ball, Collider other, Vector3 normal) =>
        Touch(ball, other, -ball.Rigidbody.linearVelocity, ball.Rigidbody.position, normal, ball.Collider);
}
