using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>Size events for players, items, carts and balls, shared with guests as growth curves.</summary>
internal static class SizeEvents
{
    /// <summary>
    /// A setting in percent becomes a factor, so 150 gives 1.5; with the mod off, items keep their
    /// scale.
    /// </summary>
    private static float ItemFactor => FenviTec.ModActive ? ChaosRules.Value(ChaosKey.ItemSize) * 0.01f : 1f;

    /// <summary>
    /// The floor never rises above 0.3; a smaller player-size setting lowers it.
    /// </summary>
    private static float Floor => Mathf.Min(0.3f, ChaosRules.Value(ChaosKey.PlayerSize));

    // Octaves per second, read when a curve is sent.
    private static float Rate => ChaosRules.Value(ChaosKey.ScalingSpeed) * 0.01f;

    /// <summary>A size drawn log-uniformly between the event's lower and upper bound.</summary>
    private static float Draw(ChaosEvent e)
    {
        // Both bounds are percents and must be above zero for the logarithms. Bounds 50 and 200
        // give 0.5 and 2, and a random value of 0.5 gives 1.0, their geometric mean.
        float lower = Expansion.Read(e, 2) * 0.01f, upper = Expansion.Read(e, 3) * 0.01f;
        return Mathf.Exp(Mathf.Lerp(Mathf.Log(lower), Mathf.Log(upper), Random.value));
    }

    /// <summary>Closer to <paramref name="target"/> by a per-octave factor. Absolute time, so every copy agrees.</summary>
    internal static float Approach(float start, float target, double octaves)
    {
        // Sizes are ratios, so a start of zero never moves.
        if (start == target || octaves <= 0d) return start;
        // Each octave doubles or halves, clamped at the target. From 1 toward 4, one octave gives
        // 2, and three octaves would give 8 but stop at 4.
        double r = Math.Pow(2d, octaves);
        return start < target ? (float)Math.Min(target, start * r) : (float)Math.Max(target, start / r);
    }

    /// <summary>
    /// One curve per object and network id; a target at or below zero tells guests to drop that
    /// object's record.
    /// </summary>
    internal struct Curve : NetworkMessage
    {
        public uint Id;
        /// <summary>The size the object had when the curve began.</summary>
        public float Start;
        public float Target;
        /// <summary>Growth per second in base-2 logarithms.</summary>
        public float Rate;
        /// <summary>
        /// Start time on the shared clock; before it, the curve reads Start.
        /// </summary>
        public double At;
        /// <summary>
        /// Nonzero only for items; it marks the id for per-frame scaling.
        /// </summary>
        public Vector3 Native;
        /// <summary>Only widens the swing reach; never the body's size.</summary>
        public bool SwingOnly;

        /// <summary>
        /// With Start 1, Target 2 and Rate 0.5, the size reaches 2 after two seconds and stays
        /// there.
        /// </summary>
        internal float Sample(double now) => SizeEvents.Approach(Start, Target, Rate * Math.Max(0d, now - At));
    }

    /// <summary>
    /// Generation ties a roll to the cart event that drew it, so a new event redraws the roll.
    /// </summary>
    private sealed class Cart { internal float Roll; internal uint Driver; internal int Generation; }

    /// <summary>One server-side record per passenger, rewritten every tick: the cart's roll while seated in it.</summary>
    private sealed class Rider { internal uint Cart; internal float Size; }

    /// <summary>
    /// Server and guests both sample these by id. The server's entries are authoritative; guests
    /// fill theirs only from messages.
    /// </summary>
    private static readonly Dictionary<uint, Curve> curves = new Dictionary<uint, Curve>();
    // Swing-only curves, so the displayed size and the reel reach never change the body's bound.
    private static readonly Dictionary<uint, Curve> swingCurves = new Dictionary<uint, Curve>();
    private static readonly Dictionary<uint, float> rolls = new Dictionary<uint, float>();
    private static readonly Dictionary<uint, Cart> carts = new Dictionary<uint, Cart>();
    private static readonly Dictionary<uint, Rider> riders = new Dictionary<uint, Rider>();
    /// <summary>
    /// Weakly keyed, so records vanish with their pickups and survive Clear.
    /// </summary>
    private static readonly ConditionalWeakTable<PhysicalItem, Item> items = new ConditionalWeakTable<PhysicalItem, Item>();
    /// <summary>
    /// Items spawned this frame, sized on the next server tick.
    /// </summary>
    private static readonly HashSet<PhysicalItem> pendingItems = new HashSet<PhysicalItem>();
    /// <summary>
    /// Ids whose transform Tick scales from the curve and native scale.
    /// </summary>
    private static readonly HashSet<uint> itemIds = new HashSet<uint>();
    // The item factor last applied to loose pieces.
    private static float lastItemFactor = 1f;
    /// <summary>
    /// These counters are never reset, so a record from an earlier event never matches a later one.
    /// </summary>
    private static int cartGeneration;
    private static int itemGeneration;

