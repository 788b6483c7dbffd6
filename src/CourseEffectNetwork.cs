/*
 * Connects a set of course-effect subsystems to Mirror messaging. Install registers serializers
 * for three message structs and a patch on a knockout-collision check. StartClient registers the
 * client handlers, and Subscribe adds a peer and sends it the current state. StopServer and
 * StopClient clear that state. Driver Hunt tags map a cart's netId to its hitter and an end time;
 * the server keeps them and mirrors them to subscribed clients, and a Tag with Hitter 0 means
 * removal. Follow launches are applied at once for the local player or sent to that golfer's own
 * connection.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

internal static class CourseEffectNetwork
{
    /// <summary>
    /// Subscribed connections. Mark, Forget and LaunchGolfer send only to connections in this set.
    /// </summary>
    internal static readonly HashSet<NetworkConnectionToClient> Peers = [];
    /// <summary>
    /// One tag per cart netId. A later Mark on the same cart overwrites the earlier hitter and end
    /// time.
    /// </summary>
    private static readonly Dictionary<uint, Tag> tags = [];

    internal static void Install(Harmony harmony)
    {
        ShootOrDie.Install();
        DriveThrough.Install();
        RoundRelocation.Install();
        LuckyBoxes.Install();
        EffectReveal.Install();
        SizeEvents.Install();
        HomeGuidance.Install();
        VehicleGuidance.Install();
        Writer<Hop>.write = (w, m) =>
        {
            w.WriteUInt(m.Box); w.WriteVector3(m.From);
            w.WriteVector3(m.To); w.WriteDouble(m.Start);
            w.WriteFloat(m.Duration);
        };
        // Duration is read only when at least 4 bytes remain. A Hop without the trailing float
        // still reads, with Duration 0.48f.
        Reader<Hop>.read = r => new Hop
        {
            Box = r.ReadUInt(), From = r.ReadVector3(), To = r.ReadVector3(),
            Start = r.ReadDouble(), Duration = r.Remaining >= 4 ? r.ReadFloat() : 0.48f
        };
        Writer<Tag>.write = (w, m) =>
        { w.WriteUInt(m.Cart); w.WriteUInt(m.Hitter); w.WriteDouble(m.End); };
        Reader<Tag>.read = r => new Tag
            { Cart = r.ReadUInt(), Hitter = r.ReadUInt(), End = r.ReadDouble() };
        Writer<Launch>.write = (w, m) =>
        { w.WriteUInt(m.Player); w.WriteVector3(m.Velocity); };
        Reader<Launch>.read = r => new Launch { Player = r.ReadUInt(), Velocity = r.ReadVector3() };
        harmony.PatchAll(typeof(SafeFromTaggedCart));
    }

    internal static void StartClient()
    {
        ShootOrDie.Listen();
        DriveThrough.Listen();
        RoundRelocation.Listen();
        LuckyBoxes.Listen();
        EffectReveal.Listen();
        SizeEvents.Listen();
        HomeGuidance.StartClient();
        VehicleGuidance.Listen();
        NetworkClient.RegisterHandler<Hop>(CatchBoxes.Receive);
        NetworkClient.RegisterHandler<Tag>((m) =>
        {
            // Forget sends a Tag with only Cart set, so Hitter is 0 and the client drops its copy.
            if (m.Hitter == 0) tags.Remove(m.Cart);
            else tags[m.Cart] = m;
        });
        NetworkClient.RegisterHandler<Launch>(Apply);
    }

    internal static void Subscribe(NetworkConnectionToClient conn)
    {
        // A repeat subscription returns here, so snapshots and tags are not sent twice.
        if (!Peers.Add(conn)) return;
        CatchBoxes.Snapshot(conn); BallEffects.Snapshot(conn); SizeEvents.Snapshot(conn);
        ShootOrDie.Snapshot(conn); LuckyBoxes.Snapshot(conn);
        // Expired tags stay in the dictionary until Expire or Forget removes them, so they are
        // filtered out here.
        foreach (Tag tag in tags.Values)
            if (tag.End > Expansion.Now) conn.Send(tag);
    }

    internal static void StopServer()
    {
        IceAge.Clear(); LuckyBoxes.Disconnect(); ShootOrDie.Clear();
        SizeEvents.Clear(); VehicleGuidance.Clear();
        Peers.Clear(); HomeGuidance.Peers.Clear(); HomeGuidance.BallPredictionPeers.Clear(); tags.Clear();
        CatchBoxes.Clear();
        CourseEffects.Reset();
        LostItems.Clear();
    }

    internal static void StopClient()
    {
        DriveThrough.Clear(); GhostGolfers.Clear(); EffectReveal.Clear(); HomeGuidance.ClearClient();
        // When this process is also the server, StopServer owns this shared state. Only a pure
        // client clears it here.
        if (!NetworkServer.active)
        {
            LuckyBoxes.Disconnect(); ShootOrDie.Clear(); SizeEvents.Clear();
            VehicleGuidance.Clear(); RubberBalls.Clear(); tags.Clear();
            CatchBoxes.Clear();
            CourseEffects.Reset();
        }
    }

    // ---- Driver Hunt: shared server-time tags ----
    internal static void Mark(GolfCartInfo cart, PlayerInfo player)
    {
        // For example, with Now at 100 and a DriverHuntSeconds value of 8, End is 108.
        Tag msg = new() { Cart = cart.netId, Hitter = player.netId,
            End = Expansion.Now + ChaosRules.Value(ChaosKey.DriverHuntSeconds) };
        tags[msg.Cart] = msg;
        foreach (NetworkConnectionToClient peer in Peers) peer.Send(msg);
    }

    internal static void Forget(GolfCartInfo cart)
    {
        // Nothing is broadcast when the cart had no tag.
        if (!tags.Remove(cart.netId)) return;
        foreach (NetworkConnectionToClient peer in Peers) peer.Send(new Tag { Cart = cart.netId });
    }

    internal static bool Tagged(GolfCartInfo cart)
        => cart != null && tags.TryGetValue(cart.netId, out Tag tag) && tag.End > Expansion.Now;

    /// <summary>
    /// Immunity applies only to the player recorded as the tag's hitter, and only until End.
    /// </summary>
    internal static bool Immune(GolfCartInfo cart, PlayerInfo p)
        => cart != null && p != null && tags.TryGetValue(cart.netId, out Tag tag)
            && tag.Hitter == p.netId && tag.End > Expansion.Now;

    internal static bool Expire(GolfCartInfo cart)
    {
        // The tag is kept (false) when there is none, or when it is unexpired and DriverHunt is
        // configured at 0.5 or more. An expired tag, or a live tag with Driver Hunt off, is
        // forgotten and broadcast, and the method returns true.
        if (!tags.TryGetValue(cart.netId, out Tag tag) || tag.End > Expansion.Now
            && ChaosRules.Configured(ChaosKey.DriverHunt)
            && ChaosRules.Value(ChaosKey.DriverHunt) >= 0.5f) return false;
        Forget(cart);
        return true;
    }

    /// <summary>
    /// Bound once by reflection to PlayerMovement's "Unground" method. Apply calls it before
    /// setting the velocity.
    /// </summary>
    private static readonly Action<PlayerMovement, bool> Unground = AccessTools.MethodDelegate<Action<PlayerMovement, bool>>(
        AccessTools.Method(typeof(PlayerMovement), "Unground"));

    // ---- Follow: golfers launch with their shot's velocity ----
    internal static void LaunchGolfer(PlayerInfo p, Vector3 velocity)
    {
        Launch msg = new() { Player = p.netId, Velocity = velocity };
        // A remote golfer whose connection never subscribed gets no launch.
        if (p.isLocalPlayer) Apply(msg);
        else if (Peers.Contains(p.connectionToClient)) p.connectionToClient.Send(msg);
    }

    private static void Apply(Launch m)
    {
        PlayerInfo p = GameManager.LocalPlayerInfo;
        // Runs on the receiving client and applies only to its own player. Respawning, drowning or
        // seated players are skipped.
        if (!EventWorld.Playing(p) || p.netId != m.Player || p.Movement.IsRespawningOrDrowning
            || p.ActiveGolfCartSeat.golfCart != null) return;
        Rigidbody body = p.AsEntity.Rigidbody;
        if (body == null || body.isKinematic) return;
        Unground(p.Movement, true);
        body.WakeUp();
        body.linearVelocity = m.Velocity;
    }

    internal struct Hop : NetworkMessage { public uint Box; public Vector3 From, To; public double Start; public float Duration; }
    private struct Tag : NetworkMessage { public uint Cart, Hitter; public double End; }
    private struct Launch : NetworkMessage { public uint Player; public Vector3 Velocity; }

    [HarmonyPatch]
    private static class SafeFromTaggedCart
    {
        /// <summary>
        /// Single throws when zero or several PlayerMovement methods match this name prefix, so the
        /// patch fails instead of patching the wrong method.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.GetDeclaredMethods(typeof(PlayerMovement)).Single(m =>
                m.Name.StartsWith("<OnCollisionEnter>g__HandlePotentiallyKnockingOutCollision", StringComparison.Ordinal));

        /// <summary>
        /// Each HashSet&lt;GolfCartInfo&gt;.Contains call becomes argument 0 plus a call to
        /// Protected. The set and cart already on the stack become Protected's first two arguments.
        /// Moving labels keeps jumps that pointed at the removed call valid.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var contains = AccessTools.Method(typeof(HashSet<GolfCartInfo>), nameof(HashSet<GolfCartInfo>.Contains));
            foreach (CodeInstruction instruction in code)
                if (instruction.Calls(contains))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    yield return CodeInstruction.Call(typeof(SafeFromTaggedCart), nameof(Protected));
                }
                else yield return instruction;
        }

        /// <summary>
        /// The cart counts as contained when the set has it, or when the moving player is the
        /// cart's tagged hitter.
        /// </summary>
        private static bool Protected(HashSet<GolfCartInfo> original, GolfCartInfo cart, PlayerMovement mover)
            => original.Contains(cart) || CourseEffectNetwork.Immune(cart, mover.PlayerInfo);
    }
}
