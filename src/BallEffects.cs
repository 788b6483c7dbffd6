/*
 * Keeps per-ball flight state for chaos events in a static dictionary keyed by Mirror netId, on
 * both server and clients. Swing, Hit, Step and DecoyTick change that state on the server, and
 * Send copies it to peers as Motion messages. Clients apply those messages in the Listen handler,
 * and Snapshot sends the whole table to a joining connection. Step runs per physics step for
 * Sticky pinning, Seek, Drone and MagnetCup. The nested Harmony patches reroute stroke counting,
 * hit permission, stationary checks, teleports, out-of-bounds returns, hole entry and ball markers
 * through this state. Install registers the Motion serializers that Send and Listen use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using Ara;
using Cysharp.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using Mirror;

internal static class BallEffects
{
    /// <summary>
    /// Flags packs five booleans as 1 Struck, 2 Airborne, 4 Armed, 8 Stuck, 16 Decoy; Message packs
    /// them and Listen unpacks them. Point is local to the Anchor object when Anchor is nonzero,
    /// and world space otherwise.
    /// </summary>
    internal struct Motion : NetworkMessage { public uint Id, Anchor, Hitter; public double SafeUntil; public byte Flags; public Vector3 Point; }

    /// <summary>
    /// One ball's effect state, created lazily by Get and dropped by Forget or Reset.
    /// </summary>
    internal sealed class Flight
    {
        // The look token makes sure an old model cannot arrive late on a reused ball.
        internal uint Hitter; internal double SafeUntil;
        /// <summary>
        /// Set once a decoy has taken its owner ball's wind, flight and trail history, so
        /// UpdateDecoyLook copies them a single time.
        /// </summary>
        internal bool CopiedTrail;
        internal bool Struck, Airborne, Armed, Stuck, Decoy;
        /// <summary>
        /// Anchor 0 means the pin point is in world space; LocalAnchor caches the anchor's
        /// transform on this side. ReleasedSurface and IgnoreSurfaceUntil stop a ball that was just
        /// struck free from sticking again to the same collider.
        /// </summary>
        internal Vector3 Point; internal uint Anchor; internal Collider ReleasedSurface; internal double IgnoreSurfaceUntil; internal Transform LocalAnchor;
        /// <summary>
        /// SkinKey, Variation and SkinTeam record the look last requested, so a new model override
        /// starts only when one of them changes.
        /// </summary>
        internal CancellationTokenSource LookToken; internal string SkinKey; internal sbyte Variation;
        internal Team SkinTeam;

        /// <summary>
        /// Cancels and disposes the pending model override. Because the token is nulled, a second
        /// call does nothing.
        /// </summary>
        internal void CancelLook()
        {
            if (LookToken == null) return;
            LookToken.Cancel();
            LookToken.Dispose();
            LookToken = null;
        }
    }

    /// <summary>
    /// Entries exist for any ball that was swung, hit while tracked, armed or spawned as a decoy,
    /// on server and clients alike.
    /// </summary>
    private static readonly Dictionary<uint, Flight> flights = new Dictionary<uint, Flight>();
    /// <summary>
    /// Golfer netId to the decoys spawned around that golfer's own ball during Scammer; only the
    /// server fills it.
    /// </summary>
    private static readonly Dictionary<uint, List<GolfBall>> groups = new Dictionary<uint, List<GolfBall>>();
    /// <summary>
    /// Golfer ids whose decoy group DecoyTick must rebuild even though a group already exists.
    /// </summary>
    private static readonly HashSet<uint> regroup = new HashSet<uint>();
    /// <summary>
    /// Direct delegate to the body of Hittable's initial-state RPC, so CopyProjectile can replay
    /// projectile state on a copy locally, with a null connection.
    /// </summary>
    private static readonly Action<Hittable, NetworkConnectionToClient, SwingProjectileState, PlayerGolfer, PlayerGolfer>
        InitialProjectile = AccessTools.MethodDelegate<Action<Hittable, NetworkConnectionToClient, SwingProjectileState, PlayerGolfer, PlayerGolfer>>(AccessTools.Method(typeof(Hittable), "UserCode_RpcSetInitialState__NetworkConnectionToClient__SwingProjectileState__PlayerGolfer__PlayerGolfer"));
    private static readonly AccessTools.FieldRef<GolfBall, bool> WindAffected = AccessTools.FieldRefAccess<GolfBall, bool>("canBeAffectedByWind");
    private static readonly AccessTools.FieldRef<GolfBall, PuttingTrail> Putting = AccessTools.FieldRefAccess<GolfBall, PuttingTrail>("puttingTrailVfx");
    private static readonly AccessTools.FieldRef<Hittable, ProjectileTrail> Projectile = AccessTools.FieldRefAccess<Hittable, ProjectileTrail>("projectileTrailVfx");
    internal static readonly AccessTools.FieldRef<GolfBall, bool> InHole = AccessTools.FieldRefAccess<GolfBall, bool>("isInHole");
    /// <summary>
    /// epoch holds the Scammer end time seen when a run was set up, with 0 meaning no run is set
    /// up. nextCheck throttles DecoyTick.
    /// </summary>
    private static float epoch; private static double nextCheck;

    internal static void Install()
    {
        // Field order is Id, Flags, Anchor, Point, Hitter, SafeUntil, and the reader below must
        // keep it.
        Writer<Motion>.write = (w, m) =>
        {
            w.WriteUInt(m.Id); w.WriteByte(m.Flags); w.WriteUInt(m.Anchor);
            w.WriteVector3(m.Point); w.WriteUInt(m.Hitter); w.WriteDouble(m.SafeUntil);
        };
        // The trailing fields are optional. Hitter is read only if at least 12 bytes remain (4 for
        // it plus 8 for SafeUntil), and SafeUntil only if 8 remain. A shorter message leaves both
        // at 0, which ApplyGrace treats as no grace.
        Reader<Motion>.read = r => new Motion {
            Id = r.ReadUInt(), Flags = r.ReadByte(), Anchor = r.ReadUInt(), Point = r.ReadVector3(),
            Hitter = r.Remaining >= 12 ? r.ReadUInt() : 0, SafeUntil = r.Remaining >= 8 ? r.ReadDouble() : 0
        };
    }

    internal static void Listen() => NetworkClient.RegisterHandler<Motion>(m =>
    {
        // A host already holds the authoritative table, so it ignores the copies of its own
        // broadcasts.
        if (NetworkServer.active) return;
        var f = Get(m.Id);
        f.Struck = (m.Flags & 1) != 0;
        f.Airborne = (m.Flags & 2) != 0;
        f.Armed = (m.Flags & 4) != 0;
        f.Decoy = (m.Flags & 16) != 0;
        f.Stuck = (m.Flags & 8) != 0;
        // A changed anchor makes the cached transform wrong; Step resolves the new id from
        // NetworkClient.spawned.
        if (f.Anchor != m.Anchor) f.LocalAnchor = null;
        f.Anchor = m.Anchor;
        f.Point = m.Point;
        f.Hitter = m.Hitter; f.SafeUntil = m.SafeUntil;
    });

    private static Flight Get(uint id)
    {
        if (!flights.TryGetValue(id, out var f))
            flights[id] = f = new Flight();
        return f;
    }

    private static Motion Message(uint id, Flight f) => new Motion
    {
        Id = id,
        Hitter = f.Hitter, SafeUntil = f.SafeUntil,
        Anchor = f.Anchor, Point = f.Point,
        Flags = (byte)((f.Struck ? 1 : 0) | (f.Airborne ? 2 : 0) | (f.Armed ? 4 : 0) | (f.Stuck ? 8 : 0) | (f.Decoy ? 16 : 0))
    };

    /// <summary>
    /// Clients also call Swing, which calls this; only the server instance actually broadcasts.
    /// </summary>
    private static void Send(GolfBall b, Flight f)
    {
        if (!b.isServer) return;
        foreach (var c in CourseEffectNetwork.Peers) c.Send(Message(b.netId, f));
    }

    /// <summary>
    /// Sends one Motion per tracked ball, so a late joiner starts with the same flags, anchors and
    /// grace as the other peers.
    /// </summary>
    internal static void Snapshot(NetworkConnectionToClient c)
    {
        // Copied decoys are ordinary server-spawned balls, so normal Mirror
        // object spawn delivers their model. Flight state is the bit it lacks.
        foreach (var item in flights) c.Send(Message(item.Key, item.Value));
    }

    internal static bool IsDecoy(GolfBall b) =>
        b != null && flights.TryGetValue(b.netId, out var f) && f.Decoy;

    /// <summary>
    /// True for the golfer's own ball, or for a decoy that the golfer owns.
    /// </summary>
    internal static bool CountsForGolfer(GolfBall ball, PlayerGolfer golfer) =>
        golfer != null && ball != null && (golfer.OwnBall == ball || (IsDecoy(ball) && ball.Owner == golfer));

    /// <summary>
    /// A Stuck flag alone does not pin; Sticky must still be active.
    /// </summary>
    internal static bool IsPinned(GolfBall ball) =>
        flights.TryGetValue(ball.netId, out var f) && f.Stuck && ChaosEvents.Active(ChaosEvent.Sticky);

    /// <summary>Another player's ball may be hit when the rule allows it, when it is
    /// pinned, or during Communist or OtherBalls. Decoys are never permitted.</summary>
    private static bool PermitOtherBall(bool configured, GolfBall ball)
    {
        // A candidate that resolves to no golf ball leaves the rule's value unchanged.
        if (ball == null) return configured;
        if (IsDecoy(ball)) return false;
        return configured || IsPinned(ball)
            || ChaosEvents.Active(ChaosEvent.Communist) || ChaosEvents.Active(ChaosEvent.OtherBalls);
    }

    /// <summary>
    /// Runs for decoys with an owner. It refreshes grace, copies the owner ball's wind, flight and
    /// trail once, then keeps the decoy's model matched to the owner's cosmetics.
    /// </summary>
    internal static void UpdateDecoyLook(GolfBall ball)
    {
        if (!flights.TryGetValue(ball.netId, out var f) || !f.Decoy || ball.Owner == null) return;
        ApplyGrace(ball, f);
        if (!f.CopiedTrail && ball.Owner.OwnBall != null)
        {
            // The server copied wind and flight at spawn; clients copy them here.
            if (!ball.isServer)
            {
                WindAffected(ball) = WindAffected(ball.Owner.OwnBall);
                EventPhysics.CopyFlight(ball.Owner.OwnBall, ball);
            }
            CopyTrailHistory(ball.Owner.OwnBall, ball);
            f.CopiedTrail = true;
        }

        var c = ball.Owner.PlayerInfo?.Cosmetics;
        if (c == null || c.Switcher == null) return;
        var key = c.NetworkgolfBallCosmeticKey;
        var team = c.Switcher.GetEffectiveTeam();
        var variation = key?.variationIndex ?? 0;
        // Skips the restart while a load is live with the same key, variation and team, so the
        // async model load is not restarted every call.
        if (f.LookToken != null && f.SkinKey == key?.metadataKey && f.Variation == variation && f.SkinTeam == team) return;
        if (!ball.TryGetComponent(out PlayerCosmeticsObjectSwitcher switcher)) return;
        f.CancelLook();
        f.SkinKey = key?.metadataKey; f.Variation = variation; f.SkinTeam = team;
        // Linked to the ball's destroy token, so the override also stops when the decoy is
        // destroyed.
        f.LookToken = CancellationTokenSource.CreateLinkedTokenSource(ball.destroyCancellationToken);
        switcher.OverrideModel(key, c.Switcher, PlayerCosmeticsMetadata.Category.gameObject, f.LookToken.Token).Forget();
    }

    /// <summary>
    /// Called for every struck ball on both sides. The server's call is the one that reaches peers.
    /// </summary>
    internal static void Swing(GolfBall b, PlayerGolfer hitter)
    {
        if (hitter == null) return;
        var f = Get(b.netId);
        // Striking a stuck ball must free it from its surface; ignore
        // that just-left collider for a few physics frames only.
        if (f.Stuck) f.IgnoreSurfaceUntil = Time.fixedTimeAsDouble + 0.12;
        // A struck ball leaves any pin, so its anchor is dropped with it.
        f.Stuck = false; f.LocalAnchor = null; f.Anchor = 0;
        // Grace lasts one second from the swing; for decoys it is applied at once, and for other
        // tracked balls it reaches UpdateDecoyLook through Hitter and SafeUntil.
        f.Hitter = hitter.netId; f.SafeUntil = Expansion.Now + 1.0;
        if (f.Decoy) EventPhysics.ShotGrace(b, hitter.PlayerInfo, f.SafeUntil);
        f.Struck = true; f.Airborne = true;
        // Only a shot taken while Sticky is active can stick; ArmMovingBalls arms balls that were
        // already moving when it was called.
        f.Armed = ChaosEvents.Active(ChaosEvent.Sticky);
        Send(b, f);
        if (!b.isServer) return;
        if (hitter.OwnBall == b)
        {
            // Swinging your own ball during Scammer asks for a fresh decoy group, and nextCheck 0
            // makes the next DecoyTick run at once.
            if (ChaosEvents.Active(ChaosEvent.Scammer))
            {
                regroup.Add(hitter.netId);
                nextCheck = 0;
            }
        }
        else if (!f.Decoy && ChaosEvents.Active(ChaosEvent.Communist) && ChaosEvents.InPlay)
            CourseManager.AddPenaltyStroke(hitter, true);
    }

    /// <summary>
    /// Server only, and only for balls that are tracked, not in the hole and have at least one
    /// contact.
    /// </summary>
    internal static void Hit(GolfBall b, Collision collision, bool inHole)
    {
        if (inHole || !b.isServer || !flights.TryGetValue(b.netId, out var f) || collision.contactCount == 0) return;
        // Use a normal that actually came from the struck collider. Unity's
        // rigidbody shorthand does not identify the surface the ball touched.
        var contact = collision.GetContact(0);
        bool changed = false;
        // A normal with y above 0.45 is a surface within about 63 degrees of flat, so that contact
        // counts as landing and ends Airborne.
        if (f.Airborne && contact.normal.y > 0.45f) { f.Airborne = false; changed = true; }
        // Sticks on first contact while armed and Sticky is active. It skips the collider just
        // left during its short window and any part of a hole.
        if (f.Armed && ChaosEvents.Active(ChaosEvent.Sticky) && !f.Stuck
            && !(collision.collider == f.ReleasedSurface && Time.fixedTimeAsDouble < f.IgnoreSurfaceUntil)
            && collision.collider.GetComponentInParent<GolfHole>() == null)
        {
            f.ReleasedSurface = collision.collider;
            f.Stuck = true; f.Armed = false; f.Airborne = false; f.Struck = false;
            // The nearest NetworkIdentity above the collider becomes the anchor, so the ball
            // follows a moving networked object; with none, Point stays in world space.
            var root = collision.collider.GetComponentInParent<NetworkIdentity>();
            f.Anchor = root != null ? root.netId : 0; f.LocalAnchor = root != null ? root.transform : null;
            // Client copies are kinematic and their owner may not be spawned
            // here, so the server sends a point relative to the durable anchor.
            f.Point = f.LocalAnchor != null ? f.LocalAnchor.InverseTransformPoint(b.Rigidbody.position) : b.Rigidbody.position;
            changed = true;
        }
        if (changed) Send(b, f);
    }

    /// <summary>
    /// Returns true only when a pinned ball's position and velocity were set this step. It returns
    /// false otherwise, also while an anchor id is not yet spawned.
    /// </summary>
    internal static bool Step(GolfBall b)
    {
        if (flights.TryGetValue(b.netId, out var f))
        {
            if (f.Stuck && ChaosEvents.Active(ChaosEvent.Sticky))
            {
                // Resolve a moving anchor by Mirror id; it may arrive after us.
                if (f.Anchor != 0 && f.LocalAnchor == null && NetworkClient.spawned.TryGetValue(f.Anchor, out var anchor)) f.LocalAnchor = anchor.transform;
                // The ball is left alone rather than placed at an anchor-local point read as world
                // space.
                if (f.Anchor != 0 && f.LocalAnchor == null) return false;
                b.Rigidbody.position = f.LocalAnchor != null ? f.LocalAnchor.TransformPoint(f.Point) : f.Point;
                b.Rigidbody.linearVelocity = Vector3.zero; b.Rigidbody.angularVelocity = Vector3.zero;
                return true;
            }
            // Sticky has ended, so the server releases the ball.
            if (f.Stuck && b.isServer) { f.Stuck = false; Send(b, f); }
            var velocity = b.Rigidbody.linearVelocity;
            // A squared speed under 0.015 is about 0.12 m/s; once the ball also reports
            // stationary, the shot is over.
            if (b.isServer && f.Struck && b.IsStationary && velocity.sqrMagnitude < 0.015f)
            {
                // A resting ball ends the shot and its per-frame effects.
                f.Struck = false; f.Airborne = false;
                Send(b, f);
            }
            // Seek steers only a struck ball moving faster than about 0.14 m/s. Its parameters are
            // 2 range, 3 far rate and 4 near rate.
            if (f.Struck && velocity.sqrMagnitude > 0.02f && ChaosEvents.Active(ChaosEvent.Seek))
            {
                var flag = EventWorld.Cup - b.Rigidbody.position;
                var range = Expansion.Read(ChaosEvent.Seek, 2);
                b.Rigidbody.linearVelocity = SeekFlag(velocity, flag, range,
                    Expansion.Read(ChaosEvent.Seek, 3), Expansion.Read(ChaosEvent.Seek, 4),
                    Time.fixedDeltaTime);
            }
            // Drone steers an airborne struck ball, real or decoy, toward its owner's aim at Drone
            // parameter 2 degrees per second.
            if (f.Struck && f.Airborne && (b.Owner?.OwnBall == b || f.Decoy) && b.Owner != null && ChaosEvents.Active(ChaosEvent.Drone))
            {
                var aim = ExpansionNetwork.Aim(b.Owner.PlayerInfo);
                var deg = Expansion.Read(ChaosEvent.Drone, 2);
                b.Rigidbody.linearVelocity = SteerHorizontally(velocity, aim,
                    deg * Mathf.Deg2Rad * Time.fixedDeltaTime);
            }
        }

        // MagnetCup applies to every ball passed in, tracked or not.
        if (ChaosEvents.Active(ChaosEvent.MagnetCup))
        {
            var offset = EventWorld.Cup - b.Rigidbody.position;
            float distance = offset.magnitude;
            float range = Expansion.Read(ChaosEvent.MagnetCup, 2);
            // Balls within 0.04 of the cup are left alone, which also keeps offset/distance away
            // from a near-zero divisor.
            if (distance > 0.04f && distance <= range)
            {
                // amount is 0 at the edge of range and 1 at the cup, cubed so the pull rises late.
                // With range 4 and distance 2, amount 0.5 gives 0.125 of the way from parameter 3
                // / 100 to parameter 4.
                float amount = 1f - distance / range;
                float accel = Mathf.Lerp(Expansion.Read(ChaosEvent.MagnetCup, 3) / 100f,
                    Expansion.Read(ChaosEvent.MagnetCup, 4), amount * amount * amount);
                // Accelerate a resting ball too: gravity and friction would
                // otherwise equalize acceleration and flag pull forever.
                b.Rigidbody.WakeUp();
                b.Rigidbody.AddForce(offset / distance * accel, ForceMode.Acceleration);
                if (b.IsStationary && b.IsGrounded)
                {
                    // Acceleration alone can be absorbed by static friction, so
                    // also move the ball along the horizontal flag direction.
                    var flat = Vector3.ProjectOnPlane(offset, Vector3.up).normalized;
                    // The nudge is capped at 0.25 m/s times the step.
                    b.Rigidbody.MovePosition(b.Rigidbody.position + flat * Mathf.Min(0.25f, accel) * Time.fixedDeltaTime);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Leaves velocity unchanged outside range, or when its horizontal part points away from or
    /// across the flag (dot at most 0), so a ball that has passed the flag is not turned back.
    /// </summary>
    internal static Vector3 SeekFlag(Vector3 velocity, Vector3 offset, float range, float farRate, float nearRate, float dt)
    {
        float distance = offset.magnitude;
        if (distance >= range || velocity.x * offset.x + velocity.z * offset.z <= 0f) return velocity;
        float amount = 1f - distance / range;
        // Rates are degrees per second toward the flag, growing as the ball nears it.
        float rate = Mathf.Lerp(farRate, nearRate, amount * amount);
        return SteerHorizontally(velocity, offset, rate * Mathf.Deg2Rad * dt);
    }

    /// <summary>
    /// Rotates the horizontal part of velocity about the vertical axis by the signed angle to aim,
    /// clamped to maxTurn radians. Horizontal speed and velocity.y are kept.
    /// </summary>
    private static Vector3 SteerHorizontally(Vector3 velocity, Vector3 aim, float maxTurn)
    {
        // Ignore pitch, enforce the cap in radians, and leave gravity alone.
        if (aim.x * aim.x + aim.z * aim.z < 0.000000010f) return velocity;
        // cross is the y component of the cross product and dot the horizontal dot product, so atan2
        // gives the signed angle between them.
        float cross = velocity.z * aim.x - velocity.x * aim.z;
        float dot = velocity.x * aim.x + velocity.z * aim.z;
        // Example: velocity (1,0,0) and aim (0,0,1) give cross -1 and dot 0, so the angle is
        // -pi/2. Unclamped, the rotation below turns velocity into (0,0,1).
        float turn = Mathf.Clamp(Mathf.Atan2(cross, dot), -maxTurn, maxTurn);
        float sin = Mathf.Sin(turn), cos = Mathf.Cos(turn);
        return new Vector3(velocity.x * cos + velocity.z * sin, velocity.y,
            velocity.z * cos - velocity.x * sin);
    }

    /// <summary>
    /// Server only. It clears groups when Scammer is off and clears stale ones on the first tick of
    /// a run. Every 0.15 s it then builds a decoy group for each eligible golfer that lacks one or
    /// is flagged in regroup.
    /// </summary>
    internal static void DecoyTick()
    {
        if (!NetworkServer.active) return;
        float end = ChaosEvents.End(ChaosEvent.Scammer);
        if (!ChaosEvents.Active(ChaosEvent.Scammer))
        {
            if (groups.Count > 0) ClearGroups();
            epoch = 0;
            return;
        }
        if (epoch == 0)
        {
            ClearGroups();
            epoch = end; nextCheck = 0;
        }
        if (Expansion.Now < nextCheck) return;
        nextCheck = Expansion.Now + 0.15;
        foreach (var info in EventWorld.Players())
        {
            var golfer = info.AsGolfer;
            var b = golfer?.OwnBall;
            // Hidden balls, balls in the hole and balls returning from out of bounds get no
            // decoys.
            if (b == null || b.IsHidden || InHole(b) || b.OutOfBoundsReturnState != BallOutOfBoundsReturnState.None) continue;
            if (groups.ContainsKey(golfer.netId) && !regroup.Contains(golfer.netId)) continue;
            // Old decoys are destroyed before a new group replaces them.
            RemoveGroup(golfer.netId);
            regroup.Remove(golfer.netId);
            var decoys = groups[golfer.netId] = new List<GolfBall>();
            float range = Expansion.Read(ChaosEvent.Scammer, 3);
            var origin = b.Rigidbody.position;
            float ballRadius = BallAppearance.HorizontalRadius(b);
            float lift = Mathf.Max(b.Collider.bounds.extents.y, ballRadius);
            var mask = GameManager.LayerSettings.BallGroundableMask;
            // mid means off the ground and still moving.
            bool mid = !b.IsGrounded && (!b.IsStationary || b.Rigidbody.linearVelocity.sqrMagnitude > 0.01f);
            // Airborne copies just resume near the caught position. Grounded
            // ones are placed on the real surface found below each point.
            bool grounded = !mid || (Physics.Raycast(origin + Vector3.up * lift, Vector3.down, out var from,
                2f * lift + 0.04f, mask, QueryTriggerInteraction.Ignore) && from.normal.y > 0.5f);
            // range is at least four ball radii so the spacing rule below can be met.
            range = Mathf.Max(range, ballRadius * 4f);
            // One random shift per group moves the cluster centre off the real ball, up to 0.8 of
            // range.
            var offset = UnityEngine.Random.insideUnitSphere * range * 0.8f;
            var ballPrefab = GameManager.GolfSettings.BallPrefab;
            var reference = b.Rigidbody;
            var flight = Get(b.netId);
            int count = Expansion.Read(ChaosEvent.Scammer, 2);
            // Up to eight tries per wanted decoy; with count 3 that is 24 tries, and sparse ground
            // can yield fewer decoys.
            for (int tries = 0; tries < count * 8 && decoys.Count < count; tries++)
            {
                var point = origin + offset + UnityEngine.Random.insideUnitSphere * range;
                if (grounded)
                {
                    var ground = new Vector3(point.x, origin.y + range + lift, point.z);
                    // Rejects ground steeper than about 44 degrees (normal y at most 0.72),
                    // surfaces on a rigidbody and ground that CartSpawn.SafeGround refuses.
                    if (!Physics.Raycast(ground, Vector3.down, out var hit, 2f * (range + lift), mask, QueryTriggerInteraction.Ignore) ||
                        hit.normal.y <= 0.72f || hit.rigidbody != null || !CartSpawn.SafeGround(hit.point)) continue;
                    // Dividing by normal.y raises the centre enough to clear a slope. With lift
                    // 0.05 and normal y 0.8, the ball sits 0.0625+0.02 above the hit point.
                    point = hit.point + Vector3.up * (lift / hit.normal.y + 0.02f);
                }
                else if (Physics.Linecast(origin, point, mask, QueryTriggerInteraction.Ignore) || Physics.Raycast(new Vector3(point.x, Mathf.Max(point.y, origin.y) + range + lift, point.z),
                    Vector3.down, Mathf.Max(0, origin.y - point.y) + range + lift, mask, QueryTriggerInteraction.Ignore)) continue;
                // Copies keep at least 0.4 m or 2.1 radii from the real ball and from each other,
                // and must not overlap geometry.
                float spacing = Mathf.Max(0.4f, 2.1f * ballRadius);
                if (Vector3.Distance(origin, point) < spacing || decoys.Exists(x => x != null && Vector3.Distance(x.transform.position, point) < spacing) ||
                    Physics.CheckSphere(point, ballRadius, mask, QueryTriggerInteraction.Ignore)) continue;
                var clone = UnityEngine.Object.Instantiate(ballPrefab, point, b.transform.rotation);
                var ball = clone.GetComponent<GolfBall>();
                // Initialize runs before Spawn so the owner is set when the object is sent to
                // clients.
                ball.Initialize(golfer);
                clone.transform.localScale = b.transform.localScale;
                var rb = ball.Rigidbody;
                NetworkServer.Spawn(clone);
                // Velocities are copied after Spawn, matching the real ball at this moment.
                rb.linearVelocity = reference.linearVelocity;
                rb.angularVelocity = reference.angularVelocity;
                CopyProjectile(b, ball);
                EventPhysics.CopyFlight(b, ball);
                decoys.Add(ball);
                // The flight entry is made only after Spawn, since netId is assigned there.
                var copyFlight = Get(ball.netId);
                copyFlight.Decoy = true;
                copyFlight.Hitter = flight.Hitter; copyFlight.SafeUntil = flight.SafeUntil;
                // The copy keeps the shot's hitter, grace, armed and struck state; its airborne
                // flag follows whether the real ball was caught mid-flight.
                copyFlight.Airborne = mid; copyFlight.Armed = flight.Armed; copyFlight.Struck = flight.Struck;
                ApplyGrace(ball, copyFlight);
                Send(ball, copyFlight);
            }
        }
    }

    private static void CopyProjectile(GolfBall source, GolfBall copy)
    {
        var projectile = source.AsEntity.AsHittable;
        WindAffected(copy) = WindAffected(source);
        // Set the swung swing type before replaying the initial projectile state.
        copy.AsEntity.AsHittable.NetworkcurrentlySwungSwingType = projectile.NetworkcurrentlySwungSwingType;
        // Runs the RPC body locally on the copy with a null connection.
        InitialProjectile(copy.AsEntity.AsHittable, null, projectile.SwingProjectileState,
            projectile.ResponsibleSwingProjectilePlayer, projectile.PreviousResponsibleSwingProjectilePlayer);
    }

    private static void ApplyGrace(GolfBall b, Flight f)
    {
        // Nothing to do without a hitter or after grace has expired.
        if (f.Hitter == 0 || f.SafeUntil <= Expansion.Now) return;
        // The hitter is looked up in the server or client spawned table, depending on which side
        // runs this.
        var spawned = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
        if (spawned.TryGetValue(f.Hitter, out var hitter) && hitter.TryGetComponent(out PlayerInfo info))
            EventPhysics.ShotGrace(b, info, f.SafeUntil);
    }

    private static void CopyTrailHistory(GolfBall source, GolfBall copy)
    {
        // Copy the already-completed internal path. This can be visual, without
        // adding data or changing the ball's physics.
        var offset = copy.transform.position - source.transform.position;
        CopyRibbons(Putting(source), Putting(copy), offset);
        CopyRibbons(Projectile(source.AsEntity.AsHittable), Projectile(copy.AsEntity.AsHittable), offset);
    }

    /// <summary>
    /// Pairs trails by index up to the shorter list and replaces each copy trail's points; the
    /// source list is only read.
    /// </summary>
    private static void CopyRibbons(Component source, Component copy, Vector3 offset)
    {
        if (source == null || copy == null) return;
        var oldTrails = source.GetComponentsInChildren<AraTrail>(true);
        var trails = copy.GetComponentsInChildren<AraTrail>(true);
        // Only translate trail points of trails that use World space.
        for (int t = 0; t < Math.Min(oldTrails.Length, trails.Length); t++)
        {
            var old = oldTrails[t]; var trail = trails[t];
            if (old.points == null || trail.points == null) continue;
            trail.points.Clear();
            for (int i = 0; i < old.points.Count; i++)
            {
                var marker = old.points[i];
                if (old.space == AraTrail.TrailSpace.World) marker.position += offset;
                trail.points.Add(marker);
            }
        }
    }

    /// <summary>
    /// The group entry is removed before its decoys are destroyed; decoys already destroyed are
    /// skipped.
    /// </summary>
    private static void RemoveGroup(uint id)
    {
        if (groups.TryGetValue(id, out var list))
        {
            groups.Remove(id);
            foreach (var b in list) if (b != null) NetworkServer.Destroy(b.gameObject);
        }
    }

    private static void ClearGroups()
    {
        // Keys are copied first because RemoveGroup changes the dictionary.
        foreach (var id in groups.Keys.ToArray()) RemoveGroup(id);
        regroup.Clear();
    }

    /// <summary>
    /// Arms only players' own balls that are moving faster than about 0.14 m/s, and sends the new
    /// flag to peers.
    /// </summary>
    internal static void ArmMovingBalls()
    {
        if (!NetworkServer.active) return;
        // Arm only balls already in flight.
        foreach (var info in EventWorld.Players())
        {
            var b = info.AsGolfer?.OwnBall;
            if (b == null || b.IsHidden || b.IsStationary) continue;
            if (b.Rigidbody.linearVelocity.sqrMagnitude < 0.02f) continue;
            var f = Get(b.netId); f.Armed = true; Send(b, f);
        }
    }

    internal static void End(ChaosEvent id)
    {
        if (id == ChaosEvent.Scammer && NetworkServer.active) ClearGroups();
        // Runs on each side without a Send, so every peer releases and disarms all balls itself.
        if (id == ChaosEvent.Sticky) foreach (var item in flights) { item.Value.Stuck = false; item.Value.Armed = false; }
    }

    /// <summary>
    /// Drops a ball's state and any pending look. If it was an owner's real ball, the server also
    /// destroys its decoys.
    /// </summary>
    internal static void Forget(GolfBall b)
    {
        if (flights.TryGetValue(b.netId, out var f)) f.CancelLook();
        flights.Remove(b.netId);
        if (b.Owner != null && b.Owner.OwnBall == b && NetworkServer.active) RemoveGroup(b.Owner.netId);
    }

    internal static void Reset()
    {
        if (NetworkServer.active) ClearGroups();
        foreach (var f in flights.Values) f.CancelLook();
        // epoch 0 makes the next active Scammer tick start a fresh run.
        flights.Clear(); epoch = 0;
    }

    /// <summary>
    /// Patches the swing coroutine's MoveNext. It inserts a call to Count just before the
    /// conditional branch that guards HoleProgressBarUi.IncrementStrokes, so Count's result decides
    /// whether a stroke is added.
    /// </summary>
    [HarmonyPatch] private static class ScammerStroke
    {
        private sealed class Recorded { }
        /// <summary>
        /// Keyed by the coroutine object, so each swing adds at most one stroke, and entries go
        /// away with the coroutine.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Recorded> recorded = new ConditionalWeakTable<object, Recorded>();

        private static MethodBase TargetMethod() => typeof(PlayerGolfer).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<SwingRoutine>d__", StringComparison.Ordinal)).GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Without Scammer, only a hit on your own ball counts, once per swing. With Scammer, a hit
        /// on any of your decoys also counts, still once per swing.
        /// </summary>
        private static bool Count(bool hitOwnBall, object swing, HashSet<Hittable> hits, PlayerGolfer golfer)
        {
            if (!ChaosEvents.Active(ChaosEvent.Scammer))
                return hitOwnBall && !recorded.TryGetValue(swing, out _);
            if (recorded.TryGetValue(swing, out _)) return false;
            if (!hitOwnBall && !hits.Any(h => h && CountsForGolfer(h.AsEntity.AsGolfBall, golfer))) return false;
            recorded.Add(swing, new Recorded());
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var ops = code.ToList();
            // The three instructions ending at this field load are copied below to push the hit
            // buffer.
            int hitSet = ops.FindIndex(i => i.operand is FieldInfo f && f.Name == "processedHittableBuffer" && i.opcode == OpCodes.Ldfld);
            int increment = ops.FindIndex(i => i.Calls(AccessTools.Method(typeof(HoleProgressBarUi), "IncrementStrokes")));
            // Fails loudly when the expected pattern is absent. hitSet must be at least 2 because
            // the copy starts two instructions earlier.
            if (hitSet < 2 || increment < 2 || !ops[increment - 1].Branches(out _)) throw new InvalidOperationException("Swing stroke accounting site missing");
            for (int i = 0; i < ops.Count; i++)
            {
                if (i == increment - 1)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    // The stack then holds the original bool, the state machine, the hit buffer
                    // and, from local slot 2, the golfer, which is the order of Count's
                    // parameters.
                    for (int l = hitSet - 2; l <= hitSet; l++) yield return new CodeInstruction(ops[l].opcode, ops[l].operand);
                    yield return new CodeInstruction(OpCodes.Ldloc_2);
                    yield return CodeInstruction.Call(typeof(ScammerStroke), nameof(Count));
                }
                yield return ops[i];
            }
        }
    }

    /// <summary>
    /// After every MatchSetupRules.GetValueAsBool call in the target methods, whatever rule it
    /// reads, pushes the candidate ball and calls PermitOtherBall, whose result replaces the rule
    /// value.
    /// </summary>
    [HarmonyPatch] private static class BallPermission
    {
        private const BindingFlags Methods = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return new[] {
                typeof(PlayerGolfer).GetMethod("CanHitCollider", Methods),
                typeof(Hittable).GetMethod("IsHittableBySwing", Methods),
                Expansion.LocalFunction(typeof(GolfBall), "UpdateNotAllowedVisuals", "ShouldUnownedBallDisplayNotAllowedVisuals"),
            };
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
        {
            var rule = AccessTools.Method(typeof(MatchSetupRules), nameof(MatchSetupRules.GetValueAsBool));
            foreach (var instruction in code)
            {
                yield return instruction;
                if (!instruction.Calls(rule)) continue;
                // Pass the rule's value and the candidate ball through PermitOtherBall.
                if (original.DeclaringType == typeof(PlayerGolfer)) { yield return new CodeInstruction(OpCodes.Ldarg_2); yield return new CodeInstruction(OpCodes.Ldind_Ref); }
                else yield return new CodeInstruction(OpCodes.Ldarg_0);
                if (original.DeclaringType != typeof(GolfBall))
                {
                    // Converts a Hittable to its golf ball through AsEntity and AsGolfBall.
                    yield return new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Hittable), "AsEntity"));
                    yield return new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Entity), "AsGolfBall"));
                }
                yield return CodeInstruction.Call(typeof(BallEffects), nameof(PermitOtherBall));
            }
        }
    }

    [HarmonyPatch]
    private static class PinnedStationary
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // A pinned ball counts as stationary.
            return Expansion.LocalFunction(typeof(GolfBall), "UpdateIsStationary", "ShouldBeStationary");
        }
        /// <summary>
        /// Only widens the result, so a pinned ball counts as stationary while other balls keep the
        /// original answer.
        /// </summary>
        private static void Postfix(GolfBall __instance, ref bool __result) => __result |= IsPinned(__instance);
    }

    [HarmonyPatch(typeof(GolfBall), nameof(GolfBall.OnWillTeleport))]
    private static class ResetPin
    {
        private static void Prefix(GolfBall __instance)
        {
            // A teleported ball leaves any pin and loses its armed state, so Step does not pull it
            // back to the old point.
            if (!flights.TryGetValue(__instance.netId, out var f) || (!f.Stuck && !f.Armed)) return;
            f.Stuck = f.Armed = false; f.Anchor = 0; f.LocalAnchor = null; f.ReleasedSurface = null;
            Send(__instance, f);
        }
    }

    [HarmonyPatch(typeof(GolfBall), nameof(GolfBall.ServerReturnToBounds))]
    private static class LostDecoy
    {
        private static bool Prefix(GolfBall __instance)
        {
            // Lost means gone. Do not call the original teleport/freeze method.
            if (!__instance.isServer || !IsDecoy(__instance)) return true;
            // A decoy leaving bounds is destroyed instead of returned.
            NetworkServer.Destroy(__instance.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(GolfBall), nameof(GolfBall.ServerInformEnteredHole))]
    private static class ScoredBall
    {
        private static void Postfix(GolfBall __instance)
        {
            // When an owner's real ball scores, its decoys are destroyed and any pending rebuild
            // is dropped.
            if (__instance.Owner != null && __instance.Owner.OwnBall == __instance)
            { regroup.Remove(__instance.Owner.netId); RemoveGroup(__instance.Owner.netId); }
        }
    }

    [HarmonyPatch(typeof(GolfBall), "OnModelOverride")]
    private static class RefreshShape
    {
        /// <summary>
        /// Calls BallAppearance.Forget for the ball before each model override.
        /// </summary>
        private static void Prefix(GolfBall __instance) => BallAppearance.Forget(__instance);
    }

    [HarmonyPatch] internal static class OwnerMarkers
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() => new[] {
            Expansion.LocalFunction(typeof(GolfBall), "UpdateNameTagEnabled", "ShouldBeEnabled"),
            Expansion.LocalFunction(typeof(GolfBall), "UpdateTeamColorIndicator", "ShouldBeEnabled"),
        };
        /// <summary>
        /// Communist hides owner name tags and team colour indicators.
        /// </summary>
        private static void Postfix(ref bool __result) { if (ChaosEvents.Active(ChaosEvent.Communist)) __result = false; }
    }

    [HarmonyPatch] internal static class Icons
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            Expansion.LocalFunction(typeof(GolfBall), "UpdateWorldspaceIconEnabled", "ShouldBeEnabled");
        private static void Postfix(GolfBall __instance, ref bool __result)
        {
            // Communist shows the icon of every owned, visible ball.
            if (!__instance.IsHidden && __instance.Owner != null && ChaosEvents.Active(ChaosEvent.Communist)) __result = true;
            // A decoy shows its icon to the local player who owns it.
            if (IsDecoy(__instance) && !__instance.IsHidden && __instance.Owner != null && __instance.Owner.isLocalPlayer) __result = true;
        }
    }
}