    /// <summary>A loose pickup's native scale and its last dropped size.</summary>
    private sealed class Item
    {
        internal Vector3 Native;
        internal float DroppedSize = 1f;
        internal int Generation = -1;
    }

    internal static void Install()
    {
        // Field order here must match the reader exactly.
        Writer<Curve>.write = (w, m) =>
        {
            w.WriteUInt(m.Id); w.WriteFloat(m.Start); w.WriteFloat(m.Target); w.WriteFloat(m.Rate);
            w.WriteDouble(m.At); w.WriteVector3(m.Native); w.WriteBool(m.SwingOnly);
        };
        // A message without the trailing flag reads as not swing-only.
        Reader<Curve>.read = r => new Curve { Id = r.ReadUInt(), Start = r.ReadFloat(), Target = r.ReadFloat(),
                                              Rate = r.ReadFloat(), At = r.ReadDouble(), Native = r.ReadVector3(),
                                              SwingOnly = r.Remaining > 0 && r.ReadBool() };
    }

    internal static void Listen() => NetworkClient.RegisterHandler<Curve>(m =>
    {
        // A host's server already holds these curves, so its own copies are ignored.
        if (NetworkServer.active) return;
        // The despawn patch sends a curve with only an id, which lands here.
        if (m.Target <= 0f) { Forget(m.Id); return; }
        if (m.SwingOnly) { swingCurves[m.Id] = m; return; }
        curves[m.Id] = m;
        // A native scale marks an item, which Tick then scales every frame.
        if (m.Native != Vector3.zero) itemIds.Add(m.Id);
    });

    internal static void Snapshot(NetworkConnectionToClient c)
    {
        // Only objects still spawned are sent; curves for gone ids stay behind.
        foreach (var v in curves.Values) if (NetworkServer.spawned.ContainsKey(v.Id)) c.Send(v);
        foreach (var v in swingCurves.Values) if (NetworkServer.spawned.ContainsKey(v.Id)) c.Send(v);
    }

    internal static void Clear()
    {
        curves.Clear(); swingCurves.Clear(); rolls.Clear(); carts.Clear(); riders.Clear(); itemIds.Clear(); pendingItems.Clear();
        lastItemFactor = 1f;
    }

    private static void Publish(Curve curve)
    {
        (curve.SwingOnly ? swingCurves : curves)[curve.Id] = curve;
        // It is stored before sending, so the server samples the same curve its guests receive.
        foreach (var c in CourseEffectNetwork.Peers) c.Send(curve);
    }

    /// <summary>Heads the object's curve toward <paramref name="target"/> from where it currently reads.
    /// A changed target or rate publishes a fresh curve.</summary>
    private static float Target(uint id, float start, float target, Vector3 native = default(Vector3), bool swingOnly = false)
    {
        // Swing-only and body curves share ids but live apart, so neither replaces the other.
        double now = Expansion.Now; Dictionary<uint, Curve> map = swingOnly ? swingCurves : curves;
        // An existing curve sets the start to where it reads now, so a fresh curve continues
        // without a jump. The same target keeps the curve unless the rate setting changed while it
        // is still moving.
        if (map.TryGetValue(id, out Curve c)) { start = c.Sample(now); if (Mathf.Approximately(c.Target, target) && (start == target || c.Rate == Rate)) return start; }
        // Nothing changes and there is no item baseline to carry: no record needed.
        else if (!swingOnly && Mathf.Approximately(start, target) && native == Vector3.zero) return target;
        // A fresh curve starting now samples to its start at once, so returning the start matches
        // it.
        Publish(new Curve { Id = id, Start = start, Target = target, Rate = Rate, At = now, Native = native, SwingOnly = swingOnly });
        return start;
    }

