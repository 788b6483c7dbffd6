/*
 * Tracks short coffee boosts per player network id and keeps them in step between host and
 * clients, and it also acts as the hub that lets each client opt into the expansion's other
 * networked features. Install registers the two message codecs and the manager patches. Tick runs
 * each frame and has a pure client send one Subscribe per connection. The server handler files
 * each subscriber into the feature peer sets. Start records a boost and announces it, Active
 * checks and expires it, and the lifecycle patches clear the shared sets and expiry table when
 * connections or sessions end.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mirror;

internal static class ChaosCoffee
{
    /// <summary>
    /// Server-side connections that have sent a verified Subscribe; each receives Drank updates
    /// and, on joining, a copy of the boosts still running.
    /// </summary>
    static readonly HashSet<NetworkConnectionToClient> listeners = new HashSet<NetworkConnectionToClient>();
    static readonly HashSet<NetworkConnectionToClient> extendedWarnings = new HashSet<NetworkConnectionToClient>();
    /// <summary>
    /// Player netId to the time the boost ends, on the Expansion.Now clock; PositiveInfinity means
    /// the boost is held open while Invincible lasts.
    /// </summary>
    static readonly Dictionary<uint, double> expiry = new Dictionary<uint, double>();

    /// <summary>
    /// Client connection that Subscribe was last sent on; comparing by reference makes a new
    /// connection subscribe again, and StopClient resets it to null.
    /// </summary>
    static NetworkConnectionToServer subscribed;

    internal static bool HasExtendedWarning(NetworkConnectionToClient conn) => extendedWarnings.Contains(conn);

    /// <summary>
    /// Registers the subscription and drink messages and installs the
    /// network lifecycle patches.
    /// </summary>
    internal static void Install(Harmony h)
    {
        // The field order written here must match the read order below; a new flag has to be
        // appended at the end on both sides.
        Writer<Subscribe>.write = (writer, message) =>
        {
            writer.WriteBool(message.ExtendedWarning);
            writer.WriteBool(message.Surprise);
            writer.WriteBool(message.FollowerAudio);
            writer.WriteBool(message.ShieldAudio);
            writer.WriteBool(message.Swap);
            writer.WriteBool(message.CourseEffects);
            writer.WriteBool(message.HomeFlight);
            writer.WriteBool(message.Variants);
            writer.WriteBool(message.BallPrediction);
            writer.WriteBool(message.SwapFlash);
            writer.WriteBool(message.VehiclePrediction);
        };
        // Each flag is read only while bytes remain, and the && short-circuits, so a shorter
        // message from a peer with fewer flags leaves the missing trailing ones false.
        Reader<Subscribe>.read = reader => new Subscribe
        {
            ExtendedWarning = reader.Remaining > 0 && reader.ReadBool(),
            Surprise = reader.Remaining > 0 && reader.ReadBool(),
            FollowerAudio = reader.Remaining > 0 && reader.ReadBool(),
            ShieldAudio = reader.Remaining > 0 && reader.ReadBool(),
            Swap = reader.Remaining > 0 && reader.ReadBool(),
            CourseEffects = reader.Remaining > 0 && reader.ReadBool(),
            HomeFlight = reader.Remaining > 0 && reader.ReadBool(),
            Variants = reader.Remaining > 0 && reader.ReadBool(),
            BallPrediction = reader.Remaining > 0 && reader.ReadBool(),
            SwapFlash = reader.Remaining > 0 && reader.ReadBool(),
            VehiclePrediction = reader.Remaining > 0 && reader.ReadBool(),
        };
        Writer<Drank>.write = (writer, message) =>
        {
            writer.WriteUInt(message.Player);
            // An Until of 0, the default when only Player is set, tells clients to drop the entry.
            writer.WriteDouble(message.Until);
        };
        Reader<Drank>.read = reader => new Drank
        {
            Player = reader.ReadUInt(),
            Until = reader.ReadDouble(),
        };
        ExpansionNetwork.Install();
        CoffeeSurprise.Install(h);
        h.PatchAll(typeof(StartServer));
        h.PatchAll(typeof(StartClient));
        h.PatchAll(typeof(StopClient));
        h.PatchAll(typeof(StopServer));
        h.PatchAll(typeof(Disconnect));
        h.PatchAll(typeof(BoostChanged));
    }

    static bool FullCoffee =>
        ChaosRules.Configured(ChaosKey.Coffee) && !ChaosRules.HostOnly;

    /// <summary>
    /// Drops boost expiries when full coffee is off, and subscribes to the
    /// host once per client connection.
    /// </summary>
    internal static void Tick()
    {
        ExpansionNetwork.Tick();
        CoffeeSurprise.Tick();
        // Stale entries are dropped once full coffee is off, so Active never reports a boost from
        // a previous rule setting.
        if (expiry.Count > 0 && !FullCoffee) expiry.Clear();
        // Only a pure client subscribes; a host already holds the server state. It waits until the
        // connection is ready, the expansion handshake is accepted and the host runs chaos.
        if (!NetworkServer.active && NetworkClient.ready
            && !ReferenceEquals(NetworkClient.connection, subscribed)
            && ExpansionNetwork.Accepted && FenviTec.HasChaosHost)
        {
            subscribed = NetworkClient.connection;
            NetworkClient.Send(new Subscribe
            {
                ExtendedWarning = true,
                Surprise = true,
                FollowerAudio = true,
                ShieldAudio = true,
                Swap = true,
                CourseEffects = true,
                HomeFlight = true,
                Variants = true,
                BallPrediction = true,
                SwapFlash = true,
                VehiclePrediction = true,
            });
        }
    }

    /// <summary>
    /// The drink hook. Records the boost's expiry and, when announcing,
    /// syncs it to subscribed clients.
    /// </summary>
    internal static void Start(PlayerMovement movement, bool announce)
    {
        // Returns before touching any state when there is no player or the coffee variant is off
        // for their inventory.
        if (movement == null || !ItemVariants.Enabled(
            movement.PlayerInfo.Inventory, ChaosKey.Coffee)) return;
        uint netId = movement.netId;
        // A netId of 0 marks an unspawned object, which could not be matched by clients.
        if (netId == 0) return;
        // The surprise runs only on the server and only for announced drinks, and before the
        // full-coffee check, so it fires even in host-only mode.
        if (announce && CoffeeSurprise.Enabled && NetworkServer.active)
            CoffeeSurprise.Carrier(movement.PlayerInfo).AfterDrink();
        if (!FullCoffee) return;
        // For example, with Now at 100 the boost ends at 102; while Invincible is on it stays open
        // until BoostChanged or Active sees Invincible go away.
        double until = movement.StatusEffects.HasEffect(StatusEffect.Invincible)
            ? double.PositiveInfinity : Expansion.Now + 2.0;
        expiry[netId] = until;
        if (announce)
            foreach (var c in listeners)
                c.Send(new Drank { Player = netId, Until = until });
    }

    /// <summary>
    /// True while the player's coffee boost lasts. While Invincible is on,
    /// the expiry is held open.
    /// </summary>
    internal static bool Active(PlayerMovement movement)
    {
        // The Count check skips the lookup in the common case of no boosts.
        if (expiry.Count == 0 || !expiry.TryGetValue(movement.netId, out double until)) return false;
        if (movement.StatusEffects.HasEffect(StatusEffect.Invincible))
        {
            // Invincible pins the entry open even if its timed end has passed.
            if (!double.IsPositiveInfinity(until))
                expiry[movement.netId] = double.PositiveInfinity;
        }
        else if (until <= Expansion.Now)
        {
            // Expired entries are removed on read, so the table shrinks without a separate sweep.
            expiry.Remove(movement.netId);
            return false;
        }
        // An entry can exist while full coffee is off, for instance between a rule change and the
        // next Tick, so the rule is checked again here.
        return FullCoffee;
    }

    internal static void Forget(uint id) => expiry.Remove(id);

    [HarmonyPatch(typeof(BNetworkManager), "OnStartServer")]
    static class StartServer
    {
        static void Postfix()
        {
            ExpansionNetwork.Server();
            TradingPlaces.StartServer();
            CoffeeSurprise.StartServer();
            // Unverified connections are ignored. Each flag adds the connection to one feature's
            // peers; ComingHome sends its snapshot only on the first HomeFlight add.
            NetworkServer.RegisterHandler<Subscribe>((conn, m) =>
            {
                if (!ExpansionNetwork.Verified(conn)) return;
                if (m.VehiclePrediction) VehicleGuidance.Subscribe(conn);
                if (m.BallPrediction) HomeGuidance.BallPredictionPeers.Add(conn);
                if (m.SwapFlash) ItemVariants.swapFlashPeers.Add(conn);
                if (m.Variants) ItemVariants.Subscribe(conn);
                if (m.HomeFlight && HomeGuidance.Peers.Add(conn)) ComingHome.Snapshot(conn);
                if (m.CourseEffects) CourseEffectNetwork.Subscribe(conn);
                if (m.Swap) TradingPlaces.Peers.Add(conn);
                if (m.Surprise) CoffeeSurprise.Subscribe(conn);
                if (m.FollowerAudio) FollowerAudio.Peers.Add(conn);
                if (m.ShieldAudio) ShieldLightning.AudioPeers.Add(conn);
                if (m.ExtendedWarning) extendedWarnings.Add(conn);
                // A repeated Subscribe returns here, so the current boosts are sent only once per
                // connection.
                if (!listeners.Add(conn)) return;
                // Only entries not yet expired are sent; held-open ones count, since infinity
                // exceeds any Now.
                foreach (var kv in expiry)
                    if (kv.Value > Expansion.Now)
                        conn.Send(new Drank { Player = kv.Key, Until = kv.Value });
            });
        }
    }

    [HarmonyPatch(typeof(BNetworkManager), "OnStartClient")]
    static class StartClient
    {
        static void Postfix()
        {
            ExpansionNetwork.Client();
            ItemVariants.StartClient();
            CourseEffectNetwork.StartClient();
            TradingPlaces.StartClient();
            FollowerAudio.StartClient();
            ShieldLightning.StartClient();
            CoffeeSurprise.StartClient();
            NetworkClient.RegisterHandler<Drank>(m =>
            {
                // On a host the server's own table is already authoritative, so echoed messages
                // are ignored.
                if (NetworkServer.active) return;
                // Until of 0 or less removes the entry, matching the bare Drank sent when
                // Invincible ends.
                if (m.Until > 0) expiry[m.Player] = m.Until;
                else expiry.Remove(m.Player);
            });
        }
    }

    [HarmonyPatch(typeof(BNetworkManager), "OnServerDisconnect")]
    static class Disconnect
    {
        /// <summary>
        /// Runs as a prefix so every peer set and subscription drops the connection before the
        /// manager handles the disconnect itself.
        /// </summary>
        static void Prefix(NetworkConnectionToClient __0)
        {
            VehicleGuidance.Peers.Remove(__0);
            ExpansionNetwork.Disconnect(__0);
            ItemVariants.Disconnect(__0);
            CourseEffectNetwork.Peers.Remove(__0);
            HomeGuidance.Peers.Remove(__0);
            HomeGuidance.BallPredictionPeers.Remove(__0);
            TradingPlaces.Peers.Remove(__0);
            FollowerAudio.Peers.Remove(__0);
            ShieldLightning.AudioPeers.Remove(__0);
            CoffeeSurprise.Disconnect(__0);
            listeners.Remove(__0); extendedWarnings.Remove(__0);
        }
    }

    [HarmonyPatch(typeof(BNetworkManager), "OnStopServer")]
    static class StopServer
    {
        static void Postfix()
        {
            ExpansionNetwork.Clear();
            ItemVariants.Clear();
            CourseEffectNetwork.StopServer();
            TradingPlaces.Peers.Clear(); TradingPlaces.Cancel();
            FollowerAudio.Peers.Clear();
            ShieldLightning.AudioPeers.Clear();
            CoffeeSurprise.StopServer();
            // All boost and subscriber state belongs to the server session, so all of it is
            // cleared together.
            expiry.Clear(); listeners.Clear(); extendedWarnings.Clear();
        }
    }

    [HarmonyPatch(typeof(BNetworkManager), "OnStopClient")]
    static class StopClient
    {
        static void Postfix()
        {
            ExpansionNetwork.Clear();
            // A host keeps shared state while the server still runs; a pure client resets it.
            if (!NetworkServer.active) Expansion.Reset();
            CourseEffectNetwork.StopClient();
            CoffeeSurprise.StopClient();
            // Cleared so the next connection sends Subscribe again from Tick.
            subscribed = null;
            if (!NetworkServer.active) { expiry.Clear(); ItemVariants.Clear(); }
        }
    }

    /// <summary>
    /// Holds a tracked expiry open while Invincible is on, and ends the boost
    /// when Invincible goes away, telling listeners when running on the server.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "OnStatusEffectsChanged")]
    static class BoostChanged
    {
        static void Postfix(PlayerMovement __instance, StatusEffect __0, StatusEffect __1)
        {
            // Only players with a tracked boost are touched; others return at once.
            uint id = __instance.netId;
            if (!expiry.ContainsKey(id)) return;
            // If the second argument contains Invincible the entry is pinned open. If only the
            // first does, Invincible was lost and the boost ends at once, rather than at its timed
            // end.
            if (__1.HasEffect(StatusEffect.Invincible)) { expiry[id] = double.PositiveInfinity; return; }
            if (__0.HasEffect(StatusEffect.Invincible))
            {
                expiry.Remove(id);
                // Only the server announces the end; the bare Drank carries Until 0, which clients
                // treat as removal.
                if (__instance.isServer)
                    foreach (var c in listeners) c.Send(new Drank { Player = id });
            }
        }
    }

    /// <summary>
    /// Player is the netId the boost belongs to; Until is the end time, where 0 means removed.
    /// </summary>
    struct Drank : NetworkMessage { public uint Player; public double Until; }
    /// <summary>
    /// Each flag asks the server to add the sender to one feature's peers; the field order is the
    /// wire order used by Install.
    /// </summary>
    struct Subscribe : NetworkMessage
    {
        public bool ExtendedWarning;
        public bool Surprise;
        public bool FollowerAudio;
        public bool ShieldAudio;
        public bool Swap;
        public bool CourseEffects;
        public bool HomeFlight;
        public bool Variants;
        public bool BallPrediction;
        public bool SwapFlash;
        public bool VehiclePrediction;
    }
}
