using Mirror;
using UnityEngine;

// Wind branches of the chaos events (Calm + Wind + Rotate). Calm drives the live wind speed to zero,
// Wind sets a fixed high speed blowing away from the cup, and Rotate keeps turning the angle and speed.
// With a wind manager the host writes its synced angle/speed directly; otherwise the wind vector is
// synced through spare rule keys. The original wind is restored when the last of these events ends.

// Spare rule keys outside the game's rules, used for our synced wind vector.
internal static class EventWind {
    internal const MatchSetupRules.Rule X = (MatchSetupRules.Rule)21748;
    internal const MatchSetupRules.Rule Y = (MatchSetupRules.Rule)21749;
    internal const MatchSetupRules.Rule Z = (MatchSetupRules.Rule)21750;

    private static WindManager manager;     // wind manager we drive; null when none exists
    private static bool calm, extreme, rotating;
    private static int originalAngle, originalSpeed;    // restored on end
    private static float heading, speed, extremeAngle;
    private static float targetAngle, targetSpeed;
    private static double last, nextTarget;

    internal static bool Controls(WindManager wind) => wind != null && wind == manager && (calm || extreme || rotating);
    internal static bool Handles(ChaosEvent id) => id == ChaosEvent.Calm || id == ChaosEvent.Wind || id == ChaosEvent.Rotate;

    internal static void Begin(ChaosEvent id) {
        if (!Handles(id)) return;
        // The original wind is captured only when no wind event is active, so overlapping events
        // restore the pre-event wind rather than a changed one.
        bool first = !calm && !extreme && !rotating;
        if (first) {
            manager = SingletonNetworkBehaviour<WindManager>.HasInstance ? SingletonNetworkBehaviour<WindManager>.Instance : null;
            originalAngle = manager != null ? manager.NetworkcurrentWindAngle : 0;
            originalSpeed = manager != null ? manager.NetworkcurrentWindSpeed : 0;
            heading = originalAngle;
            // Resetting the clock keeps the first delta from spanning time before the event.
            last = Time.timeAsDouble;
        }
        if (id == ChaosEvent.Calm) calm = true;
        if (id == ChaosEvent.Wind) {
            // Extreme: blows from the cup towards the tees (or the players when no tee is active).
            extreme = true;
            Vector3 centroid = Vector3.zero; int count = 0;
            var platforms = GolfTeeManager.ActiveTeeingPlaforms;
            if (platforms != null) foreach (GolfTeeingPlatform p in platforms) if (p != null) { centroid += p.transform.position; count++; }
            if (count == 0) foreach (PlayerInfo p in EventWorld.Players()) { centroid += p.transform.position; count++; }
            // With no tees or players, the wind blows along +Z (angle 0).
            Vector3 away = count > 0 ? centroid / count - EventWorld.Cup : Vector3.forward;
            // Atan2(x, z) measures clockwise from +Z, matching Quaternion.Euler(0, deg, 0) *
            // forward when syncing; away (1, 0, 0) gives 90.
            extremeAngle = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            speed = Expansion.Read(ChaosEvent.Wind, 2);
        }
        if (id == ChaosEvent.Rotate) {
            rotating = true; heading = extreme ? extremeAngle : originalAngle;
            speed = extreme ? Expansion.Read(ChaosEvent.Wind, 2) : Expansion.Read(ChaosEvent.Rotate, 2);
            // Zero forces a fresh target on the next Tick.
            nextTarget = 0;
        }
        Tick();
    }

    // Calm zeros the speed, else the turning speed while rotating, else the extreme speed.
    internal static int EffectiveSpeed(bool noWind, bool turns, int rotationSpeed, int extremeSpeed) => noWind ? 0 : turns ? rotationSpeed : extremeSpeed;

    internal static void Tick() {
        if (!calm && !extreme && !rotating) return;
        double now = Time.timeAsDouble; float delta = (float)(now - last); last = now;
        // Calm freezes heading and speed so turning resumes from where it stopped.
        if (rotating && !calm) {
            if (now >= nextTarget) {
                targetAngle = Random.Range(0f, 360f);
                int a = Expansion.Read(ChaosEvent.Rotate, 5), b = Expansion.Read(ChaosEvent.Rotate, 6);
                // The integer Range excludes its maximum, so +1 makes the upper setting reachable;
                // Min/Max accepts the two settings in either order, e.g. 10 and 4 give 4..10.
                targetSpeed = Random.Range(Mathf.Min(a, b), Mathf.Max(a, b) + 1);
                nextTarget = now + Random.Range(2f, 6f);
            }
            heading = Mathf.MoveTowardsAngle(heading, targetAngle, delta * Expansion.Read(ChaosEvent.Rotate, 3));
            speed = Mathf.MoveTowards(speed, targetSpeed, delta * Expansion.Read(ChaosEvent.Rotate, 4));
        }
        // Repeat gives [0, 360), but rounding can reach 360, so % 360 folds it to 0; a heading of
        // -0.2 becomes 359.8, rounds to 360, then 0.
        int deg = Mathf.RoundToInt(Mathf.Repeat(rotating ? heading : extremeAngle, 360f)) % 360;
        int kmh = EffectiveSpeed(calm, rotating, Mathf.RoundToInt(speed), Expansion.Read(ChaosEvent.Wind, 2));

        if (manager != null) {
            if (manager.NetworkcurrentWindSpeed != kmh) manager.NetworkcurrentWindSpeed = kmh; // SyncVar only on change
            if (manager.NetworkcurrentWindAngle != deg) manager.NetworkcurrentWindAngle = deg;
        } else if (SingletonNetworkBehaviour<MatchSetupRules>.HasInstance) {
            // No wind manager: sync the wind vector (world x/z) through the spare rule keys.
            Vector3 direction = Quaternion.Euler(0, deg, 0) * Vector3.forward * (kmh / 3.6f);
            var rules = FenviTec.StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance);
            // Write only on a direction change.
            if (ChaosEvents.Read(X) != direction.x || ChaosEvents.Read(Z) != direction.z) {
                rules[X] = direction.x; rules[Y] = 0; rules[Z] = direction.z;
            }
        }
    }

    internal static void End(ChaosEvent id) {
        if (!Handles(id) || !NetworkServer.active) return;
        if (id == ChaosEvent.Calm) calm = false;
        if (id == ChaosEvent.Wind) extreme = false;
        if (id == ChaosEvent.Rotate) rotating = false;
        // While another wind event remains, re-tick so its settings apply immediately.
        if (calm || extreme || rotating) { Tick(); return; }
        if (manager != null) {
            manager.NetworkcurrentWindAngle = originalAngle; manager.NetworkcurrentWindSpeed = originalSpeed;
            GeneralWind.Resume(manager);
            // Cleared so the next first event looks up the wind manager again.
            manager = null;
        }
        if (SingletonNetworkBehaviour<MatchSetupRules>.HasInstance) {
            SyncDictionary<MatchSetupRules.Rule, float> rules = FenviTec.StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance);
            rules.Remove(X); rules.Remove(Y); rules.Remove(Z);
        }
    }
}