    internal static void Begin(ChaosEvent e)
    {
        // A new player-size event draws fresh rolls.
        if (e == ChaosEvent.RandomPlayerSize) rolls.Clear();
        // A new item or cart event redraws every spawned piece.
        if (e == ChaosEvent.RandomItemSize || e == ChaosEvent.RandomCartSize)
        {
            // Bumping the generation makes every existing record stale, so the walk below redraws
            // each piece.
            if (e == ChaosEvent.RandomCartSize) ++cartGeneration; else ++itemGeneration;
            foreach (var im in NetworkServer.spawned.Values)
            {
                if (e == ChaosEvent.RandomCartSize && im.TryGetComponent<GolfCartInfo>(out var cart)) RegisterCart(cart);
                if (e == ChaosEvent.RandomItemSize && im.TryGetComponent<PhysicalItem>(out var p)) RegisterItem(p);
            }
        }
    }

    internal static void RegisterCart(GolfCartInfo cart)
    {
        // Server only, and only once the cart has a network id.
        if (!NetworkServer.active || !ChaosEvents.Active(ChaosEvent.RandomCartSize) || cart.netId == 0) return;
        // A cart already rolled in this event keeps its roll, even if registered again.
        if (carts.TryGetValue(cart.netId, out Cart existing) && existing.Generation == cartGeneration) return;
        carts[cart.netId] = new Cart { Roll = Draw(ChaosEvent.RandomCartSize), Generation = cartGeneration };
        CartTarget(cart, carts[cart.netId].Roll);
    }

    internal static void Drop(PhysicalItem pickup, float size)
    {
        var item = items.GetOrCreateValue(pickup);
        // The native scale is taken once, before any resize changes the transform.
        if (item.Native == Vector3.zero) item.Native = NativePickupScale(pickup);
        item.DroppedSize = size;
        // A dropped piece appears at its size at once rather than growing into it.
        if (pickup.netId != 0) SetLooseSize(pickup, ItemFactor, true);
    }

    /// <summary>Applying the current item factor to a loose piece happens once per change, never per frame.</summary>
    private static void SetLooseSize(PhysicalItem pickup, float factor, bool newlySpawned)
    {
        // An armed mine keeps whatever scale it has.
        if (pickup.netId == 0 || (pickup.IsLandmine && pickup.AsLandmine.ArmingState != LandmineArmState.Unarmed)) return;
        var item = items.GetOrCreateValue(pickup);
        // A piece rolled by the item event keeps its roll; the item factor no longer applies to
        // it.
        if (item.Generation >= 0) return;
        float target = item.DroppedSize * factor;
        // At factor 1 with no curve, there is nothing to undo.
        if (target == 1f && !curves.ContainsKey(pickup.netId)) return;
        if (item.Native == Vector3.zero) item.Native = NativePickupScale(pickup);
        itemIds.Add(pickup.netId);
        // New pieces start at the target; existing ones grow from 1. An existing curve overrides
        // this start.
        Target(pickup.netId, newlySpawned ? target : 1f, target, item.Native);
    }

    internal static void RegisterItem(PhysicalItem pickup)
    {
        if (!ChaosEvents.Active(ChaosEvent.RandomItemSize) || pickup.netId == 0 ||
            (pickup.IsLandmine && pickup.AsLandmine.ArmingState != LandmineArmState.Unarmed)) return;
        var item = items.GetOrCreateValue(pickup);
        // One draw per piece per event.
        if (item.Generation == itemGeneration) return;
        // The prefab's scale is the native baseline when there is one.
        if (item.Native == Vector3.zero)
            item.Native = GameManager.AllItems.TryGetItemData(pickup.ItemType, out var data) && data.Prefab != null
                ? data.Prefab.transform.localScale : pickup.transform.localScale;
        // Uses the x axis only, so the native scale's x must be nonzero.
        float current = pickup.transform.localScale.x / item.Native.x;
        // A mine's scale includes its halo, so its size comes from its curve or its dropped size.
        if (pickup.IsLandmine)
            current = curves.TryGetValue(pickup.netId, out Curve c) ? c.Sample(Expansion.Now) : item.DroppedSize;
        item.Generation = itemGeneration;
        itemIds.Add(pickup.netId);
        Target(pickup.netId, current, Draw(ChaosEvent.RandomItemSize), item.Native);
    }

