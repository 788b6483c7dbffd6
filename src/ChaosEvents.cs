/*
 * Runs a random-effect countdown in which the server decides when chaos should run: during an
 * enabled match round, on the lobby timer, in a local test, or in a manual round test. The server
 * draws weighted effects and expires running ones. Draw and Test both start effects through Start
 * or StartRare, which set running flags and write deadlines, progress totals, draw counters and
 * notice keys into the stored rules dictionary of the tracked MatchSetupRules instance; every peer
 * reads them back through Read. Set stacks per-event overrides of ordinary setup rules, and Finish
 * unwinds them, restoring an older value only while the rule still holds the value the event
 * applied. Tick runs on every peer each frame: it runs the server logic, flushes queued chat and
 * plays a whistle shortly before each draw or on a new test pulse. Reset finishes everything and
 * forgets all tracked state, and CleanSave strips runtime values from saved settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using FMODUnity;
using FMOD.Studio;

// Chaos events: a modifier drawn at random with a countdown. The server does
// selection, expiry, and announcement; it publishes result rules and one-shot
// notice keys that every client reads. Timed rules end via Finish. Menu
// switches gate that event's draw (and a running one stops when its switch
// is turned off).
internal static class ChaosEvents {
    /// <summary>
    /// Holds the absolute time of the next draw as a float. CleanSave treats every key from this
    /// value up to the end of the deadline block as runtime-only, which covers the size, test-mode,
    /// interval, rate and draw-counter keys numbered between them.
    /// </summary>
    internal const MatchSetupRules.Rule Next = (MatchSetupRules.Rule)21504;
    /// <summary>
    /// Holds the Size effect's scale as percent divided by 100; Size() falls back to the caller's
    /// usual value whenever this reads zero or is absent.
    /// </summary>
    private const MatchSetupRules.Rule SizeValue = (MatchSetupRules.Rule)21505;
    /// <summary>
    /// 0 or absent means no test, 1 is written by Test for a local test and 2 by ServerTick for the
    /// lobby timer; Testing, LobbyRunning and Practice read these values.
    /// </summary>
    internal const MatchSetupRules.Rule TestMode = (MatchSetupRules.Rule)21506;
    internal const MatchSetupRules.Rule DrawInterval = (MatchSetupRules.Rule)21511; // this draw's interval for the countdown bar
    internal const MatchSetupRules.Rule DrunkRate = (MatchSetupRules.Rule)21519; // randomized drunk rate
    /// <summary>
    /// Written from RubberBalls.Roll when Rubber starts and removed when Rubber finishes.
    /// </summary>
    internal const MatchSetupRules.Rule ReboundPercent = (MatchSetupRules.Rule)21744;
    /// <summary>
    /// Removed by ClearNotices only while ZombieCarts is not running, and by Finish only when the
    /// ZombieCarts notice is already gone.
    /// </summary>
    internal const MatchSetupRules.Rule ZombieAwake = (MatchSetupRules.Rule)21745;
    // Incremented on every draw and test, including repeats of the same effect.
    internal const MatchSetupRules.Rule EffectPulse = (MatchSetupRules.Rule)21746;
    /// <summary>
    /// Start writes 3 here on every effect start, and Reset removes it.
    /// </summary>
    internal const MatchSetupRules.Rule PredictedBallEffects = (MatchSetupRules.Rule)21747;
    /// <summary>
    /// Base of the one-shot notice block; NoticeKey adds the event id, giving one key per catalog
    /// entry.
    /// </summary>
    private const int OneShotNotices = 21760;
    /// <summary>
    /// Base of the per-event deadline block; Deadline(id) adds the id, and each key stores the
    /// absolute end time.
    /// </summary>
    private const int Deadlines = 21520;
    /// <summary>
    /// Base of the per-event denominators used by RemainingFraction: seconds for timed effects,
    /// draws for draw-based ones.
    /// </summary>
    private const int ProgressTotals = 21632;
    /// <summary>
    /// Double gets its own counter key because DrawCounter numbers every other counter relative to
    /// Faster.
    /// </summary>
    private const MatchSetupRules.Rule DrawsDouble = (MatchSetupRules.Rule)21510;
    /// <summary>
    /// Counter keys are DrawCounters + id - Faster, so Faster itself lands on this base key.
    /// </summary>
    private const int DrawCounters = 21512;
    /// <summary>
    /// Mystery writes the hidden effect's id plus one under this key.
    /// </summary>
    private const MatchSetupRules.Rule Hidden = Expansion.Secret;
    // Host settings of the chaos menu.
    private const MatchSetupRules.Rule ChaosEnabled = EventCatalog.Enabled;
    private const MatchSetupRules.Rule Interval = EventCatalog.Interval;
    private const MatchSetupRules.Rule ShowChat = EventCatalog.ChatAnnouncements;
    private const MatchSetupRules.Rule RareEffect = EventCatalog.RareChance;
    private const MatchSetupRules.Rule LobbyTimer = EventCatalog.LobbyTimer;
    private const MatchSetupRules.Rule Repeat = EventCatalog.RepeatGap;
    /// <summary>
    /// CanTestRound requires this rule to be on before a host can test during a round.
    /// </summary>
    private const MatchSetupRules.Rule CheatCommands = (MatchSetupRules.Rule)ChaosKey.SpawnHotkeys;
    // Game setup rules that effects override while they run.
    private const MatchSetupRules.Rule MiniMe = MatchSetupRules.Rule.MoveSpeed;
    /// <summary>
    /// Slow and MiniMe alias the same move-speed rule. Conflict marks Speed and Slow as
    /// conflicting, so draws never pair them and a test of one finishes the other.
    /// </summary>
    private const MatchSetupRules.Rule Slow = MatchSetupRules.Rule.MoveSpeed;
    private const MatchSetupRules.Rule CrazyCarts = MatchSetupRules.Rule.CartSpeed;
    private const MatchSetupRules.Rule SwingPower = MatchSetupRules.Rule.SwingPower;
    /// <summary>
    /// CrazyCarts writes these two keys along with the cart speed rule, all through Set so Finish
    /// can restore them.
    /// </summary>
    private const MatchSetupRules.Rule CrazyCartMin = (MatchSetupRules.Rule)18243;
    private const MatchSetupRules.Rule CrazyCartMax = (MatchSetupRules.Rule)18244;
    private const MatchSetupRules.Rule Wind = MatchSetupRules.Rule.Wind;

    /// <summary>
    /// Rules instance seen in the previous Tick. A change resets warnedDeadline and suppresses the
    /// test cue for that frame.
    /// </summary>
    static MatchSetupRules soundMenu;
    /// <summary>
    /// Pulse value seen in the previous Tick; a different value signals a new test.
    /// </summary>
    static float heardPulse;
    /// <summary>
    /// Deadline already whistled for, so each deadline cues at most once.
    /// </summary>
    static float warnedDeadline;
    /// <summary>
    /// The server's tracked rules instance, whose stored dictionary receives every write here. Null
    /// means nothing is tracked, and a mismatch with the current singleton triggers Reset.
    /// </summary>
    static MatchSetupRules menu;
    /// <summary>
    /// Course and hole captured when tracking starts; ServerTick resets when either differs from
    /// the live values.
    /// </summary>
    static CourseManager course;
    static int hole;
    /// <summary>
    /// Where the last in-play draw happened. Schedule halves the wait when the current course or
    /// hole differs, and ServerTick clears both whenever play stops.
    /// </summary>
    static int? lastDrawnHole;
    static CourseManager lastDrawnCourse;

    /// <summary>
    /// For each overridden setup rule, the newest Override record, whose Previous links lead to
    /// older ones.
    /// </summary>
    static readonly Dictionary<MatchSetupRules.Rule, Override> overrides = new Dictionary<MatchSetupRules.Rule, Override>();
    /// <summary>
    /// Scratch list reused by Finish, so the overrides dictionary is not modified while it is being
    /// enumerated.
    /// </summary>
    static readonly List<MatchSetupRules.Rule> restore = new List<MatchSetupRules.Rule>();
    /// <summary>
    /// Example: a rule holds 1. Event A sets 1.5 (Before 1), then event B sets 0.5 (Before 1.5,
    /// Previous A). If A finishes first, Finish unlinks A from B's chain and copies A's Before into
    /// B, so B later restores 1 instead of 1.5.
    /// </summary>
    class Override {
        // The running event that created this result value.
        public ChaosEvent Event;
        // The underlying setup value restored on expiry. Null removes the rule.
        public float? Before;
        // Value currently synchronized for Event.
        public float Applied;
        // Earlier results this value will expose when Event expires first.
        public Override Previous;
    }

    /// <summary>
    /// The last 8 effects started with remember set. Recall replays the newest entries from this
    /// list.
    /// </summary>
    static readonly List<EventOption> history = new List<EventOption>(8);
    static readonly List<ChaosEvent> matchDraws = new List<ChaosEvent>(50); // latest effects already drawn in the current round
    static readonly List<ChaosEvent> lobbyDraws = new List<ChaosEvent>(50); // persists during testing and ends with the test
    /// <summary>
    /// Indexed by the event's integer id, as EventCatalog.All is everywhere here, so catalog order
    /// must match the enum values.
    /// </summary>
    static readonly bool[] running = new bool[EventCatalog.All.Length];
    /// <summary>
    /// Effects started by Test that keep running even when their menu switch is off. Finish removes
    /// them.
    /// </summary>
    static readonly HashSet<ChaosEvent> manualStarts = new HashSet<ChaosEvent>();
    /// <summary>
    /// Effects started by a test. ReplacedByTest finishes them when another test begins, and Finish
    /// removes them.
    /// </summary>
    static readonly HashSet<ChaosEvent> testedEffects = new HashSet<ChaosEvent>();

    static MatchSetupRules.Rule NoticeKey(ChaosEvent id) { return (MatchSetupRules.Rule)(OneShotNotices + (int)id); }
    /// <summary>
    /// A positive value means the notice is raised; Read returns 0 when the key is absent.
    /// </summary>
    internal static bool HasNotice(ChaosEvent id) { return Read(NoticeKey(id)) > 0; }
    /// <summary>
    /// Removes every one-shot notice key so a new draw or test sets fresh ones. The zombie key is
    /// kept while ZombieCarts still runs.
    /// </summary>
    static void ClearNotices() {
        var rules = FenviTec.StoredRules(menu);
        foreach (var option in EventCatalog.All)
            if (option.OneShot) rules.Remove(NoticeKey(option.Id));
        if (!running[(int)ChaosEvent.ZombieCarts]) rules.Remove(ChaosEvents.ZombieAwake);
    }
    // Clear one-shot notices and bump the effect pulse so every client cues
    // this draw or test.
    static void SignalEffect() { ClearNotices(); FenviTec.StoredRules(menu)[ChaosEvents.EffectPulse] = (int)Read(ChaosEvents.EffectPulse) % 100000 + 1f; }

    /// <summary>
    /// Unscaled time of the last whistle, which limits cues to one per second. It starts at
    /// negative infinity so the first cue always plays.
    /// </summary>
    private static double lastCue = double.NegativeInfinity;
    static MatchSetupRules.Rule DrawCounter(ChaosEvent id) {
        return id == ChaosEvent.Double ? DrawsDouble : (MatchSetupRules.Rule)(DrawCounters + (int)id - (int)ChaosEvent.Faster);
    }
    internal static int DrawsRemaining(ChaosEvent id) {
        return (int)Read(DrawCounter(id));
    }
    internal static bool Testing { get { return Read(ChaosEvents.TestMode) == 1; } }
    internal static bool LobbyRunning { get { return Read(ChaosEvents.TestMode) == 2; } }
    internal static bool Practice { get { return Read(ChaosEvents.TestMode) > 0; } }
        /// <summary>
        /// MoreTime's field 2 is a percentage: 150 gives 1.5, stretching a 20 s effect to 30 s.
        /// </summary>
        internal static float DurationMultiplier { get { return Active(ChaosEvent.MoreTime) ? EventCatalog.All[(int)ChaosEvent.MoreTime].Read(2) * 0.01f : 1f; } }
    static MatchSetupRules.Rule Deadline(ChaosEvent id) { return (MatchSetupRules.Rule)(Deadlines + (int)id); }
    static MatchSetupRules.Rule ProgressTotal(ChaosEvent id) { return (MatchSetupRules.Rule)(ProgressTotals + (int)id); }
    static List<ChaosEvent> RecentDraws { get { return InPlay ? matchDraws : lobbyDraws; } }
    internal static void ClearMatchDraws() { matchDraws.Clear(); }
    /// <summary>
    /// Keeps at most 50 entries by dropping the oldest before adding.
    /// </summary>
    static void RememberDraw(ChaosEvent id) { var recent = RecentDraws; if (recent.Count == 50) recent.RemoveAt(0); recent.Add(id); }
    /// <summary>
    /// With gap 0 every effect may repeat. With gap 3 an effect is blocked while it appears among
    /// the last three remembered draws.
    /// </summary>
    static bool CanRepeat(ChaosEvent id, int gap) { var recent = RecentDraws; for (int i = Math.Max(0, recent.Count - gap); i < recent.Count; ++i) if (recent[i] == id) return false; return true; }
        /// <summary>
        /// Returns 0 when no rules instance exists or the key is absent, so callers cannot tell an
        /// absent key from a stored zero.
        /// </summary>
        internal static float Read(MatchSetupRules.Rule key) {
        float value; return SingletonNetworkBehaviour<MatchSetupRules>.HasInstance && FenviTec.StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance).TryGetValue(key, out value) ? value : 0;
    }
        internal static float End(ChaosEvent id) { return Read(Deadline(id)); }
        /// <summary>
        /// Example: a total of 30 s with 12 s left gives 0.4, and a draw-based total of 3 with 2
        /// draws left gives about 0.67. A missing total gives 0.
        /// </summary>
        internal static float RemainingFraction(EventOption option, double now) { float total = Read(ProgressTotal(option.Id)); return total <= 0f ? 0f : Mathf.Clamp01((float)(option.UsesDraws ? DrawsRemaining(option.Id) : End(option.Id) - now) / total); }
        /// <summary>
        /// A draw-based effect is active while its counter is positive. A timed one is active while
        /// its stored deadline is positive and still ahead of Expansion.Now.
        /// </summary>
        internal static bool Active(ChaosEvent id) { float until; return (EventCatalog.All[(int)id].UsesDraws && DrawsRemaining(id) > 0) || ((until = End(id)) > 0 && until > Expansion.Now); }
        internal static float Size(float usual) { float s = Read(SizeValue); return s > 0 ? s : usual; }
    internal static float MineFactor(ChaosKey key) {
        // Maps the four mine keys to Mines fields 2 to 5. Any other key, or Mines not being
        // active, yields a neutral factor of 1.
        int field = key == ChaosKey.MineSize ? 2 : key == ChaosKey.MineForce ? 3 : key == ChaosKey.MineTrigger ? 4 : key == ChaosKey.MineRadius ? 5 : -1;
        return field >= 0 && Active(ChaosEvent.Mines) ? EventCatalog.All[(int)ChaosEvent.Mines].Read(field) : 1f;
    }

    // An active match round.
    internal static bool InPlay { get { var state = CourseManager.MatchState; return state == MatchState.HoleInProgress || state == MatchState.ShowLeaderboard || state == MatchState.HolePostSummary; } }
    // True when the host may test during a round with cheat commands allowed.
    internal static bool CanTestRound {
        get { return NetworkServer.active && InPlay && FenviTec.ModActive && !BNetworkManager.IsChangingSceneOrShuttingDown
            && GameManager.LocalPlayerInfo != null && !GameManager.LocalPlayerInfo.AsSpectator.IsSpectating
            && MatchSetupRules.GetValueAsBool(CheatCommands); }
    }

    /// <summary>
    /// The server work runs first, so an announcement queued during this frame's server tick is
    /// sent in the same frame. A peer that is no longer the active server but still holds tracked
    /// state resets it.
    /// </summary>
    internal static void Tick() {
        if (NetworkServer.active) {
            ServerTick();
            // ShowChat is checked again at send time, because the setting may have changed since
            // Say queued the text.
            if (announcement != null) {
                string chat = announcement;
                announcement = null;
                if (MatchSetupRules.GetValueAsBool(ShowChat))
                    TextChatManager.SendChatMessage("[CHAOS] " + chat);
            }
        } else if (menu != null || next != 0) Reset();
        SizeEvents.Tick();
        EventWorld.ClientTick();
        // Whistle a second before each draw and on each new test pulse.
        float pulse = Read(ChaosEvents.EffectPulse);
        var current = SingletonNetworkBehaviour<MatchSetupRules>.HasInstance ? SingletonNetworkBehaviour<MatchSetupRules>.Instance : null;
        float deadline = Read(ChaosEvents.Next); double sample = Expansion.Now;
        // A new rules instance or the absence of a countdown forgets the warned deadline.
        if (soundMenu != current || deadline <= 0) warnedDeadline = 0;
        // Cues when the deadline is at most one second ahead. Example: with a deadline of 100.0
        // and a time of 99.3 it cues once, and later frames with the same deadline stay silent.
        bool draw = deadline > sample && deadline - sample <= 1 && deadline != warnedDeadline;
        // The test cue needs local test mode, a changed pulse, the same instance as last frame (so
        // a new instance's existing pulse does not cue) and no running countdown.
        bool test = Testing && pulse > 0 && pulse != heardPulse && soundMenu == current && deadline <= 0;
        if (draw) warnedDeadline = deadline;
        // Besides a trigger, a cue needs GameManager and its audio settings, and at least one
        // unscaled second since the last cue.
        if ((draw || test) && SingletonBehaviour<GameManager>.HasInstance && GameManager.AudioSettings != null && Time.unscaledTimeAsDouble - lastCue >= 1) {
            var cue = RuntimeManager.CreateInstance(GameManager.AudioSettings.FinishedWhistleEvent);
            // The FMOD instance is started and released at once, so FMOD frees it once playback
            // stops.
            cue.setPitch(0.75f); cue.setVolume(0.55f); cue.start(); cue.release(); lastCue = Time.unscaledTimeAsDouble;
        }
        // Saved after the checks, so the next frame compares against this frame's values.
        soundMenu = current; heardPulse = pulse;
        EventPhysics.Tick();
    }

    static void ServerTick() {
        // Out of play, forget the last drawn hole so the next hole's first draw comes sooner.
    if (!InPlay) { lastDrawnHole = null; lastDrawnCourse = null; }
        // Automatic draws need both the mod and the chaos switch on.
        bool modActive = FenviTec.ModActive, enabled = modActive && MatchSetupRules.GetValueAsBool(ChaosEnabled);
        bool lobbyTesting = enabled && WantsLobbyTimer;
        // A local test ends when a round starts, the mod turns off, the lobby timer wants to run,
        // the scene is changing, the rules instance or host-only flag changes, or the scene handle
        // differs from the test's scene.
        if (Testing)
            if (InPlay || !modActive || lobbyTesting || BNetworkManager.IsChangingSceneOrShuttingDown || menu != SingletonNetworkBehaviour<MatchSetupRules>.Instance || lastFilter != ChaosRules.HostOnly || EventWorld.SceneHandle != testScene) Reset();
        bool localTest = Testing;
        // A manual round is a Test during a round with chaos disabled. It stays valid only while
        // cheats are allowed and the menu, course, hole and host-only flag are unchanged.
        bool manual = manualRound && CanTestRound && !enabled && menu == SingletonNetworkBehaviour<MatchSetupRules>.Instance && course == SingletonNetworkBehaviour<CourseManager>.Instance
            && hole == CourseManager.CurrentHoleGlobalIndex && lastFilter == ChaosRules.HostOnly;
        // With nothing to run, tracked state is reset once. ReferenceEquals is used so that a
        // destroyed Unity object still counts as tracked, whereas Unity's overloaded == would
        // report it as null.
        if (!(localTest || manual || (enabled && InPlay) || lobbyTesting)) { if (next != 0 || !ReferenceEquals(menu, null)) Reset(); return; }
        double now = Expansion.Now;
        int interval = BaseInterval;
        // For automatic modes, any change in course, menu, hole, flag, missing countdown or lobby
        // mode discards all state and starts a fresh countdown.
        if (!localTest && !manual) {
            if (course != SingletonNetworkBehaviour<CourseManager>.Instance || menu != SingletonNetworkBehaviour<MatchSetupRules>.Instance ||
                hole != CourseManager.CurrentHoleGlobalIndex || lastFilter != ChaosRules.HostOnly || next == 0 || lobbyTesting != LobbyRunning || (lobbyTesting && EventWorld.SceneHandle != testScene)) {
                Reset();
                course = SingletonNetworkBehaviour<CourseManager>.Instance; menu = SingletonNetworkBehaviour<MatchSetupRules>.Instance; hole = CourseManager.CurrentHoleGlobalIndex; lastFilter = ChaosRules.HostOnly;
                if (lobbyTesting) {
                    testScene = EventWorld.SceneHandle;
                    // Marks lobby-timer mode so clients and the checks above see value 2.
                    FenviTec.StoredRules(menu)[ChaosEvents.TestMode] = 2;
                }
                now = Expansion.Now;
                Schedule(now, interval);
            }
        }
        // If the interval setting changed mid-countdown, the countdown restarts from now with the
        // new value.
        if (next > 0 && interval != lastInterval) Schedule(now, interval);
        EventWorld.ServerTick(now);
        // Shoot or Die ends early and silently once a reward has been given.
        if (running[(int)ChaosEvent.ShootOrDie] && ShootOrDie.Awarded) Finish(ChaosEvent.ShootOrDie, false);

        // Running effects whose switch is still on, or that belong to a test or manual start,
        // survive unless their time is up. Effects whose switch was turned off fall through to
        // Finish. Draw-based effects never expire here; they end through CompleteDraw or their
        // switch.
        foreach (var option in EventCatalog.All) {
            ChaosEvent id = option.Id;
            if (!running[(int)id]) continue;
            if (localTest || manualStarts.Contains(id) || MatchSetupRules.GetValueAsBool(option.Key(0))) {
                if (TeleportWarning.Handles(id)) {
                    if (NetworkTime.time >= TeleportWarning.Due(id)) TeleportWarning.Execute(id);
                    else continue;
                } else {
                    // At timed expiry, Hot Potato explodes and Shoot or Die spins before the
                    // effect is finished.
                    if (!option.UsesDraws && End(id) <= now) {
                        if (id == ChaosEvent.Potato) HotPotato.Explode();
                        if (id == ChaosEvent.ShootOrDie) ShootOrDie.Spin();
                    } else continue;
                }
            }
            // Reached by expiry, by an executed teleport warning, or by a switch turned off; each
            // of these announces the end.
            Finish(id, true);
        }
        // A non-positive next means there is no countdown, as after a test with no draw-based
        // effect.
        if (next <= 0) return;
        if (now >= next) {
            Draw(now, localTest);
            if (localTest && !DrawModifierRunning) { // Manual tests never restart the draw; automatic rounds can.
                next = 0;
                FenviTec.StoredRules(menu).Remove(ChaosEvents.Next);
                return;
            }
            // Rescheduling from now rather than from the old deadline keeps a late tick from
            // queuing several draws.
            Schedule(now, interval);
        }
        // Remaining seconds are rounded up, so 4.2 s counts as 5. Each of the values 30, 20, 10
        // and 5 to 1 is announced once, tracked through lastSecond.
        int seconds = Mathf.CeilToInt((float)(next - now));
        if (seconds != lastSecond)
            if (seconds == 30 || seconds == 20 || seconds == 10 || (seconds >= 1 && seconds <= 5))
                Say("Next event in " + seconds + "s.");
        lastSecond = seconds;
    }

    static int lastSecond, lastInterval;
    /// <summary>
    /// The menu value is rounded and clamped to 5 to 180 seconds: 3 gives 5, and 300 gives 180.
    /// </summary>
    static int BaseInterval { get { return Mathf.Clamp(Mathf.RoundToInt(MatchSetupRules.GetValue(Interval)), 5, 180); } }
    /// <summary>
    /// The lobby timer needs its switch, no round, a local player and no scene change, on the
    /// driving range or where no course manager exists.
    /// </summary>
    static bool WantsLobbyTimer { get { return MatchSetupRules.GetValueAsBool(LobbyTimer) && !InPlay && GameManager.LocalPlayerInfo != null && !BNetworkManager.IsChangingSceneOrShuttingDown && (SingletonBehaviour<DrivingRangeManager>.HasInstance || !SingletonNetworkBehaviour<CourseManager>.HasInstance); } }
    static double next;
    static bool lastFilter; // persists across test rounds so a changed host-only flag can be noticed
    static string announcement; // queued by Say, sent in Tick
    static bool manualRound;
    static int testScene; // scene of the running test
    /// <summary>
    /// True while any draw-based effect runs, which keeps a countdown alive during tests.
    /// </summary>
    static bool DrawModifierRunning { get { return Array.Exists(EventCatalog.All, option => option.UsesDraws && running[(int)option.Id]); } }
    static bool ReplacedByTest(EventOption active, EventOption requested) { return testedEffects.Contains(active.Id) || Conflict(active, requested); }
    /// <summary>
    /// With no requested test, any running effect counts. With one, effects that test would replace
    /// are ignored.
    /// </summary>
    static bool StillRunning(EventOption active, EventOption requested) { return running[(int)active.Id] && (requested == null || !ReplacedByTest(active, requested)); }
    /// <summary>
    /// Compares public names, so catalog entries sharing a name block each other.
    /// </summary>
    static bool AlreadyRunning(EventOption option, EventOption requested = null) { return Array.Exists(EventCatalog.All, other => StillRunning(other, requested) && other.PublicName == option.PublicName); }
    /// <summary>
    /// Each effect's ticket count depends on the squared distance of the nearest golfer to a cup.
    /// </summary>
    static int[] DrawTickets() {
        float distance = EventWorld.NearestGolferToCupSquared(Practice);
        return Array.ConvertAll(EventCatalog.All, option => option.DrawTickets(distance));
    }
    /// <summary>
    /// Eligibility needs no running namesake, permission, positive tickets, the effect's menu
    /// switch and EventWorld's consent. Pools built from it therefore hold only entries with
    /// positive tickets.
    /// </summary>
    static bool Eligible(EventOption option, int[] tickets, EventOption requested = null) { return !AlreadyRunning(option, requested) && option.Allowed && tickets[(int)option.Id] > 0 && MatchSetupRules.GetValueAsBool(option.Key(0)) && EventWorld.CanStart(option.Id); }
    /// <summary>
    /// Symmetric by construction; the two explicit pairs are listed in both orders.
    /// </summary>
    static bool Conflict(EventOption a, EventOption b) {
        return Expansion.Conflict(a.Id, b.Id) || a.PublicName == b.PublicName ||
            (a.Id == ChaosEvent.Speed && b.Id == ChaosEvent.Slow) || (a.Id == ChaosEvent.Slow && b.Id == ChaosEvent.Speed) ||
            (a.Id == ChaosEvent.Protection && b.Id == ChaosEvent.WrongWay) || (a.Id == ChaosEvent.WrongWay && b.Id == ChaosEvent.Protection);
    }
    /// <summary>
    /// Needs at least as many history entries as Recall's field 2 and looks only at the newest
    /// ones. With a count of 3 and history A, B, C, D, E, it checks C, D, E. Running, conflicting
    /// or cup-gated entries with zero tickets are skipped, but any other ineligible entry empties
    /// the result.
    /// </summary>
    static List<EventOption> RecallOptions(int[] tickets, EventOption requested = null) {
        int count = EventCatalog.All[(int)ChaosEvent.Recall].Read(2); var runs = new List<EventOption>(count);
        if (history.Count < count) return runs;
        for (int from = history.Count - count; from < history.Count; ++from) {
            EventOption option = history[from];
            if (AlreadyRunning(option, requested) || runs.Exists(other => Conflict(other, option)) || Array.Exists(EventCatalog.All, other => StillRunning(other, requested) && Conflict(other, option)) ||
                (option.HasCupOdds && tickets[(int)option.Id] == 0 && option.Weight > 0))
                continue;
            if (Eligible(option, tickets, requested))
                runs.Add(option);
            else { runs.Clear(); break; }
        }
        return runs;
    }
    /// <summary>
    /// Keeps non-rare effects outside the repeat gap that are eligible and conflict with no other
    /// running effect. Mystery is dropped when nothing remains for it to hide.
    /// </summary>
    static List<EventOption> RegularOptions(int[] tickets, EventOption requested = null, int repeatGap = 0) {
        var options = new List<EventOption>();
        foreach (var option in EventCatalog.All) {
            if (!option.Rare && CanRepeat(option.Id, repeatGap) && Eligible(option, tickets, requested) && !Array.Exists(EventCatalog.All, other => !ReferenceEquals(other, option) && StillRunning(other, requested) && Conflict(option, other)))
                options.Add(option);
        }
        if (!options.Exists(CanHide)) options.RemoveAll(o => o.Id == ChaosEvent.Mystery);
        return options;
    }
    // Timed effects that Mystery can hide.
    static bool CanHide(EventOption o) { return o.Seconds > 0 && o.Id != ChaosEvent.Mystery && o.Id != ChaosEvent.Potato && o.Id != ChaosEvent.ShootOrDie && !(o.Id == ChaosEvent.ZombieCarts); }
    /// <summary>
    /// A Mystery pair also needs some hideable choice that does not conflict with the visible
    /// partner.
    /// </summary>
    static bool CanPair(EventOption first, EventOption second, List<EventOption> choices) {
        if (Conflict(first, second)) return false;
        if (first.Id != ChaosEvent.Mystery && second.Id != ChaosEvent.Mystery) return true;
        EventOption visible = first.Id == ChaosEvent.Mystery ? second : first;
        return choices.Exists(o => CanHide(o) && !Conflict(visible, o));
    }
    /// <summary>
    /// An option pairing with itself is rejected, because Conflict is true for equal public names.
    /// </summary>
    static bool HasPair(List<EventOption> choices) { return choices.Exists(first => choices.Exists(second => CanPair(first, second, choices))); }
    /// <summary>
    /// Example: tickets of 2, 5 and 3 give a total of 10; draws 0–1 pick the first, 2–6 the second
    /// and 7–9 the third. A zero total leaves every step above zero, so the exception is reached.
    /// </summary>
    static EventOption WeightedPick(IList<EventOption> pool, int[] tickets) {
        int total = 0; foreach (var option in pool) total += tickets[(int)option.Id];
        int ticket = UnityEngine.Random.Range(0, total);
        foreach (var option in pool) { ticket -= tickets[(int)option.Id]; if (ticket < 0) return option; }
        throw new InvalidOperationException("Empty weighted event pool.");
    }
    static void Draw(double now, bool test) {
        int[] tickets = DrawTickets();
        // Clamped to 0 to 50, the length of the recent-draw lists.
        int repeatGap = Mathf.Clamp(Mathf.RoundToInt(MatchSetupRules.GetValue(Repeat)), 0, 50);
        List<EventOption> regular = RegularOptions(tickets, null, repeatGap);
        bool doubled = running[(int)ChaosEvent.Double]; // a draw where Double is already running draws a pair
        bool pairAvailable = HasPair(regular);
        // With no regular option, the whole draw is skipped: no pulse and no rare roll. ServerTick
        // still schedules the next one.
        if (regular.Count == 0) return;
        // Signals before anything starts, so cleared notices make room for the ones this draw
        // sets.
        SignalEffect();
        EventOption rare = null;
        bool rareRunning = false;
        // The server draws chance and all effects; clients react to synchronized rules.
        float rareChance = MatchSetupRules.GetValue(RareEffect);
        // Lucky Draw multiplies the chance. Random.Range(0, 100) yields 0 to 99, so a chance of 10
        // succeeds 10 times in 100, and the comparison is capped at 100.
        if (Active(ChaosEvent.LuckyDraw)) rareChance *= EventCatalog.All[(int)ChaosEvent.LuckyDraw].Read(2);
        // Tests roll for a rare effect only while Lucky Draw is active.
        if (!test || Active(ChaosEvent.LuckyDraw)) {
            if (UnityEngine.Random.Range(0, 100) < Math.Min(100f, rareChance)) {
                var replay = RecallOptions(tickets);
                List<EventOption> rareChoices = regular.FindAll(o => !replay.Exists(h => Conflict(h, o)));
                // Recall is offered only when there is something to replay and regular choices
                // that avoid conflicting with it remain: a pair of them when Double runs.
                bool recall = replay.Count > 0 && (doubled ? HasPair(rareChoices) : rareChoices.Count > 0);
                // Double can only be drawn as a rare effect when a compatible pair exists.
                EventOption[] rares = Array.FindAll(EventCatalog.All, o => o.Rare && Eligible(o, tickets) && (o.Id != ChaosEvent.Recall || recall) && (o.Id != ChaosEvent.Double || pairAvailable));
                if (rares.Length > 0) rare = WeightedPick(rares, tickets);
                // Recall starts at once and narrows the regular pool to effects compatible with
                // the replay.
                if (rare != null && rare.Id == ChaosEvent.Recall) { regular = rareChoices; rareRunning = StartRare(rare, now, replay); }
            }
        }
        // When a pair is needed, the first pick comes only from options that have at least one
        // partner.
        EventOption first = WeightedPick(doubled && pairAvailable ? regular.FindAll(a => regular.Exists(b => CanPair(a, b, regular))) : regular, tickets), second = null;
        if (doubled && pairAvailable) second = WeightedPick(regular.FindAll(o => CanPair(first, o, regular)), tickets);
        // Mystery is moved second so the visible effect starts first. Mystery's hidden pick uses
        // RegularOptions, which then excludes effects conflicting with it.
        if (first.Id == ChaosEvent.Mystery && second != null) { var swap = first; first = second; second = swap; }
        Start(first, now, true, 0, repeatGap);
        // If Double runs but no pair was found, a fresh pool that already excludes the running
        // first effect supplies a partner when one exists.
        if (doubled && second == null) {
            List<EventOption> alone = RegularOptions(tickets, null, repeatGap).FindAll(o => !Conflict(o, first));
            if (alone.Count > 0) second = WeightedPick(alone, tickets);
        }
        if (second != null) Start(second, now, true, 0, repeatGap);
        if (doubled && second != null) {
            // Double's field 2 sets the total number of effects; picks continue until that count
            // or until no compatible choice remains.
            int count = EventCatalog.All[(int)ChaosEvent.Double].Read(2);
            var selected = new List<EventOption> { first, second };
            while (selected.Count < count) {
                List<EventOption> choices = RegularOptions(tickets, null, repeatGap).FindAll(o => !selected.Exists(s => Conflict(s, o)));
                if (choices.Count == 0) break;
                EventOption next = WeightedPick(choices, tickets);
                Start(next, now, true, 0, repeatGap); selected.Add(next);
            }
        }
        // A draw-based rare starts after the regular effects, and CompleteDraw below skips it, so
        // its first draw is not spent immediately.
        if (rare != null && rare.UsesDraws) rareRunning = StartRare(rare, now);
        if (rareRunning) EffectReveal.Publish(rare);
        CompleteDraw(rare == null ? default(ChaosEvent?) : rare.Id);
        // Recorded so Schedule uses the full interval for later draws on this hole.
        if (InPlay) { lastDrawnCourse = course; lastDrawnHole = hole; }
    }

    // Count down running draw-based effects, except the one this draw started.
    static void CompleteDraw(ChaosEvent? activated = null) {
        foreach (var option in EventCatalog.All)
            if (option.UsesDraws && running[(int)option.Id] && option.Id != activated) {
                // Example: 3 remaining becomes 2 and is stored; 1 remaining reaches 0 and finishes
                // the effect.
                int remaining = DrawsRemaining(option.Id) - 1;
                if (remaining <= 0) Finish(option.Id, true);
                else FenviTec.StoredRules(menu)[DrawCounter(option.Id)] = remaining;
            }
    }
    /// <summary>
    /// A draw-based rare sets both its total and its counter from field 1, so 3 lasts three later
    /// draws. A timed rare gets a notice and a 3 s timer, then replays non-Mystery effects before
    /// Mystery, so the hidden pick sees them running.
    /// </summary>
    static bool StartRare(EventOption option, double now, List<EventOption> replay = null) {
        ChaosEvent id = option.Id;
        if (AlreadyRunning(option)) return false;
        var rules = FenviTec.StoredRules(menu);
        running[(int)id] = true;
        if (option.UsesDraws) {
            int draws = option.Read(1);
            rules[ProgressTotal(id)] = draws;
            rules[DrawCounter(id)] = draws;
            Say(option.Name + "!");
            return true;
        }
        rules[NoticeKey(id)] = 1; SetTimer(id, now, 3f); Say(option.Name + "!");
        // Replays use remember false, so they do not re-enter the history.
        foreach (var old in replay) if (old.Id != ChaosEvent.Mystery) Start(old, now, false);
        foreach (var old in replay) if (old.Id == ChaosEvent.Mystery) Start(old, now, false);
        return true;
    }
    static void Schedule(double now, int interval) {
        // Faster divides the interval: 60 s with a divisor of 2 waits 30 s. Resetting lastSecond
        // lets countdown announcements repeat.
        lastSecond = -1; lastInterval = interval; float draw = running[(int)ChaosEvent.Faster] ? (float)interval / EventCatalog.All[(int)ChaosEvent.Faster].Read(2) : interval;
        // The first draw on a new hole or course comes after half the interval.
        if (InPlay && !(lastDrawnCourse == course && hole == lastDrawnHole)) {
            draw *= 0.5f;
        }
        // Stored as floats so clients can show the countdown bar and time the whistle.
        next = now + draw; var rules = FenviTec.StoredRules(menu);
        rules[ChaosEvents.Next] = (float)next; rules[ChaosEvents.DrawInterval] = draw;
    }
    // Queue chat only when the local player exists and announcements are enabled.
    internal static void Say(string message) {
        if (GameManager.LocalPlayerInfo != null && MatchSetupRules.GetValueAsBool(ShowChat))
            announcement = announcement == null ? message : announcement + " " + message;
    }
    /// <summary>
    /// Writes the total for the progress bar and the absolute deadline.
    /// </summary>
    static void SetTimer(ChaosEvent id, double now, float duration) { var rules = FenviTec.StoredRules(menu); rules[ProgressTotal(id)] = duration; rules[Deadline(id)] = (float)(now + duration); }
    // Refresh a running shared effect without a new start outcome.
    internal static void Extend(ChaosEvent id, double now, float duration) { if (menu != null && running[(int)id]) SetTimer(id, now, duration); }
    /// <summary>
    /// Returns a message for the host. Each failing check returns early, before any state has
    /// changed.
    /// </summary>
    internal static string Test(EventOption option) {
        if (!NetworkServer.active || GameManager.LocalPlayerInfo == null) return "Only the host can test events.";
        if (!FenviTec.ModActive) return "Enable Crazy Battle Golf first.";
        if (!option.Allowed) return "Requires full mod mode.";
        if (GameManager.LocalPlayerInfo.AsSpectator.IsSpectating) return "Join as a player first.";
        if (BNetworkManager.IsChangingSceneOrShuttingDown) return "Wait for the round to start.";
        bool hadRound = InPlay;
        if (hadRound && !CanTestRound) return "Enable F7/F8 Cheat to test during a round.";
        if (!hadRound && SingletonNetworkBehaviour<CourseManager>.HasInstance && !SingletonBehaviour<DrivingRangeManager>.HasInstance) return "Wait for an active round.";
        // Brings tracking up to date before testing, so stale state is reset first.
        if (hadRound || LobbyRunning || (WantsLobbyTimer && MatchSetupRules.GetValueAsBool(ChaosEnabled))) ServerTick();
        // When field 12 is nonzero, a golfer must be within field 10's distance of a cup.
        if (option.HasCupOdds && option.Read(12) != 0 && !option.GolferNearCup(EventWorld.NearestGolferToCupSquared(!hadRound))) return "A player must be within " + option.Read(10) + " m of a cup.";
        if (option.Id == ChaosEvent.Catch && !CatchBoxes.HasBox) return "This area needs a purple item box.";
        if (option.Id == ChaosEvent.Lost && !LostItems.HasHistory()) return "Use an item first.";
        if (!hadRound && (option.Id == ChaosEvent.BackToSpawn || option.Id == ChaosEvent.JustFinish)) return "This effect needs an active round.";
        if (option.Id == ChaosEvent.Ride && !NeedARide.HasCart()) return "Place a golf cart first.";
        if (!hadRound && option.Id == ChaosEvent.ComingHome && !EventWorld.CanStartSocial(option.Id)) return "Get a ball from the lobby dispenser first.";
        bool testHostOnly = false;
        if (hadRound) {
            if (!EventWorld.CanStart(option.Id)) return "This round does not meet the requirements for this effect.";
            if (!MatchSetupRules.GetValueAsBool(ChaosEnabled)) {
                if (option.UsesDraws) return "Enable the Chaos draw timer to test a draw-based event.";
                // With chaos disabled in a round, a manual round is captured, so ServerTick keeps
                // expiring this test's effect.
                manualRound = true; menu = SingletonNetworkBehaviour<MatchSetupRules>.Instance; course = SingletonNetworkBehaviour<CourseManager>.Instance; hole = CourseManager.CurrentHoleGlobalIndex; lastFilter = ChaosRules.HostOnly;
            }
        } else if (MatchScores.ScoreEffect(option.Id)) {
            // Lobby tests of score effects may be allowed only as a solo, host-only test.
            string blocked = MatchScores.CheckLobbyTest(option.Id, out testHostOnly);
            if (blocked != null) return blocked;
        } else if (!EventWorld.CanStartSocial(option.Id)) return "Not enough eligible players or items for this effect.";
        if (!(hadRound || LobbyRunning)) {
            // Outside rounds and the lobby timer, state is reset when the test mode, menu, flag or
            // scene no longer matches, and mode 1 is then marked.
            if (!Testing || menu != SingletonNetworkBehaviour<MatchSetupRules>.Instance || lastFilter != ChaosRules.HostOnly || testScene != EventWorld.SceneHandle) Reset();
            menu = SingletonNetworkBehaviour<MatchSetupRules>.Instance; lastFilter = ChaosRules.HostOnly; testScene = EventWorld.SceneHandle;
            FenviTec.StoredRules(menu)[ChaosEvents.TestMode] = 1; // 1 = local test
        }
        double now = Expansion.Now;
        // Replay is computed with the requested test, so effects it will replace do not block
        // Recall.
        List<EventOption> replay = option.Id == ChaosEvent.Recall ? RecallOptions(DrawTickets(), option) : null;
        if (replay != null && replay.Count == 0) {
            int count = option.Read(2);
            return count == 1 ? "Recall needs 1 previous effect available to replay." : "Recall needs " + count + " previous effects and at least one available to replay.";
        }
        if (option.Id == ChaosEvent.Mystery && !RegularOptions(DrawTickets(), option).Exists(CanHide))
            return "Enable an available timed effect for ????? to draw.";
        if (option.Id == ChaosEvent.Double && !HasPair(RegularOptions(DrawTickets(), option)))
            return "Two compatible regular effects must be available.";
        bool faster = running[(int)ChaosEvent.Faster];
        foreach (var active in EventCatalog.All) // Finish effects the test replaces.
            if (running[(int)active.Id] && ReplacedByTest(active, option)) {
                // Follow's pending launches are cancelled before it is finished.
                if (active.Id == ChaosEvent.Follow) CourseEffects.CancelPendingLaunches();
                Finish(active.Id, false);
            }
        SignalEffect();
        if (option.Rare) {
            if (StartRare(option, now, replay)) EffectReveal.Publish(option);
            // Replayed effects also count as tested, so the next test replaces them.
            if (replay != null) foreach (var old in replay) testedEffects.Add(old.Id);
        }
        else Start(option, now, true);
        testedEffects.Add(option.Id);
        // A local test without a draw-based effect has no countdown. Otherwise lobby tests
        // reschedule when Faster is involved or a draw-based effect is tested.
        if (Testing && !DrawModifierRunning) {
            next = 0; FenviTec.StoredRules(menu).Remove(ChaosEvents.Next); FenviTec.StoredRules(menu).Remove(ChaosEvents.DrawInterval);
        } else if (!hadRound && (option.Id == ChaosEvent.Faster || faster != running[(int)ChaosEvent.Faster] || (Testing && option.UsesDraws))) Schedule(now, BaseInterval);
        // Reads as hadRound or (LobbyRunning and switch off): such starts survive their menu
        // switch being off.
        if (hadRound || LobbyRunning && !MatchSetupRules.GetValueAsBool(option.Key(0))) manualStarts.Add(option.Id);
        if (!testHostOnly) return "Testing " + option.PublicName + ".";
        return MatchScores.SoloTest(option.Id);
    }
    /// <summary>
    /// secretDuration is positive only for Mystery's hidden effect. drawGap is set for drawn
    /// effects, which records them in the recent-draw list.
    /// </summary>
    static void Start(EventOption option, double now, bool remember = true, float secretDuration = 0, int? drawGap = null) {
        ChaosEvent id = option.Id;
        // A running namesake makes the call a no-op, with no notice, history or chat.
        if (AlreadyRunning(option)) return;
        if (option.OneShot) FenviTec.StoredRules(menu)[NoticeKey(id)] = 1;
        if (drawGap.HasValue) RememberDraw(id);
        if (Practice
            // effects aimed at a spot get a test target in practice
            && (id == ChaosEvent.Wind || id == ChaosEvent.Protection || id == ChaosEvent.Carpet
                || id == ChaosEvent.WrongWay || id == ChaosEvent.Rotate
                || id == ChaosEvent.Seek || id == ChaosEvent.MagnetCup || id == ChaosEvent.Field ||
                id == ChaosEvent.MoveCup || id == ChaosEvent.Night)) EventWorld.SetTestTarget();
        if (remember) { if (history.Count == 8) history.RemoveAt(0); history.Add(option); } // history for Recall
                // Timed effects use field 1 seconds times the MoreTime multiplier, so 20 becomes
                // 30 at 1.5. Untimed effects get 3 s, and a hidden effect takes Mystery's
                // duration.
                float duration = secretDuration > 0 ? secretDuration : (option.Seconds > 0 ? option.Read(1) * DurationMultiplier : 3f);
        string value = "";
        FenviTec.StoredRules(menu)[ChaosEvents.PredictedBallEffects] = 3;
        if (id == ChaosEvent.Rubber) { int rate = RubberBalls.Roll(option); FenviTec.StoredRules(menu)[ChaosEvents.ReboundPercent] = rate; value = " · " + rate + "% rebound height"; }
        if (id == ChaosEvent.Drunk) { int rate = DrunkShot.RollRate(option); FenviTec.StoredRules(menu)[ChaosEvents.DrunkRate] = rate; value = " · " + DrunkShot.LevelLabel(rate); }
        if (id == ChaosEvent.Speed || id == ChaosEvent.Size || id == ChaosEvent.Swing) {
            // Uniform and inclusive between fields 2 and 3 in either order. Fields of 80 and 120
            // give 80 to 120, since the integer Range excludes its maximum.
            int percent = UnityEngine.Random.Range(Math.Min(option.Read(2), option.Read(3)), Math.Max(option.Read(2), option.Read(3)) + 1);
            if (id == ChaosEvent.Size) FenviTec.StoredRules(menu)[SizeValue] = percent / 100f;
            else Set(id, id == ChaosEvent.Speed ? ChaosEvents.MiniMe : ChaosEvents.SwingPower, percent / 100f);
            value = " · " + percent + "%";
        }
        if (id == ChaosEvent.CrazyCarts) {
            Set(id, ChaosEvents.CrazyCarts, option.Read(2) / 100f);
            Set(id, ChaosEvents.CrazyCartMin, option.Read(3) / 100f);
            Set(id, ChaosEvents.CrazyCartMax, option.Read(4) / 100f);
        }
        if (id == ChaosEvent.Slow) Set(id, ChaosEvents.Slow, option.Read(2) / 100f);
        // Marked running before EventWorld.Begin, which may return a different duration that the
        // timer then uses.
        running[(int)id] = true;
        duration = EventWorld.Begin(option, now, duration, remember);
        if (EventWind.Handles(id)) Set(id, ChaosEvents.Wind, 1);
        SetTimer(id, now, duration);
        Expansion.Begin(id);
        if (id == ChaosEvent.ShootOrDie) ShootOrDie.Begin();
        if (id == ChaosEvent.Mystery) {
            int[] tickets = DrawTickets();
            List<EventOption> choices = RegularOptions(tickets, null, drawGap.GetValueOrDefault()).FindAll(CanHide);
            // The hidden effect starts with Mystery's duration and remember false, so it is
            // neither revealed, announced nor added to the history.
            if (choices.Count > 0) { var real = WeightedPick(choices, tickets); Expansion.Write(ChaosEvents.Hidden, (int)real.Id + 1); Start(real, now, false, duration, drawGap); }
        }
        if (secretDuration <= 0) {
            // Only visible starts reveal and announce; ZombieCarts is revealed as Free Carts.
            if (remember && !TeleportWarning.Handles(id)) EffectReveal.Publish(id == ChaosEvent.ZombieCarts ? EventCatalog.All[(int)ChaosEvent.FreeCarts] : option);
            // Example text: a name, then " · 120%", then " for 30s." for a timed effect, or "!"
            // otherwise.
            Say(Expansion.Label(id, option.PublicName) + value + (option.Seconds > 0 ? " for " + duration.ToString("0") + "s." : "!"));
        }
    }
    static void Set(ChaosEvent owner, MatchSetupRules.Rule rule, float value) {
        var rules = FenviTec.StoredRules(menu); Override previous; overrides.TryGetValue(rule, out previous);
        // Before records whatever the rule held, possibly another event's value, and Previous
        // links the older override.
        overrides[rule] = new Override { Event = owner, Before = rules.TryGetValue(rule, out float before) ? before : default(float?), Applied = value, Previous = previous };
        rules[rule] = value;
    }
    static void Finish(ChaosEvent id, bool announce) {
        // Finishing Mystery also finishes the effect it hid.
        if (id == ChaosEvent.Mystery && Expansion.Hidden is ChaosEvent actual) {
            if (running[(int)actual]) Finish(actual, false);
            Expansion.Remove(ChaosEvents.Hidden);
        }
        // A hidden effect ends silently, like its start.
        if (id == Expansion.Hidden) announce = false;
        if (id == ChaosEvent.ShootOrDie) ShootOrDie.CancelDeadline();
        Expansion.End(id);
        manualStarts.Remove(id);
        testedEffects.Remove(id);
        running[(int)id] = false;
        // Without a tracked menu or server role, only the world effect ends; no stored rules
        // change.
        if (menu == null || !NetworkServer.active) { EventWorld.End(id); return; }
        var rules = FenviTec.StoredRules(menu); rules.Remove(Deadline(id));
        if (id == ChaosEvent.ZombieCarts && !HasNotice(id)) rules.Remove(ChaosEvents.ZombieAwake);
        rules.Remove(ProgressTotal(id));
        if (id == ChaosEvent.Drunk) rules.Remove(ChaosEvents.DrunkRate);
        if (id == ChaosEvent.Rubber) rules.Remove(ChaosEvents.ReboundPercent);
        if (EventCatalog.All[(int)id].UsesDraws) rules.Remove(DrawCounter(id));
        if (id == ChaosEvent.Size) rules.Remove(SizeValue);
        restore.Clear(); // overlapping results restore pairwise, not stack-wise
        // Records owned by the finishing event are collected. In other chains, a record whose
        // Previous belongs to it is unlinked and inherits its Before, so the restore target skips
        // the finished event.
        foreach (var entry in overrides)
            if (entry.Value.Event == id) restore.Add(entry.Key);
            else for (Override move = entry.Value; move.Previous != null; move = move.Previous)
                if (move.Previous.Event == id) { move.Before = move.Previous.Before; move.Previous = move.Previous.Previous; break; }
        foreach (var rule in restore) {
            Override restoring = overrides[rule];
            // The rule is restored only while it still holds this event's value, so a later
            // writer's value stays. The chain then pops to the older record.
            if (rules.TryGetValue(rule, out float current) && current == restoring.Applied) { if (restoring.Before.HasValue) rules[rule] = restoring.Before.Value; else rules.Remove(rule); }
            if (restoring.Previous != null) overrides[rule] = restoring.Previous; else overrides.Remove(rule);
        }
        EventWorld.End(id);
        var opt = EventCatalog.All[(int)id];
        // The end is announced for timed effects and for rare ones other than Recall.
        if (announce && (opt.Seconds > 0 || (opt.Rare && id != ChaosEvent.Recall))) Say(opt.PublicName + " ended.");
    }
    internal static void Reset() {
        EffectReveal.Clear();
        if (NetworkServer.active)
            LuckyBoxes.ResetRound();
        // Runs before menu is cleared, because Finish removes stored keys only while a menu is
        // tracked.
        for (int i = 0; i < running.Length; ++i) if (running[i]) Finish((ChaosEvent)i, false);
        if (menu != null && NetworkServer.active) {
            ClearNotices();
            var rules = FenviTec.StoredRules(menu);
            rules.Remove(ChaosEvents.Next); rules.Remove(ChaosEvents.DrawInterval); rules.Remove(SizeValue); rules.Remove(ChaosEvents.TestMode); rules.Remove(ChaosEvents.EffectPulse); rules.Remove(ChaosEvents.PredictedBallEffects);
            EventWorld.ClearTestTarget(menu);
            Expansion.ClearRuntime();
        }
        // Overrides are cleared only after the Finish calls above have restored their values.
        history.Clear(); overrides.Clear();
        announcement = null;
        menu = null; course = null; next = 0;
        manualRound = false;
        lobbyDraws.Clear();
        // Shoot or Die's Awarded latch must not outlive the match.
        if (NetworkServer.active) ShootOrDie.Reset();
        Expansion.Reset();
        CourseEffects.Reset();
        EventPhysics.Reset();
        TradingPlaces.Cancel();
}
    // Remove only temporary event values during a save. Other settings remain.
    internal static void CleanSave(MatchSetupMenu.ServerValues save) {
        // Walks backwards, so RemoveAt does not shift entries not yet visited.
        for (int i = save.ruleKeys.Count - 1; i >= 0; --i) {
            var key = save.ruleKeys[i];
            // Runtime keys are dropped by range: the next-draw through deadline block, the totals
            // block and the notice block, each one catalog length long.
            bool remove = Expansion.RuntimeKey(key) || EventWorld.IsWindKey(key) || key == ChaosEvents.ReboundPercent || key == ChaosEvents.ZombieAwake || key == ChaosEvents.EffectPulse || key == ChaosEvents.PredictedBallEffects
                || ((int)key >= (int)ChaosEvents.Next && (int)key < ChaosEvents.Deadlines + running.Length) || ((int)key >= ChaosEvents.ProgressTotals && (int)key < ChaosEvents.ProgressTotals + running.Length) || ((int)key >= ChaosEvents.OneShotNotices && (int)key < ChaosEvents.OneShotNotices + running.Length);
            // A saved value still equal to a live override is replaced by the oldest record's
            // Before, the value before any event; when that record has no Before, the key is
            // dropped.
            if (!remove && overrides.TryGetValue(key, out Override active) && save.ruleValues[i] == active.Applied) {
                while (active.Previous != null) active = active.Previous;
                if (active.Before.HasValue) save.ruleValues[i] = active.Before.Value; else remove = true;
            }
            if (remove) { save.ruleKeys.RemoveAt(i); save.ruleValues.RemoveAt(i); }
        }
    }
}
