/*
 * Adds a networked surprise parcel to the game. The server spawns a random-item pickup, attaches a
 * CoffeeParcel that hides its meshes behind a cup model, and sends its net id to subscribed
 * clients so they dress the same object. Clients queue any State message whose object has not
 * spawned yet and retry it from Tick. Harmony patches route pickup of a parcel into
 * CoffeeInventory, relabel its interact text, and arm it when a swing or item hits it. An armed
 * parcel that reaches a player passes the impact to that player's CoffeeCarrier and destroys
 * itself, which broadcasts Removed.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

internal static class CoffeeSurprise
{
    /// <summary>
    /// World and Removed share the world queue, Held and Empty the held queue, and the rest the
    /// stain queue. Removed, Empty and Clean are never kept for retry.
    /// </summary>
    internal enum Change : byte { World, Removed, Held, Empty, Stained, Slowing, Clean }

    internal struct State : NetworkMessage { public Change Kind; public uint Id; public double Until; }

    /// <summary>
    /// The item a held parcel occupies in the inventory. Using it goes through the landmine command,
    /// where CoffeeInventory turns an issued parcel into its surprise.
    /// </summary>
    internal static readonly ItemType CustomItem = ItemType.Landmine;

    /// <summary>
    /// Matches CourseManager.ServerSpawnItem with the manager instance as the first argument, so
    /// the bound delegate can call it on any instance.
    /// </summary>
    internal delegate PhysicalItem SpawnPhysical(CourseManager manager, ItemType type, int uses,
        Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 spin,
        PlayerInventory spawner, ItemUseId use, bool networkSpawn);

    /// <summary>
    /// Server side only: the connections that have subscribed. Broadcast sends to these alone.
    /// </summary>
    private static readonly HashSet<NetworkConnectionToClient> peers = new HashSet<NetworkConnectionToClient>();
    /// <summary>
    /// Client side: ids announced as parcels and not yet removed. WorldView reads it to dress items
    /// that start after their id is known.
    /// </summary>
    private static readonly HashSet<uint> worldIds = new HashSet<uint>();
    /// <summary>
    /// Each queue is keyed by net id, so a newer message for an id replaces the older one instead
    /// of stacking behind it.
    /// </summary>
    private static readonly Dictionary<uint, State> pendingWorld = new Dictionary<uint, State>();
    private static readonly Dictionary<uint, State> pendingHeld = new Dictionary<uint, State>();
    private static readonly Dictionary<uint, State> pendingStains = new Dictionary<uint, State>();
    /// <summary>
    /// Reused scratch list, so Flush can remove applied entries after it has finished enumerating
    /// the dictionary.
    /// </summary>
    private static readonly List<uint> applied = new List<uint>();
    internal static readonly SpawnPhysical SpawnItem = AccessTools.MethodDelegate<SpawnPhysical>(
        AccessTools.Method(typeof(CourseManager), "ServerSpawnItem",
        new Type[] { typeof(ItemType), typeof(int), typeof(Vector3), typeof(Quaternion), typeof(Vector3),
            typeof(Vector3), typeof(PlayerInventory), typeof(ItemUseId), typeof(bool) }));

    internal static bool Enabled => ChaosRules.Configured(ChaosKey.Coffee)
        && ChaosRules.Value(ChaosKey.CoffeeMess) > 0f;
    // Fart rolls with or without the option; Coffee follows the option
    internal static bool Available(ParcelKind kind) => kind == ParcelKind.Fart
        || (kind == ParcelKind.Coffee && Enabled);

    /// <summary>
    /// Serializers are registered by hand, and the write order (byte, uint, double; bool, vector)
    /// must match the read order exactly. Run this before any message is sent.
    /// </summary>
    internal static void Install(Harmony h)
    {
        Writer<State>.write = (w, m) =>
        {
            w.WriteByte((byte)m.Kind); w.WriteUInt(m.Id); w.WriteDouble(m.Until);
        };
        Reader<State>.read = r => new State
        { Kind = (Change)r.ReadByte(), Id = r.ReadUInt(), Until = r.ReadDouble() };
        Writer<Launch>.write = (w, m) =>
        {
            w.WriteBool(m.Shoot); w.WriteVector3(m.Aim);
        };
        Reader<Launch>.read = r => new Launch
        { Shoot = r.ReadBool(), Aim = r.ReadVector3() };
        CoffeeInventory.Install(h);
        h.PatchAll(typeof(Pickup));
        h.PatchAll(typeof(WorldView));
        h.PatchAll(typeof(ItemLabel));
        h.PatchAll(typeof(Club));
        h.PatchAll(typeof(Gun));
    }

    internal static void StartServer()
    {
        NetworkServer.RegisterHandler<Launch>((conn, msg) => { });
    }

    internal static void StartClient()
    {
        NetworkClient.RegisterHandler<State>(Receive, true);
    }

    internal static void Disconnect(NetworkConnectionToClient conn) => peers.Remove(conn);
    internal static void StopServer() => peers.Clear();
    internal static void StopClient()
    {
        worldIds.Clear(); pendingWorld.Clear(); pendingHeld.Clear(); pendingStains.Clear();
    }

    /// <summary>
    /// A duplicate subscribe returns at once, so a peer gets only one snapshot. It sends World for
    /// every spawned parcel, then lets each carrier send its own state straight to this connection.
    /// </summary>
    internal static void Subscribe(NetworkConnectionToClient conn)
    {
        if (!peers.Add(conn)) return;
        foreach (CoffeeParcel parcel in UnityEngine.Object.FindObjectsByType<CoffeeParcel>(FindObjectsSortMode.None))
            if (parcel.Id != 0) conn.Send(new State { Kind = Change.World, Id = parcel.Id });
        foreach (CoffeeCarrier carrier in UnityEngine.Object.FindObjectsByType<CoffeeCarrier>(FindObjectsSortMode.None))
            carrier.Snapshot(conn);
    }

    internal static void Broadcast(uint id, Change kind, double until = 0)
    {
        // An id of 0 means the object has no net id yet, so there is nothing clients could match.
        if (id == 0 || !NetworkServer.active) return;
        State state = new State { Kind = kind, Id = id, Until = until };
        foreach (NetworkConnectionToClient peer in peers)
            if (peer.isReady) peer.Send(state);
    }

    /// <summary>
    /// The host returns here because it already holds the real objects. Example: Held for id 42
    /// arrives before player 42 has spawned, so Apply fails and the message is stored until Tick
    /// applies it. A later Empty for 42 first removes that stored Held, so the stale state can
    /// never apply.
    /// </summary>
    private static void Receive(State msg)
    {
        if (NetworkServer.active) return;
        if (msg.Kind == Change.World) worldIds.Add(msg.Id);
        if (msg.Kind == Change.Removed) worldIds.Remove(msg.Id);
        Dictionary<uint, State> queue = msg.Kind is Change.World or Change.Removed ? pendingWorld
            : msg.Kind is Change.Held or Change.Empty ? pendingHeld : pendingStains;
        queue.Remove(msg.Id);
        if (!Apply(msg) && (msg.Kind is Change.World or Change.Held or Change.Stained or Change.Slowing))
            queue[msg.Id] = msg;
    }

    /// <summary>
    /// Returns true as soon as the identity exists, even when it has neither component, so the
    /// message counts as handled. Removed does nothing further here, and World adds a parcel only
    /// to an item that lacks one.
    /// </summary>
    private static bool Apply(State msg)
    {
        if (!NetworkClient.spawned.TryGetValue(msg.Id, out NetworkIdentity identity) || identity == null) return false;
        if (msg.Kind == Change.World)
        {
            if (identity.TryGetComponent(out PhysicalItem item) && !item.TryGetComponent(out CoffeeParcel parcel))
                item.gameObject.AddComponent<CoffeeParcel>().Init(item, null);
        }
        else if (msg.Kind is not Change.Removed && identity.TryGetComponent(out PlayerInfo player))
            Carrier(player).Apply(msg.Kind, msg.Until);
        return true;
    }

    /// <summary>
    /// Uses two passes, because removing keys while enumerating the dictionary would throw.
    /// </summary>
    private static void Flush(Dictionary<uint, State> queue)
    {
        if (queue.Count == 0) return;
        applied.Clear();
        foreach (KeyValuePair<uint, State> pair in queue)
            if (Apply(pair.Value)) applied.Add(pair.Key);
        foreach (uint id in applied) queue.Remove(id);
    }

    internal static void Tick()
    {
        if (NetworkServer.active) return;
        // World parcels are flushed before carrier states, held before stains.
        Flush(pendingWorld); Flush(pendingHeld); Flush(pendingStains);
    }

    internal static CoffeeCarrier Carrier(PlayerInfo p)
    {
        // Adds the carrier on first use, so callers on either side can assume one exists.
        return p.GetComponent<CoffeeCarrier>() ?? p.gameObject.AddComponent<CoffeeCarrier>();
    }

    /// Server only. Returns false when unavailable or nothing could be spawned
    internal static bool Spawn(Vector3 point, Vector3 velocity, PlayerInfo source,
        ParcelKind kind = ParcelKind.Coffee, float dropScale = 1f)
    {
        // Only the server spawns parcels, and only kinds that are currently available.
        if (!NetworkServer.active || !Available(kind)) return false;
        PhysicalItem shell;
        // The game's spawner is called with networkSpawn false, so the parcel is attached before
        // NetworkServer.Spawn below. Without a course manager, only Fart can drop, through
        // HostItemDrop.
        if (CourseManager.HasInstance)
            shell = SpawnItem(CourseManager.Instance, ItemType.RandomItem, 1,
                point, Quaternion.identity, velocity, Vector3.zero, null, ItemUseId.Invalid, false);
        else if (kind == ParcelKind.Fart && GameManager.AllItems.TryGetItemData(ItemType.RandomItem, out ItemData data))
            shell = HostItemDrop.Spawn(data, point, Quaternion.identity, velocity);
        else return false;
        if (shell == null) return false;
        shell.transform.localScale *= dropScale;
        CoffeeParcel parcel = shell.gameObject.AddComponent<CoffeeParcel>();
        parcel.Kind = kind;
        // Init arms the parcel at once when a source is given, so a thrown cup can hit from its
        // first step.
        parcel.Init(shell, source);
        NetworkServer.Spawn(shell.gameObject);
        // The net id exists only after NetworkServer.Spawn, so Id stays 0 until here and OnDestroy
        // sends no Removed before it is set.
        parcel.Id = shell.netId;
        Broadcast(shell.netId, Change.World);
        return true;
    }

    [HarmonyPatch(typeof(NetworkIdentity), "OnStartClient")]
    private static class WorldView
    {
        /// <summary>
        /// Dresses an item as soon as it starts on a client whose id is already known, without
        /// waiting for the next Tick.
        /// </summary>
        private static void Postfix(NetworkIdentity __instance)
        {
            if (!NetworkServer.active && worldIds.Contains(__instance.netId)
                && __instance.TryGetComponent(out PhysicalItem item)
                && !item.TryGetComponent<CoffeeParcel>(out _))
                item.gameObject.AddComponent<CoffeeParcel>().Init(item, null);
        }
    }

    // Both names are random-rolled, so the cup must carry its own
    [HarmonyPatch(typeof(PhysicalItem), nameof(PhysicalItem.InteractString), MethodType.Getter)]
    private static class ItemLabel
    {
        private const string Key = "CCBG_COFFEE_SURPRISE";
        private static void Postfix(PhysicalItem __instance, ref LocalizedString __result)
        {
            // Only parcels are relabelled, and only when the game produced a label.
            if (__result == null || !__instance.TryGetComponent<CoffeeParcel>(out _)) return;
            StringTable table = LocalizationSettings.StringDatabase.GetTable(__result.TableReference, null);
            if (table == null) return;
            // The entry is added at runtime to whichever table the original label used, then the
            // label is pointed at it.
            if (table.GetEntry(Key) == null) table.AddEntry(Key, "Coffee Surprise");
            __result = new LocalizedString(__result.TableReference, Key);
        }
    }

    [HarmonyPatch(typeof(PhysicalItem), "UserCode_CmdGiveToPlayer__PlayerInventory__NetworkConnectionToClient")]
    private static class Pickup
    {
        /// <summary>
        /// Replaces each call to PlayerInventory.ServerTryAddItem in the command body. The
        /// inventory, type and uses are already on the stack, so pushing argument 0 (the item) and
        /// argument 2 (the sender) completes the arguments for Give.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction instruction in code)
                if (instruction.operand is System.Reflection.MethodInfo method
                    && method.DeclaringType == typeof(PlayerInventory)
                    && method.Name == nameof(PlayerInventory.ServerTryAddItem))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_2);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Pickup), nameof(Give)));
                }
                else yield return instruction;
        }

        private static bool Give(PlayerInventory inv, ItemType type, int uses, PhysicalItem item,
            NetworkConnectionToClient sender)
        {
            // Items that are not parcels take the game's normal path unchanged.
            if (!item.TryGetComponent(out CoffeeParcel parcel)) return inv.ServerTryAddItem(type, uses);
            PlayerInfo player = inv.PlayerInfo;
            // The host's own player may have a null or local sender. Any other pickup must come
            // from the connection that owns the player.
            bool host = player == GameManager.LocalPlayerInfo
                && (sender == null || sender == NetworkServer.localConnection);
            if (!host && (sender == null || player.connectionToClient != sender))
                return false;
            // Rejects spectators, knocked-out players and pickups from more than 4 m away (16 is 4
            // squared).
            if (!Available(parcel.Kind) || player.AsSpectator.IsSpectating
                || player.Movement.IsKnockedOutOrRecovering
                || (player.transform.position - item.transform.position).sqrMagnitude > 16f)
                return false;
            return CoffeeInventory.Give(inv, Carrier(player), parcel.Kind);
        }
    }

    /// <summary>
    /// Its serializers are registered in Install, and the server registers a handler for it.
    /// </summary>
    private struct Launch : NetworkMessage { public bool Shoot; public Vector3 Aim; }

    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwingInternal")]
    private static class Club
    {
        /// <summary>
        /// __7 is the eighth argument of the patched method. A golf swing that hits a parcel arms
        /// it with the swinger as its source.
        /// </summary>
        private static void Postfix(Hittable __instance, PlayerGolfer __7)
        {
            if (NetworkServer.active && __7 != null
                && __instance.TryGetComponent(out CoffeeParcel parcel)) parcel.Arm(__7.PlayerInfo);
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
    private static class Gun
    {
        /// <summary>
        /// __6 is the seventh argument. An item hit arms the parcel with that inventory's player as
        /// its source.
        /// </summary>
        private static void Postfix(Hittable __instance, PlayerInventory __6)
        {
            if (NetworkServer.active && __6 != null
                && __instance.TryGetComponent(out CoffeeParcel parcel)) parcel.Arm(__6.PlayerInfo);
        }
    }
}

internal sealed class CoffeeParcel : MonoBehaviour
{
    /// <summary>
    /// Opens the private method as a delegate taking the Hittable first, so TryHit can reassign who
    /// is responsible for the projectile.
    /// </summary>
    private static readonly Action<Hittable, PlayerGolfer, bool> BecomeProjectile =
        AccessTools.MethodDelegate<Action<Hittable, PlayerGolfer, bool>>(
            AccessTools.Method(typeof(Hittable), "BecomeSwingProjectile"));
    /// <summary>
    /// The server-assigned net id. It is set only by CoffeeSurprise.Spawn, so it stays 0 on
    /// clients.
    /// </summary>
    internal uint Id;
    internal ParcelKind Kind = ParcelKind.Coffee;
    private PhysicalItem item;
    private PlayerInfo source;
    /// <summary>
    /// Position at the previous physics step, used as the start of each sweep.
    /// </summary>
    private Vector3 previous;
    /// <summary>
    /// Set before any impact, so a parcel hits at most once.
    /// </summary>
    private bool spent;
    private bool armed;
    /// <summary>
    /// Time until which the source cannot be hit by their own parcel, so it does not strike them as
    /// it leaves.
    /// </summary>
    private float ignoreSourceUntil;

    /// <summary>
    /// Rendering is replaced on every side. The native hit hook and arming happen on the server
    /// only, and continuous collision keeps a fast throw from passing through players.
    /// </summary>
    internal void Init(PhysicalItem shell, PlayerInfo launcher)
    {
        item = shell;
        previous = transform.position;
        if (NetworkServer.active)
            item.AsEntity.AsHittable.HitAsSwingProjectile += OnNativeHit;
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>()) renderer.enabled = false;
        CoffeeModel.Make(transform, Vector3.zero, 0.38f, false);
        if (NetworkServer.active && launcher != null)
        {
            Arm(launcher);
            item.AsEntity.Rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }
    }

    internal void Arm(PlayerInfo owner) { source = owner; armed = true; ignoreSourceUntil = Time.time + 0.35f; }

    /// <summary>
    /// Sweeps the path travelled since the last step. Example: at a 0.02 s step, moving 0.06 m is 3
    /// m/s, above 2.5, so the path is swept. A jump of 5 m or more is skipped.
    /// </summary>
    private void FixedUpdate()
    {
        if (!NetworkServer.active || spent || item == null) return;
        if (!CoffeeSurprise.Available(Kind))
        {  // The option left: let spawned cups leave rather than stain
            spent = true;
            NetworkServer.Destroy(gameObject);
            return;
        }
        Vector3 current = item.AsEntity.Rigidbody.position;
        Vector3 delta = current - previous;
        float distance = delta.magnitude;
        if (armed && distance > 0.001f && distance < 5f
            && distance / Time.fixedDeltaTime > 2.5f)
        {
            RaycastHit[] hits = Physics.SphereCastAll(previous, .17f, delta / distance, distance,
                GameManager.LayerSettings.FreezeBombHittablesMask, QueryTriggerInteraction.Collide);
            // Hits are sorted nearest first, so the first player along the path is struck and the
            // loop stops there.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // A distance of 0 means the sphere began inside the collider, so the closest point
                // to the start is used instead.
                Vector3 point = hit.distance > 0 ? hit.point : hit.collider.ClosestPoint(previous);
                if (TryHit(hit.collider, point, -hit.normal, delta / Time.fixedDeltaTime, false)) break;
            }
        }
        previous = current;
        // A cup that has come to rest is disarmed, so walking into it later does nothing.
        if (item.AsEntity.Rigidbody.IsSleeping()) armed = false;
    }

    private void OnCollisionEnter(Collision c)
    {
        // Slow contacts are ignored; 2.5 squared is compared with the squared speed.
        if (!NetworkServer.active || !armed || spent || c.contactCount == 0
            || c.relativeVelocity.sqrMagnitude <= 2.5f * 2.5f) return;
        // While the game treats the cup as its own swing projectile, OnNativeHit handles the hit
        // instead.
        if (item.AsEntity.AsHittable.SwingProjectileState != SwingProjectileState.NotInProjectileMode) return;
        ContactPoint contact = c.GetContact(0);
        TryHit(c.collider, contact.point, -contact.normal, c.relativeVelocity, true);
    }

    /// <summary>
    /// Returns false so the sweep can try the next collider. Velocity from the sweep is absolute,
    /// so the player's point velocity is subtracted to get closing speed. Force is that speed
    /// placed between the settings' minimum and maximum as 0 to 1: with 5 and 15, a speed of 10
    /// gives 0.5.
    /// </summary>
    private bool TryHit(Collider c, Vector3 point, Vector3 direction, Vector3 velocity, bool relative)
    {
        PlayerInfo player = c.GetComponentInParent<PlayerInfo>();
        if (player == null || player.AsSpectator.IsSpectating
            || (player == source && Time.time < ignoreSourceUntil)) return false;
        if (!CoffeeSurprise.Available(Kind) || player.AsEntity.IsDestroyed || source == null
            || player.IsElectromagnetShieldActive) return false;
        spent = true;
        Hittable hittable = item.AsEntity.AsHittable;
        SwingHittableSettings settings = hittable.SwingSettings;
        if (!relative) velocity -= player.AsEntity.GetNetworkedPointVelocity(point);
        float closingSpeed = Mathf.Abs(Vector3.Dot(velocity, direction));
        float force = Mathf.InverseLerp(settings.ProjectileMinHitCollisionSpeed,
            settings.ProjectileMaxHitCollisionSpeed, closingSpeed);
        bool reflected = hittable.SwingProjectileState == SwingProjectileState.BecomingReflectedSwingProjectile;
        // A reflected cup credits the player who reflected it; otherwise the hit is credited to
        // the source.
        PlayerGolfer responsible = reflected && hittable.ResponsibleSwingProjectilePlayer != null
            ? hittable.ResponsibleSwingProjectilePlayer : source.AsGolfer;
        PlayerGolfer previousResponsible = hittable.PreviousResponsibleSwingProjectilePlayer;
        ProjectileReflectionData reflection = new ProjectileReflectionData
        { isReflected = reflected, previouslyResponsiblePlayer = previousResponsible != null
            ? previousResponsible.PlayerInfo : null };
        // The cup is made a projectile of the responsible golfer before the hit, so the game
        // attributes the hit to them.
        if (hittable.ResponsibleSwingProjectilePlayer != responsible)
            BecomeProjectile(hittable, responsible, false);
        player.AsHittable.HitWithSwingProjectile(
            player.transform.InverseTransformPoint(point), direction, force,
            hittable, false, SwingType.Default, reflection, responsible);
        hittable.ServerStopBeingSwingProjectile(true);
        Consume(player);
        return true;
    }

    private void OnNativeHit(Hittable target, bool wasHoming)
    {
        if (spent || !armed || !CoffeeSurprise.Available(Kind) || !target.AsEntity.IsPlayer) return;
        spent = true;
        Consume(target.AsEntity.PlayerInfo);
    }

    /// <summary>
    /// Destroying the object triggers OnDestroy, which tells clients the parcel is gone.
    /// </summary>
    private void Consume(PlayerInfo victim)
    {
        CoffeeSurprise.Carrier(victim).Impact(Kind);
        NetworkServer.Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // The checks stop the event from being removed from parts that were already torn down.
        if (item != null && item.AsEntity != null && item.AsEntity.AsHittable != null)
            item.AsEntity.AsHittable.HitAsSwingProjectile -= OnNativeHit;
        if (NetworkServer.active && Id != 0) CoffeeSurprise.Broadcast(Id, CoffeeSurprise.Change.Removed);
    }
}