    /// <summary>A mine's prefab scale; otherwise the loose object's.</summary>
    private static Vector3 NativePickupScale(PhysicalItem pickup) =>
        pickup.IsLandmine && GameManager.AllItems.TryGetItemData(ItemType.Landmine, out var d) && d.Prefab != null
            ? d.Prefab.transform.localScale : pickup.transform.localScale;

    /// <summary>Keeps a mine without a curve at its prefab scale times its halo.</summary>
    internal static void ResizeMine(Landmine mine)
    {
        if (!MatchSetupRules.HasInstance || curves.ContainsKey(mine.netId) || !GameManager.HasInstance || GameManager.AllItems == null ||
            !GameManager.AllItems.TryGetItemData(ItemType.Landmine, out var data) || data.Prefab == null) return;
        Vector3 size = data.Prefab.transform.localScale * ItemVariants.MineWorldSize(mine);
        // Assigned only on change, so an unchanged mine is never touched.
        if (!mine.transform.localScale.Equals(size)) mine.transform.localScale = size;
    }

    internal static void Forget(uint id)
    {
        // Coffee state goes too, so a reused id starts clean.
        curves.Remove(id); swingCurves.Remove(id); ChaosCoffee.Forget(id); rolls.Remove(id); carts.Remove(id); riders.Remove(id);
        itemIds.Remove(id);
    }

    internal static void Tick()
    {
        if (!GameManager.HasInstance || !MatchSetupRules.HasInstance) return;

        if (NetworkServer.active)
        {
            float factor = ItemFactor;
            // One walk of every spawned item per change, not per frame; spawn-deferred pieces join the same walk.
            if (lastItemFactor != factor)
            {
                foreach (var im in NetworkServer.spawned.Values)
                    if (im.TryGetComponent<PhysicalItem>(out var p) && !pendingItems.Contains(p)) SetLooseSize(p, factor, false);
                lastItemFactor = factor;
            }
            // Destroyed pieces compare to null, and only server instances are sized.
            foreach (var p in pendingItems) if (p != null && p.isServer) { SetLooseSize(p, factor, true); RegisterItem(p); }
            pendingItems.Clear();
        }

        // One record per passenger: the cart's roll while seated in a rolled cart.
        if (NetworkServer.active && (carts.Count > 0 || riders.Count > 0))
        {
            bool active = FenviTec.ModActive && ChaosEvents.Active(ChaosEvent.RandomCartSize);
            foreach (var p in EventWorld.Players())
            {
                var cart = p.ActiveGolfCartSeat.golfCart;
                // A rider's record is rewritten every tick, so a re-rolled cart reaches its
                // passengers at once.
                if (active && cart != null && carts.TryGetValue(cart.netId, out Cart record))
                {
                    if (!riders.TryGetValue(p.netId, out Rider rider)) riders[p.netId] = rider = new Rider();
                    rider.Cart = cart.netId; rider.Size = record.Roll;
                }
                // A record goes once its rider has left that cart.
                else if (riders.TryGetValue(p.netId, out _) && (cart == null || cart.netId != riders[p.netId].Cart))
                    riders.Remove(p.netId);
            }
        }

        // A host reads the server's spawned objects.
        var spawned = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
        foreach (uint id in itemIds)
        {
            if (!spawned.TryGetValue(id, out NetworkIdentity ni) || !curves.TryGetValue(id, out Curve c)) continue;
            // A rate change mid-curve republishes from the current size at the new rate, which can
            // replace the stored curve.
            if (NetworkServer.active && c.Rate != Rate && c.Sample(Expansion.Now) != c.Target) Target(id, c.Start, c.Target, c.Native);
            // Reads the map again, because `c` is a copy that the line above may have replaced.
            Vector3 size = c.Native * curves[id].Sample(Expansion.Now);
            if (ni.TryGetComponent<Landmine>(out var mine)) size *= ItemVariants.MineWorldSize(mine);
            // Matching scales are skipped, so nothing is written or woken each frame.
            if (ni.transform.localScale.Equals(size)) continue;
            ni.transform.localScale = size;
            // Wake the body so it settles at its new size.
            if (NetworkServer.active && ni.TryGetComponent<Rigidbody>(out var rb) && !rb.isKinematic) rb.WakeUp();
        }
    }

