/*
 * Runs the world-side effects of timed chaos events in a golf match: it decides whether an event
 * may start, starts it, advances its scheduled work on each tick, and clears that work when the
 * event ends. Begin fills static queues (rain drops, carpet strikes, sleeping carts) and sets
 * timestamps. ServerTick drains these against the clock value passed to it, and End empties the
 * queue that matches the event. Harmony patches registered by Install change how holes, swings,
 * landmines and server or course lifecycle behave while events are active. Most positions come
 * from Cup, which picks a stored moved-cup point, then the practice target, then the main hole.
 */
using System.Collections.Generic;
using System.Linq;
using Brimstone.Geometry;
using Mirror;

internal static class EventWorld
{
    internal static int SceneHandle => UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
    /// <summary>
    /// Pending item drops queued by the Rain event. Each one is removed in ServerTick once its Time
    /// is reached.
    /// </summary>
    private static readonly List<Drop> rain = [];
    /// <summary>
    /// Carpet strike points in firing order. PlanStrikes always enqueues the cup point first when
    /// there is a target player.
    /// </summary>
    private static readonly Queue<UnityEngine.Vector3> strikes = [];
    /// <summary>
    /// Carts spawned by ZombieCarts that are waiting for the wake time. FreeCarts carts are never
    /// added here.
    /// </summary>
    private static readonly List<GolfCartInfo> sleepers = [];
    /// <summary>
    /// Seconds between carpet strikes. Begin also uses it to size the Carpet event's duration.
    /// </summary>
    private const float CarpetStrikeInterval = .22f;
    static bool showWakeCard;
    /// <summary>
    /// Timestamps on the same clock as the now values passed to Begin and ServerTick.
    /// </summary>
    static double wake, nextStrike, nextBolt;
    /// <summary>
    /// Duration multiplier captured when ZombieCarts starts, so wake blindness uses the value from
    /// that moment rather than from wake time.
    /// </summary>
    static float sleeperDurationFactor;
    /// <summary>
    /// Rule keys used as storage slots for the practice target and the wind vector. They are read
    /// through ChaosEvents.Read and written into the stored rules.
    /// </summary>
    private const MatchSetupRules.Rule TestX = (MatchSetupRules.Rule)0x5403,
        TestY = (MatchSetupRules.Rule)0x5404, TestZ = (MatchSetupRules.Rule)0x5405,
        WindX = (MatchSetupRules.Rule)0x54F4, WindY = (MatchSetupRules.Rule)0x54F5,
        WindZ = (MatchSetupRules.Rule)0x54F6;
    /// <summary>
    /// Moved-cup coordinates plus a flag. Cup uses the coordinates only while MoveCup is active and
    /// CupSet reads above zero.
    /// </summary>
    private const MatchSetupRules.Rule CupX = (MatchSetupRules.Rule)0x6604,
        CupY = (MatchSetupRules.Rule)0x6605, CupZ = (MatchSetupRules.Rule)0x6606,
        CupSet = (MatchSetupRules.Rule)0x6607;
    internal static UnityEngine.Vector3 PracticeTarget =>
        new(ChaosEvents.Read(TestX), ChaosEvents.Read(TestY), ChaosEvents.Read(TestZ));
    /// <summary>
    /// Precedence: the moved cup if it is active and set, else the practice target in practice,
    /// else the main hole, else the practice target. Example: MoveCup is active but CupSet is 0,
    /// outside practice, with a main hole, so the main hole's position is returned.
    /// </summary>
    internal static UnityEngine.Vector3 Cup => ChaosEvents.Active(ChaosEvent.MoveCup) &&
        ChaosEvents.Read(CupSet) > 0 ?
        new(ChaosEvents.Read(CupX), ChaosEvents.Read(CupY),
        ChaosEvents.Read(CupZ)) : ChaosEvents.Practice ? PracticeTarget :
        GolfHoleManager.MainHole != null ? GolfHoleManager.MainHole.transform.position : PracticeTarget;
    /// <summary>
    /// Returns the main hole whenever one exists. With no main hole and no local player it returns
    /// null. Otherwise it returns the GolfHole nearest the local player by squared distance, or
    /// null if the scene has none.
    /// </summary>
    internal static GolfHole PracticeHole()
    {
        var host = GameManager.LocalPlayerInfo;
        return GolfHoleManager.MainHole != null || host == null ? GolfHoleManager.MainHole :
            UnityEngine.Object.FindObjectsByType<GolfHole>(UnityEngine.FindObjectsSortMode.None).OrderBy(h =>
                (h.transform.position - host.transform.position).sqrMagnitude).FirstOrDefault();
    }
    /// <summary>
    /// Returns the smallest squared distance from any playing golfer to the cup. Golfers who are
    /// respawning or drowning are skipped. Returns infinity when there is no hole or no eligible
    /// player. Example: golfers at 3 and 5 units give 9.
    /// </summary>
    internal static float NearestGolferToCupSquared(bool practice)
    {
        var hole = practice ? PracticeHole() : GolfHoleManager.MainHole;
        if (hole == null)
            return float.PositiveInfinity;
        var cup = hole.transform.position;
        var nearest = float.PositiveInfinity;
        foreach (var p in Players())
            if (!p.Movement.IsRespawningOrDrowning)
                nearest = UnityEngine.Mathf.Min(nearest, (p.transform.position - cup).sqrMagnitude);
        return nearest;
    }
    /// <summary>
    /// Stores the practice target: the practice hole if one exists. Otherwise it uses a point 9
    /// units ahead of the local player, snapped down by a 12-unit ray cast from 4 units above. If
    /// the ray misses, the floating point is kept. The local player is dereferenced without a null
    /// check.
    /// </summary>
    internal static void SetTestTarget()
    {
        var host = GameManager.LocalPlayerInfo;
        var hole = PracticeHole();
        var at = host.transform.position + host.transform.forward * 9;
        if (hole != null) at = hole.transform.position;
        else if (UnityEngine.Physics.Raycast(at + UnityEngine.Vector3.up * 4, UnityEngine.Vector3.down, out var drop, 12,
            (int)GameManager.LayerSettings.PlayerGroundableMask, UnityEngine.QueryTriggerInteraction.Ignore)) at = drop.point;
        // Writes into the stored rules dictionary. PracticeTarget reads these keys back, and
        // ClearTestTarget removes them.
        var rules = FenviTec.StoredRules(MatchSetupRules.Instance);
        rules[TestX] = at.x; rules[TestY] = at.y; rules[TestZ] = at.z;
    }
    internal static void ClearTestTarget(MatchSetupRules menu)
    {
        var rules = FenviTec.StoredRules(menu);
        rules.Remove(TestX); rules.Remove(TestY); rules.Remove(TestZ);
    }
    /// <summary>
    /// Registers every patch class in this file and hands the harmony instance to each subsystem's
    /// own installer, then registers serializers for TradingPlaces.
    /// </summary>
    internal static void Install(HarmonyLib.Harmony h)
    {
        h.PatchAll(typeof(ProtectCup));
        h.PatchAll(typeof(HoleBarrier.PlayerBarrier));
        h.PatchAll(typeof(SwingImpact));
        h.PatchAll(typeof(ScenerySwing));
        h.PatchAll(typeof(ServerStop));
        h.PatchAll(typeof(MatchBoundary));
        h.PatchAll(typeof(RainMineGrace));
        EventAmmo.Install(h);
        EventPhysics.Install(h);
        RubberBalls.Install(h);
        HotPotato.Install(h);
        NeedARide.Install(h);
        CourseEffects.Install(h);
        Expansion.Install(h);
        h.PatchAll(typeof(FasterItemPickups));
        TradingPlaces.RegisterSerializers();
    }
    /// <summary>
    /// When the server stops, clears per-match draws and then resets all chaos event state.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(BNetworkManager), "OnStopServer")]
    static class ServerStop
    {
        static void Prefix()
        {
            ChaosEvents.ClearMatchDraws();
            ChaosEvents.Reset();
        }
    }
    /// <summary>
    /// Clears per-match draws before both the start and the end of a course.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    static class MatchBoundary
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(CourseManager), "StartCourseInternal");
            yield return HarmonyLib.AccessTools.Method(typeof(CourseManager), "EndCourseInternal");
        }
        static void Prefix() => ChaosEvents.ClearMatchDraws();
    }
    /// <summary>
    /// Entry point for other code that wants a landmine's explosion held back for a number of
    /// milliseconds.
    /// </summary>
    internal static void DelayMine(Landmine mine, int ms) => RainMineGrace.Begin(mine, ms);
    /// <summary>
    /// Holds a per-mine grace deadline. The ConditionalWeakTable does not keep mines alive, so
    /// destroyed mines drop out without cleanup.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    sealed class RainMineGrace
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Landmine, RainMineGrace> protectedMines = new();
        static readonly System.Action<Landmine, float, PlayerInventory> ArmDelayed =
            HarmonyLib.AccessTools.MethodDelegate<System.Action<Landmine, float, PlayerInventory>>(
                HarmonyLib.AccessTools.Method(typeof(Landmine), "ServerArmDelayed"));
        double until;
        internal static void Begin(Landmine mine, int milliseconds)
        {
            // Zero or negative delays leave the mine untouched: no grace entry is added and no
            // delayed arm is started.
            if (milliseconds <= 0) return;
            var seconds = milliseconds / 1000f;
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
            // first. This restarts the window for a mine that was already protected.
            protectedMines.Remove(mine);
            protectedMines.Add(mine, new RainMineGrace { until = UnityEngine.Time.timeAsDouble + seconds });
            // Calls the private delayed-arm method with the same delay and no owning inventory.
            ArmDelayed(mine, seconds, null);
        }
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(Landmine), "ServerExplode");
            yield return HarmonyLib.AccessTools.Method(typeof(Landmine), "ServerExplodeDelayed");
        }
        /// <summary>
        /// Runs before both explode methods and skips them while the mine's grace deadline has not
        /// passed.
        /// </summary>
        static bool Prefix(Landmine __instance)
        {
            // Mines with no grace entry explode normally.
            if (!protectedMines.TryGetValue(__instance, out var grace)) return true;
            if (UnityEngine.Time.timeAsDouble < grace.until) return false;
            // The entry is dropped once the window is over, so later explosion calls go through
            // unchecked.
            protectedMines.Remove(__instance);
            return true;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(GolfHole), "ServerInformFellIn")]
    static class ProtectCup
    {
        /// <summary>
        /// Intercepts only golf balls, and only while Protection is active and this hole lies
        /// within 0.1 units of Cup (squared 0.01). The ball is repelled and the fell-in handling is
        /// skipped.
        /// </summary>
        static bool Prefix(GolfHole __instance, Entity __0)
        {
            if (!ChaosEvents.Active(ChaosEvent.Protection) || (__instance.transform.position - Cup).sqrMagnitude > .01f ||
                __0 == null || !__0.IsGolfBall) return true;
            HoleBarrier.Repel(__0.AsGolfBall, __instance.transform.position);
            return false;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), "HitWithGolfSwingInternal")]
    static class SwingImpact
    {
        /// <summary>
        /// On the server during Explosive, treats the hit argument as a local point on the struck
        /// object and blasts at its world position.
        /// </summary>
        static void Postfix(Hittable __instance, UnityEngine.Vector3 __0)
        {
            if (NetworkServer.active && ChaosEvents.Active(ChaosEvent.Explosive) && __instance != null)
                ChaosProjectiles.CartBlast(__instance.transform.TransformPoint(__0));
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(PlayerGolfer), "PlaySwingVfxInternal")]
    static class ScenerySwing
    {
        static readonly System.Func<PlayerGolfer, Box> SwingBox =
            HarmonyLib.AccessTools.MethodDelegate<System.Func<PlayerGolfer, Box>>(
                HarmonyLib.AccessTools.Method(typeof(PlayerGolfer), "GetSwingHitBox"));
        /// <summary>
        /// During Explosive, looks for scenery inside the swing hit box and blasts the nearest
        /// steep surface. If any overlapped collider belongs to a Hittable, it returns without a
        /// blast.
        /// </summary>
        static void Postfix(PlayerGolfer __instance)
        {
            if (!NetworkServer.active || !ChaosEvents.Active(ChaosEvent.Explosive)) return;
            var box = SwingBox(__instance);
            // Rays start 0.65 units above the golfer's feet.
            var origin = __instance.transform.position + UnityEngine.Vector3.up * .65f;
            var best = float.MaxValue; UnityEngine.Vector3 spot = default;
            foreach (var c in UnityEngine.Physics.OverlapBox(box.center, box.HalfSize, box.orientation, -1, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                // Skips the golfer's own colliders.
                if (c.transform.IsChildOf(__instance.transform)) continue;
                if (c.GetComponentInParent<Hittable>() != null) return;
                var away = c.ClosestPointOnBounds(origin) - origin;
                // A closest point that coincides with the origin gives no direction to cast along.
                if (away.sqrMagnitude < .0001f) continue;
                // The ray reaches past the closest point by the box diagonal. Only hits with
                // normal.y at most 0.65 count, which excludes flat ground and keeps walls and
                // steep faces.
                if (c.Raycast(new UnityEngine.Ray(origin, away.normalized), out var h, away.magnitude + box.Size.magnitude) &&
                    h.normal.y <= .65f && h.distance < best) { best = h.distance; spot = h.point; }
            }
            if (best < float.MaxValue) ChaosProjectiles.CartBlast(spot);
        }
    }
    /// <summary>
    /// A player counts as playing when it exists, is not spectating, has movement and its entity is
    /// not destroyed.
    /// </summary>
    internal static bool Playing(PlayerInfo p) => p != null && p.AsSpectator != null &&
        !p.AsSpectator.IsSpectating && p.Movement != null && !p.AsEntity.IsDestroyed;
    /// <summary>
    /// Yields the local player first, then remote players, skipping any remote entry equal to the
    /// host. A null remote list is treated as empty.
    /// </summary>
    internal static IEnumerable<PlayerInfo> Players()
    {
        var host = GameManager.LocalPlayerInfo;
        if (Playing(host)) yield return host;
        foreach (var p in GameManager.RemotePlayers ?? []) if (p != host && Playing(p)) yield return p;
    }
    /// <summary>
    /// Runs the social checks first. Events that work around the cup also need practice mode or a
    /// main hole, and Wind additionally needs a WindManager instance.
    /// </summary>
    internal static bool CanStart(ChaosEvent id)
    {
        if (!CanStartSocial(id)) return false;
        return id switch
        {
            ChaosEvent.Protection or ChaosEvent.Carpet or ChaosEvent.Wind or ChaosEvent.WrongWay =>
                ChaosEvents.Practice || (GolfHoleManager.MainHole != null && (id != ChaosEvent.Wind || SingletonNetworkBehaviour<WindManager>.HasInstance)),
            _ => true
        };
    }
    /// <summary>
    /// Per-event preconditions that depend on players, items, carts or scores. Events not listed
    /// can always start.
    /// </summary>
    internal static bool CanStartSocial(ChaosEvent id) => id switch
    {
        ChaosEvent.BackToSpawn or ChaosEvent.JustFinish => RoundRelocation.Available(id),
        ChaosEvent.Only => LuckyBoxes.HasReward(),
        ChaosEvent.Mines => MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.Mines),
        ChaosEvent.MoveCup => PracticeHole() != null,
        ChaosEvent.Leader or ChaosEvent.Doge or ChaosEvent.Comeback => MatchScores.Available(id),
        ChaosEvent.ShootOrDie => ShootOrDie.Available(),
        ChaosEvent.LuckyBoxes => LuckyBoxes.HasReward() && (CatchBoxes.HasBox || UnityEngine.Object.FindFirstObjectByType<ItemSpawner>() != null),
        ChaosEvent.Potato => Players().Any(),
        ChaosEvent.Swap => TradingPlaces.Ready([.. Players()]),
        ChaosEvent.Bags => InventoryEvents.CanPass([.. Players()]),
        ChaosEvent.Reroll => Players().Any(p => InventoryEvents.HasItems(p.Inventory)),
        ChaosEvent.Ride => NeedARide.HasCart(),
        ChaosEvent.Lost => LostItems.HasHistory(),
        ChaosEvent.Catch => CatchBoxes.HasBox,
        ChaosEvent.ComingHome => Players().Any(p => p.AsGolfer?.OwnBall != null && !p.AsGolfer.OwnBall.IsHidden),
        _ => true
    };
    /// <summary>
    /// Starts an event's world effects and returns the duration to use. Some cases replace the
    /// given duration with one derived from what they scheduled. Events handled by TeleportWarning
    /// return early and keep the given duration.
    /// </summary>
    internal static float Begin(EventOption option, double now, float duration, bool announce)
    {
        if (TeleportWarning.Handles(option.Id)) { TeleportWarning.Begin(option.Id, announce); return duration; }
        switch (option.Id)
        {
            case ChaosEvent.Potato: HotPotato.ChooseHolder(); break;
            case ChaosEvent.ComingHome: ComingHome.Start(option); break;
            case ChaosEvent.Lost: LostItems.Drop(); break;
            case ChaosEvent.Ride: NeedARide.Start(option); break;
            case ChaosEvent.FasterPickups: FasterItemPickups.Start(option); break;
            case ChaosEvent.Bags: InventoryEvents.Pass([.. Players()]); break;
            case ChaosEvent.Reroll: InventoryEvents.Reroll(Players()); break;
            case ChaosEvent.ZombieCarts: case ChaosEvent.FreeCarts:
                // Players are visited in shuffled order, so the order in which carts are spawned
                // differs from run to run.
                foreach (var p in Players().OrderBy(_ => UnityEngine.Random.value))
                {
                    var cart = CartSpawn.Near(p.transform.position, ExpansionNetwork.Aim(p));
                    if (cart != null && option.Id == ChaosEvent.ZombieCarts) sleepers.Add(cart);
                }
                if (option.Id == ChaosEvent.ZombieCarts)
                {
                    showWakeCard = announce;
                    // The awake flag is taken out of the stored rules while carts sleep. WakeCarts
                    // puts it back as 1, and only if at least one cart woke.
                    FenviTec.StoredRules(MatchSetupRules.Instance).Remove(ChaosEvents.ZombieAwake);
                    // The sleep length in seconds comes from option value 2.
                    wake = now + option.Read(2);
                    sleeperDurationFactor = ChaosEvents.DurationMultiplier;
                }
                // ZombieCarts lasts at least 3 seconds or the sleep length if longer. WakeCarts
                // may extend it later. FreeCarts lasts 3.
                return option.Id == ChaosEvent.ZombieCarts
                    ? UnityEngine.Mathf.Max(3, option.Read(2))
                    : 3;
            case ChaosEvent.CartRain: CartSpawn.Rain(Players()); return 3f;
            case ChaosEvent.Feast: foreach (var p in Players()) HostItemDrop.Feast(p); break;
            case ChaosEvent.Fart:
                foreach (var p in Players())
                {
                    // Picks a spot 0.9 units behind the player, snaps it to ground found within 4
                    // units below a point 1 unit higher, and spawns 0.35 units above it.
                    var at = p.transform.position - p.transform.forward * .9f;
                    if (UnityEngine.Physics.Raycast(at + UnityEngine.Vector3.up, UnityEngine.Vector3.down, out var hit, 4,
                        (int)GameManager.LayerSettings.PlayerGroundableMask, UnityEngine.QueryTriggerInteraction.Ignore))
                        at = hit.point;
                    CoffeeSurprise.Spawn(at + UnityEngine.Vector3.up * .35f, UnityEngine.Vector3.zero, null, ParcelKind.Fart, 1f);
                }
                break;
            case ChaosEvent.Rain:
                // Each player's drops start at now and are spaced 2 to 3 seconds apart. The
                // duration is the latest drop time minus now plus 1.5. Example: 3 drops with gaps
                // of 2.4 and 2.7 put the last at now+5.1, giving 6.6 seconds.
                var endAt = now;
                foreach (var p in Players())
                {
                    var at = now;
                    foreach (var item in HostItemDrop.Different(option.Read(4)))
                    {
                        rain.Add(new Drop { Player = p, Item = item, Height = option.Read(2), Time = at });
                        endAt = System.Math.Max(endAt, at);
                        at += UnityEngine.Random.Range(2f, 3f);
                    }
                }
                return (float)(endAt - now) + 1.5f;
            case ChaosEvent.Carpet:
                // Scatter comes from option value 2 and overshoot from value 3, and the first
                // strike fires at once. Duration is (strikes - 1) × 0.22 + 1.5 with a minimum of
                // 1. Example: 5 strikes give 2.38 seconds.
                PlanStrikes(Cup, option.Read(2), option.Read(3));
                nextStrike = now;
                return UnityEngine.Mathf.Max(1f, (strikes.Count - 1) * CarpetStrikeInterval + 1.5f);
            case ChaosEvent.Wind: case ChaosEvent.Calm: case ChaosEvent.Rotate: EventWind.Begin(option.Id); break;
            case ChaosEvent.Protection:
                // Clearing before Begin restarts the barrier from scratch, and the first bolt is
                // due immediately.
                HoleBarrier.Clear();
                HoleBarrier.Begin();
                nextBolt = now;
                break;
        }
        return duration;
    }
    internal static bool OwnsWind(WindManager manager) => EventWind.Controls(manager);
    internal static bool IsWindKey(MatchSetupRules.Rule key) =>
        key is EventWorld.WindX or EventWorld.WindY or EventWorld.WindZ;
    /// <summary>
    /// In practice mode only, while Wind, Rotate or Calm is active, applies the stored wind vector
    /// as an acceleration to a ball that is moving. A zero vector does nothing.
    /// </summary>
    internal static void PracticeWindStep(GolfBall ball)
    {
        if (!ChaosEvents.Practice || !(ChaosEvents.Active(ChaosEvent.Wind) || ChaosEvents.Active(ChaosEvent.Rotate) ||
            ChaosEvents.Active(ChaosEvent.Calm))) return;
        var wind = new UnityEngine.Vector3(ChaosEvents.Read(EventWorld.WindX), ChaosEvents.Read(EventWorld.WindY),
            ChaosEvents.Read(EventWorld.WindZ));
        if (wind == UnityEngine.Vector3.zero || ball.IsStationary) return;
        ball.Rigidbody.AddForce(wind, UnityEngine.ForceMode.Acceleration);
    }
    /// <summary>
    /// Plans a line of strikes from the start point toward the playing golfer nearest it,
    /// continuing past that golfer by the overshoot. The count is ceil(travel / 5.5), clamped to
    /// 1..32, with the points evenly spaced. Example: distance 20 and overshoot 2 give travel 22
    /// and 4 points at 5.5, 11, 16.5 and 22.
    /// </summary>
    private static void PlanStrikes(UnityEngine.Vector3 from, float scatter, float overshoot)
    {
        strikes.Clear();
        var target = Players().OrderBy(p => (p.transform.position - from).sqrMagnitude).FirstOrDefault();
        // With no golfer the queue stays empty. A golfer almost straight above or below the start
        // gets only the start strike.
        if (target == null) return;
        var aim = target.transform.position; strikes.Enqueue(from);
        var path = UnityEngine.Vector3.ProjectOnPlane(aim - from, UnityEngine.Vector3.up); var distance = path.magnitude;
        if (distance < .001f) return;
        path /= distance; var side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, path);
        var travel = distance + overshoot;
        var count = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(travel / 5.5f), 1, 32);
        for (int i = 1; i <= count; i++)
        {
            var d = travel * i / count;
            // Each point is pushed sideways along the horizontal perpendicular by a random amount
            // within ±scatter.
            var point = from + path * d + side * UnityEngine.Random.Range(-scatter, scatter);
            // Mathf.Lerp clamps t, so points past the target keep the target's height.
            point.y = UnityEngine.Mathf.Lerp(from.y, aim.y, d / distance);
            // The ground snap casts from 25 units above over 65 units. If it misses, the
            // interpolated height stays.
            if (UnityEngine.Physics.Raycast(point + UnityEngine.Vector3.up * 25, UnityEngine.Vector3.down, out var hit,
                65, (int)GameManager.LayerSettings.PlayerGroundableMask, UnityEngine.QueryTriggerInteraction.Ignore))
                point.y = hit.point.y;
            strikes.Enqueue(point);
        }
    }
    /// <summary>
    /// Advances server-side event work using the given time: subsystem ticks, waking zombie carts,
    /// due rain drops, at most one carpet strike, and Protection bolts.
    /// </summary>
    internal static void ServerTick(double now)
    {
        Expansion.ServerTick(now);
        if (ChaosEvents.Active(ChaosEvent.Potato)) HotPotato.TickContact(now);
        TradingPlaces.Tick(now);
        if (sleepers.Count > 0 && now >= wake) WakeCarts(now);
        // Walks backwards so RemoveAt does not skip entries.
        for (int i = rain.Count - 1; i >= 0; i--)
        {
            var drop = rain[i];
            if (now < drop.Time) continue;
            rain.RemoveAt(i);
            // A due drop is discarded without spawning if its player is no longer playing.
            if (!Playing(drop.Player)) continue;
            var player = drop.Player;
            var roof = player.transform.position + UnityEngine.Vector3.up * 2f;
            var height = drop.Height;
            // If a ceiling lies within the drop height above the point 2 units over the player,
            // the item spawns 0.5 below it, and never lower than 0.5. Example: height 10 with a
            // ceiling 4 up gives 3.5.
            if (UnityEngine.Physics.Raycast(roof, UnityEngine.Vector3.up, out var ceiling, height,
                (int)GameManager.LayerSettings.PlayerGroundableMask, UnityEngine.QueryTriggerInteraction.Ignore))
                height = UnityEngine.Mathf.Max(.5f, ceiling.distance - .5f);
            // Items are launched downward at 14 units per second.
            var item = HostItemDrop.SpawnFresh(drop.Item, player, roof + UnityEngine.Vector3.up * height,
                UnityEngine.Quaternion.identity, UnityEngine.Vector3.down * 14f);
            if (item != null)
            {
                if (drop.Item.Type == ItemType.Landmine && item.TryGetComponent<Landmine>(out var mine))
                    RainMineGrace.Begin(mine, EventCatalog.All[(int)ChaosEvent.Rain].Read(3));
                // Continuous collision keeps these fast-falling items from passing through thin
                // colliders.
                item.AsEntity.Rigidbody.collisionDetectionMode = UnityEngine.CollisionDetectionMode.ContinuousDynamic;
                // Turns the item into a swing projectile attributed to the player it fell on.
                Arm(item.AsEntity.AsHittable, player.AsGolfer, false);
            }
        }
        // nextStrike advances by the interval from its own value, not from now. After a slow tick,
        // overdue strikes fire one per tick until they catch up.
        if (strikes.Count > 0 && now >= nextStrike)
        {
            // Each strike spawns 24 units above its planned point, facing straight down.
            var point = strikes.Dequeue() + UnityEngine.Vector3.up * 24f;
            ChaosProjectiles.Spawn(null, ItemUseId.Invalid, point, UnityEngine.Quaternion.LookRotation(
                UnityEngine.Vector3.down, UnityEngine.Vector3.forward), 1f);
            nextStrike += CarpetStrikeInterval;
        }
        if (ChaosEvents.Active(ChaosEvent.Protection) && (ChaosEvents.Practice ||
            GolfHoleManager.MainHole != null))
        {
            // Bolts land at random within 1.25 times the field radius around Cup, one every 0.32
            // seconds.
            var center = Cup; var radius = EventCatalog.All[(int)ChaosEvent.Protection].Read(2);
            if (now >= nextBolt)
            {
                var polar = ProtectionStrikeOffset(UnityEngine.Random.insideUnitCircle, radius);
                var point = center + new UnityEngine.Vector3(polar.x, 0, polar.y);
                // The ground ray starts radius + 2 above the point and covers 2 × radius + 5.
                if (UnityEngine.Physics.Raycast(point + UnityEngine.Vector3.up * (radius + 2f),
                    UnityEngine.Vector3.down, out var drop, 2f * radius + 5f, (int)GameManager.LayerSettings.PlayerGroundableMask, UnityEngine.QueryTriggerInteraction.Ignore))
                    point.y = drop.point.y;
                // Uses storm lightning when a ThunderstormManager exists, otherwise the practice
                // impact.
                if (SingletonBehaviour<ThunderstormManager>.HasInstance)
                    ShieldLightning.SpawnProtection(point);
                else ShieldLightning.PracticeImpact(point);
                nextBolt = now + 0.32;
            }
        }
    }
    /// <summary>
    /// Scales a unit-disk sample to the strike area. Example: (0.4, 0) with a radius of 8 gives (4,
    /// 0).
    /// </summary>
    internal static UnityEngine.Vector2 ProtectionStrikeOffset(UnityEngine.Vector2 diskSample, float fieldRadius) =>
        diskSample * (1.25f * fieldRadius);
    /// <summary>
    /// Blindness time is (full blindness + fade-out) × FlashDuration × the factor captured at
    /// start. Every cart still alive is blinded. If any was, the awake flag is set, the event is
    /// extended by blindness × CartBlindTime, and the card is shown when announced. Sleepers are
    /// cleared either way.
    /// </summary>
    static void WakeCarts(double now)
    {
        var blind = (GameManager.ItemSettings.FlashCameraFullBlindnessDuration +
            GameManager.ItemSettings.FlashCameraBlindnessFadeOutDuration) *
            ChaosRules.Value(ChaosKey.FlashDuration) * sleeperDurationFactor;
        bool woke = false;
        foreach (var cart in sleepers)
        {
            if (cart == null || cart.AsEntity.IsDestroyed) continue;
            (cart.GetComponent<BlindedCart>() ?? cart.gameObject.AddComponent<BlindedCart>()).Blind(cart, blind, true);
            woke = true;
        }
        if (woke)
        {
            (FenviTec.StoredRules(MatchSetupRules.Instance))[ChaosEvents.ZombieAwake] = 1;
            ChaosEvents.Extend(ChaosEvent.ZombieCarts, now, blind * ChaosRules.Value(ChaosKey.CartBlindTime));
            if (showWakeCard) EffectReveal.Publish(EventCatalog.All[(int)ChaosEvent.ZombieCarts]);
        }
        sleepers.Clear();
    }
    /// <summary>
    /// Undoes per-event state. CourseEffects.End and EventWind.End receive every id and decide for
    /// themselves, while the local queues are cleared only for their own event.
    /// </summary>
    internal static void End(ChaosEvent id)
    {
        if (id == ChaosEvent.Protection) HoleBarrier.Clear();
        if (id == ChaosEvent.Potato) HotPotato.Clear();
        if (id == ChaosEvent.Ride) NeedARide.Stop();
        if (id == ChaosEvent.FasterPickups) FasterItemPickups.Stop();
        if (id == ChaosEvent.Rubber) RubberBalls.Clear();
        CourseEffects.End(id);
        if (id == ChaosEvent.Ammo) EventAmmo.End();
        EventWind.End(id);
        if (id == ChaosEvent.ZombieCarts) sleepers.Clear();
        if (id == ChaosEvent.Rain) rain.Clear();
        if (id == ChaosEvent.Carpet) strikes.Clear();
    }
    /// <summary>
    /// A scheduled rain drop: the target player, the item, the fall height and the time it is due.
    /// </summary>
    sealed class Drop { internal PlayerInfo Player; internal ItemData Item; internal float Height; internal double Time; }
    /// <summary>
    /// Keeps client-side Protection visuals in step. While the event is active the barrier and
    /// shield are refreshed on every tick. When it is inactive the barrier is cleared and the
    /// shield is stopped and released.
    /// </summary>
    internal static void ClientTick()
    {
        Expansion.ClientTick();
        CourseEffects.Tick();
        if (ChaosEvents.Active(ChaosEvent.Protection))
        {
            HoleBarrier.Begin();
            bool create = shield == null;
            // A shield is fetched from the pool only when none is held. If the pool gives none,
            // this tick is skipped and the fetch is tried again on the next one.
            if (create && !VfxPersistentData.TryGetPooledVfx(VfxType.GravityGolfBallShield, out shield)) return;
            // Refits the shield to Cup and the Protection radius on every tick, so it follows a
            // moved cup. Play is called only when the shield was just created.
            MagnetShell.Fit(shield, Cup, EventCatalog.All[(int)ChaosEvent.Protection].Read(2));
            if (create) shield.Play(true);
        }
        else
        {
            HoleBarrier.Clear();
            if (shield != null) { shield.Stop(UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear); shield = null; }
        }
    }
    static PoolableParticleSystem shield;
    /// <summary>
    /// Delegate to Hittable's private method that makes an item a swing projectile for the given
    /// golfer.
    /// </summary>
    private static readonly System.Action<Hittable, PlayerGolfer, bool> Arm =
        HarmonyLib.AccessTools.MethodDelegate<System.Action<Hittable, PlayerGolfer, bool>>(
            HarmonyLib.AccessTools.Method(typeof(Hittable), "BecomeSwingProjectile"));
}