    /// <summary>The reel reach: the player's size, widened by its swing-only curve.</summary>
    internal static float SwingSize(PlayerMovement movement)
    {
        float size = movement.GetEffectiveCharacterScale();
        // The swing curve can only widen the reach, never narrow it.
        return swingCurves.TryGetValue(movement.netId, out Curve c) ? Mathf.Max(size, c.Sample(Expansion.Now)) : size;
    }

    /// <summary>A player's own roll, drawn once per player-size event.</summary>
    internal static float IndividualRoll(uint id)
    {
        // Cached until the next player-size event or until the id is forgotten.
        if (!rolls.TryGetValue(id, out float roll)) rolls[id] = roll = Draw(ChaosEvent.RandomPlayerSize);
        return roll;
    }

    internal static float PlayerSize(PlayerMovement movement, float personal, float coffee)
    {
        if (!FenviTec.ModActive || !MatchSetupRules.HasInstance || movement.netId == 0) return personal * coffee;
        uint id = movement.netId;

        // Guests only replay the server's curve.
        if (!NetworkServer.active)
        {
            // With no curve yet, a guest still never goes below the floor.
            return curves.TryGetValue(id, out Curve g) ? g.Sample(Expansion.Now) : Mathf.Max(Floor, personal * coffee);
        }
        if (ChaosEvents.Active(ChaosEvent.RandomPlayerSize)) personal *= IndividualRoll(id);

        // A seated rider takes the cart's roll.
        float carried = Mathf.Max(Floor, personal);
        personal = Mathf.Max(Floor, personal * coffee);
        // A seated rider's size overrides both roll and drink.
        if (riders.TryGetValue(id, out Rider rider)) carried = personal = Mathf.Max(Floor, rider.Size);
        // Where the curve stands now.
        float current = curves.TryGetValue(id, out Curve old) ? old.Sample(Expansion.Now) : 1f;

        // Only growth outside a cart is blocked; holding the current size stops the curve where it
        // is.
        if (personal > current && movement.PlayerInfo != null && movement.PlayerInfo.ActiveGolfCartSeat.golfCart == null && BlockedAbove(movement, current, personal))
            personal = current; // no room to grow

        // A shrinking drink keeps the swing reach at the undrunk size.
        if (coffee < 1f || swingCurves.ContainsKey(id)) Target(id, current, coffee < 1f ? carried : personal, swingOnly: true);
        return Target(id, current, personal);
    }

    /// <summary>A growing player probes the space above its head for this frame's growth.</summary>
    private static bool BlockedAbove(PlayerMovement p, float current, float target)
    {
        var c = p.UprightCollider;
        if (!c || !c.enabled || !GameManager.HasInstance) return false;
        Bounds b = c.bounds;
        // Slightly narrower than the body, so walls beside it don't count as a hit.
        float radius = Mathf.Min(b.extents.x, b.extents.z) * 0.9f;
        if (radius <= 0f) return false;
        Vector3 top = new Vector3(b.center.x, b.max.y - radius, b.center.z);
        // Cast only as far as the head rises this frame.
        float rise = b.size.y * (Approach(current, target, Rate * Time.deltaTime) / current - 1f);
        return Physics.SphereCast(top, radius, Vector3.up, out _, rise, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore);
    }

    private static float CartTarget(GolfCartInfo cart, float target)
    {
        var m = cart.Movement; float current = CartDimensions.Factor(m);
        // Only this frame's growth is checked against what is above.
        float step = Approach(current, target, Rate * Time.deltaTime);
        // A blocked cart holds its present size instead of its target.
        if (step > current && CartSpawn.GrowthBlocked(cart, current, step)) target = current;
        return Target(cart.netId, current, target);
    }

    /// <summary>A cart's size: guests replay its curve; the server sets it from the cart's roll or its driver.</summary>
    internal static bool CartSize(GolfCartInfo cart, out float size)
    {
        size = 1f;
        if (cart.netId == 0) return false;
        if (!NetworkServer.active)
        {
            if (!curves.TryGetValue(cart.netId, out Curve c)) return false;
            size = c.Sample(Expansion.Now); return true;
        }
        bool driven = cart.TryGetDriver(out var driver) && driver.Movement != null;
        uint driverId = driven ? driver.netId : 0;

        // A cart keeps its roll while the event runs, while empty, or while the same driver holds it;
        // otherwise it follows its driver.
        if (carts.TryGetValue(cart.netId, out Cart known))
        {
            // Driver is updated before the check, so the next call compares against this driver.
            bool keep = ChaosEvents.Active(ChaosEvent.RandomCartSize) || !driven || known.Driver == driverId;
            known.Driver = driverId; if (keep) { size = CartTarget(cart, known.Roll); return true; }
            carts.Remove(cart.netId);
        }
        // An empty cart with no curve is left at its own size.
        if (!driven && !curves.ContainsKey(cart.netId)) return false;

        // An undriven cart with a curve heads to its present size and so comes to rest there.
        float current = CartDimensions.Factor(cart.Movement), target = driven ? driver.Movement.GetEffectiveCharacterScale() : current;
        // The cart heads for the driver's target, not the driver's present size.
        if (driven && curves.TryGetValue(driverId, out Curve r)) target = r.Target;
        size = CartTarget(cart, Mathf.Max(Floor, target)); return true;
    }

    /// <summary>How much a ball grows over the next tenth of a second, never below 1.</summary>
    internal static float BallClearanceMargin(GolfBall ball)
    {
        if (!curves.TryGetValue(ball.netId, out Curve c)) return 1f;
        double now = Expansion.Now; float size = c.Sample(now);
        // Also catches NaN, so the margin stays at least 1.
        if (!(size > 0f)) return 1f;
        // A shrinking ball gives 1.
        return Mathf.Max(1f, c.Sample(now + 0.1) / size);
    }

    internal static float BallSize(GolfBall ball, float current, float target)
    {
        if (ball.netId == 0) return current;
        if (!NetworkServer.active) return curves.TryGetValue(ball.netId, out Curve c) ? c.Sample(Expansion.Now) : current;

        // Outside the communist event a ball follows its owner's size.
        if (!ChaosEvents.Active(ChaosEvent.Communist) && ball.Owner != null && curves.TryGetValue(ball.Owner.netId, out Curve o))
            target = o.Target;
        return Target(ball.netId, current, Mathf.Max(Floor, target));
    }

    [HarmonyPatch(typeof(Landmine), "OnLateBUpdate")]
    private static class MineScale
    {
        private static void Postfix(Landmine __instance) => SizeEvents.ResizeMine(__instance);
    }

    [HarmonyPatch(typeof(PhysicalItem), "OnStartServer")]
    private static class SpawnItem
    {
        private static void Postfix(PhysicalItem __instance)
        {
            // Pieces are queued only when a dropped record, a non-unit factor or the item event
            // means something to apply.
            if (SizeEvents.items.TryGetValue(__instance, out _) || SizeEvents.ItemFactor != 1f || ChaosEvents.Active(ChaosEvent.RandomItemSize))
                SizeEvents.pendingItems.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(GolfCartInfo), "OnStartServer")]
    private static class SpawnCart
    {
        private static void Postfix(GolfCartInfo __instance) => SizeEvents.RegisterCart(__instance);
    }

    [HarmonyPatch]
    private static class Despawn
    {
        private static IEnumerable<MethodBase> TargetMethods() => new MethodInfo[]
        {
            typeof(PhysicalItem).GetMethod("OnStopServer"),
            typeof(GolfCartInfo).GetMethod("OnStopServer"),
            typeof(GolfBall).GetMethod("OnStopServer")
        };

        /// <summary>
        /// Runs before the server stops the object, while its id is still set.
        /// </summary>
        private static void Prefix(NetworkBehaviour __instance)
        {
            uint id = __instance.netId;
            if (SizeEvents.curves.ContainsKey(id))
                foreach (var c in CourseEffectNetwork.Peers) c.Send(new Curve { Id = id });
            SizeEvents.Forget(id);
        }
    }
}
