/*
 * Harmony patches that change three items when a chaos variant is active for their use. Fireballs
 * split into rings of smaller, arcing fragments, up to two generations deep. Switcheroo
 * projectiles get scaled visuals and range, can teleport their launcher near the impact, and can
 * blind the swapped player for a set time. Walls are placed instantly, resized, made tougher and
 * launch players harder and higher. Per-instance state lives in ConditionalWeakTables keyed by the
 * game objects: initialize patches register an instance, later patches look it up and fall back to
 * stock behavior when no entry exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class EnhancedPickups {
    /// <summary>
    /// Downward acceleration applied by FragmentFall in place of Unity gravity; FireImpact solves
    /// each fragment's launch arc with this same value, so both must agree or fragments miss their
    /// targets.
    /// </summary>
    private const float FragmentGravity = 16f;
    /// <summary>
    /// Multiplied onto the prefab scale for first- and second-generation fragments; clients infer a
    /// fireball's depth by matching its scale ratio against these, so the two must stay distinct
    /// from each other and from 1.
    /// </summary>
    private const float FirstFragmentScale = .72f;
    private const float SecondFragmentScale = .52f;
    /// <summary>
    /// An entry exists only for variant fireballs and their fragments; a missing entry means stock
    /// behavior everywhere below.
    /// </summary>
    private static readonly ConditionalWeakTable<Fireball, FireStage> fire = new();
    private static readonly ConditionalWeakTable<Wall, WallStats> walls = new();
    /// <summary>
    /// Gives access to the fireball's looping FMOD event so fragments can be played quieter.
    /// </summary>
    private static readonly AccessTools.FieldRef<Fireball, FMOD.Studio.EventInstance> FireLoop = AccessTools.FieldRefAccess<Fireball, FMOD.Studio.EventInstance>("soundInstance");
    private static readonly ConditionalWeakTable<SwitcherooProjectile, Landing> impacts = new();
    private static readonly ConditionalWeakTable<SwitcherooProjectile, VisualSize> visualSizes = new();
    /// <summary>
    /// Delegate to the flash-hit handler body, called directly so a player can be flashed locally;
    /// LocalFlash wraps it to pass a custom duration.
    /// </summary>
    private static readonly Action<PlayerInfo, float> StartFlash = AccessTools.MethodDelegate<Action<PlayerInfo, float>>(AccessTools.Method(typeof(PlayerInfo), "UserCode_RpcInformOfFlashCameraHit__Single"));
    /// <summary>
    /// Keyed by blindness-routine enumerator objects: FlashRoutine adds entries while flashSeconds
    /// is set, and FlashTime reads them back.
    /// </summary>
    private static readonly ConditionalWeakTable<object, TimedFlash> flashes = new();
    /// <summary>
    /// Nonzero only while LocalFlash is calling StartFlash; FlashRoutine's postfix reads it if the
    /// routine is created during that call.
    /// </summary>
    private static int flashSeconds;
    /// <summary>
    /// Depth is 0 for an original fireball and 1 or 2 for fragments. Spent stops a fireball from
    /// splitting twice. Family is one object shared by an original and all of its fragments, and
    /// FragmentCollision compares it by reference.
    /// </summary>
    private sealed class FireStage {
        internal int Depth;
        internal bool Spent;
        internal object Family;
    }
    private sealed class WallStats {
        /// <summary>
        /// Read from ChaosRules once per registered wall, so later rule changes leave existing
        /// walls as they are; the depth factor is fixed at 2.
        /// </summary>
        internal readonly Vector3 Scale = new(
            ChaosRules.Value(ChaosKey.WallWidth),
            ChaosRules.Value(ChaosKey.WallHeight),
            2f);
        /// <summary>
        /// Divisor applied by WallDamage to every duration reduction this wall takes.
        /// </summary>
        internal readonly float Durability = ChaosRules.Value(ChaosKey.WallHealth);
    }
    /// <summary>
    /// Must run once with a Harmony instance; each patch class is applied separately.
    /// </summary>
    internal static void Install(Harmony h) {
        h.PatchAll(typeof(FireLaunch));
        h.PatchAll(typeof(FireImpact));
        h.PatchAll(typeof(FireVisual));
        h.PatchAll(typeof(FragmentAudio));
        h.PatchAll(typeof(FragmentFall));
        h.PatchAll(typeof(FragmentCollision));
        h.PatchAll(typeof(InstantWall));
        h.PatchAll(typeof(SwapRange));
        h.PatchAll(typeof(SwapFlash));
        h.PatchAll(typeof(FlashRoutine));
        h.PatchAll(typeof(ProjectileSpawn));
        h.PatchAll(typeof(SwapLaunch));
        h.PatchAll(typeof(SwapImpact));
        h.PatchAll(typeof(SwapMiss));
        h.PatchAll(typeof(WallShape));
        h.PatchAll(typeof(WallDamage));
        h.PatchAll(typeof(WallLaunch));
    }
    /// <summary>
    /// Spreads count directions evenly around the vertical axis, starting from the horizontal part
    /// of incoming. Example: count 4 and index 1 turns that heading 90 degrees. Callers pass 0
    /// &lt;= index &lt; count.
    /// </summary>
    internal static Vector3 RingDirection(Vector3 incoming, int index, int count) {
        var flat = Vector3.ProjectOnPlane(incoming, Vector3.up).normalized;
        // Normalizing a near-vertical or zero vector gives a zero vector, so world forward serves
        // as the starting heading instead.
        if (flat.sqrMagnitude < .5f) flat = Vector3.forward;
        return Quaternion.AngleAxis(360f * index / count, Vector3.up) * flat;
    }
    /// <summary>
    /// Turns off built-in gravity and damping so that FragmentFall's force alone shapes the arc
    /// computed in FireImpact. Quiets the loop sound to 0.06 for depth 1 and 0.012 for depth 2.
    /// Both callers add the FireStage entry first, because the volume depends on it.
    /// </summary>
    private static void SetFragmentPhysics(Fireball shot) {
        var body = shot.GetComponent<Rigidbody>();
        body.useGravity = false;
        body.linearDamping = 0f;
        var loop = FireLoop(shot);
        if (loop.isValid() && fire.TryGetValue(shot, out var stage))
            loop.setVolume(stage.Depth == 1 ? .06f : .012f);
    }
    /// <summary>
    /// Scales particle start sizes and trail widths by the ratio of the requested scale to the one
    /// already applied. Repeating the same scale does nothing. Example: Factor 1 and scale 1.5 give
    /// step 1.5; a later scale of 3 gives step 2 and leaves Factor 3.
    /// </summary>
    internal static void ApplyVisual(SwitcherooProjectile shot, float scale) {
        var visual = visualSizes.GetOrCreateValue(shot);
        var step = scale / visual.Factor;
        if (Mathf.Approximately(step, 1f)) return;
        foreach (var system in shot.GetComponentsInChildren<ParticleSystem>(true)) {
            var settings = system.main;
            if (settings.startSize3D) {
                settings.startSizeXMultiplier *= step;
                settings.startSizeYMultiplier *= step;
                settings.startSizeZMultiplier *= step;
            } else settings.startSizeMultiplier *= step;
        }
        foreach (var trail in shot.GetComponentsInChildren<TrailRenderer>(true))
            trail.widthMultiplier *= step;
        visual.Factor = scale;
    }
    /// <summary>
    /// Sends nothing for projectiles that were not registered as variants; otherwise sends the
    /// launch-time scale keyed by netId.
    /// </summary>
    internal static void SendVisual(SwitcherooProjectile shot, Mirror.NetworkConnectionToClient conn) {
        if (impacts.TryGetValue(shot, out var impact))
            ItemVariants.SendSwapVisual(conn, shot.netId, impact.VisualScale);
    }
    /// <summary>
    /// The finally block resets flashSeconds even if the call throws, so a stale duration cannot
    /// tag a later, unrelated flash.
    /// </summary>
    internal static void LocalFlash(PlayerInfo player, int seconds) {
        flashSeconds = seconds;
        try { StartFlash(player, 0f); }
        finally { flashSeconds = 0; }
    }
    /// <summary>
    /// Splits a custom duration 70/30 between the hold and fade phases; for example, 10 seconds
    /// gives 7 seconds of hold and 3 of fade. Untagged iterators keep the stock time.
    /// </summary>
    internal static float FlashTime(float normal, object iterator, bool fade) {
        return flashes.TryGetValue(iterator, out var flash)
            ? flash.Seconds * (fade ? .3f : .7f) : normal;
    }

    /// <summary>
    /// Looks for a spot where the player's upright capsule fits, stepping back from the impact
    /// against the incoming direction, and returns the transform position that puts the capsule's
    /// bottom on that spot. r uses the larger horizontal scale, and h is never less than 2r.
    /// </summary>
    private static bool TryLanding(PlayerInfo p, Vector3 impact, Vector3 incoming, out Vector3 position) {
        var col = p.Movement.UprightCollider;
        var scale = col.transform.lossyScale;
        float r = col.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float h = Mathf.Max(2f * r, col.height * Mathf.Abs(scale.y));
        // Offset from the capsule's bottom point (world center minus half the height) to the
        // transform position, so probe + toCenter places the capsule bottom at probe.
        var toCenter = p.transform.position - col.transform.TransformPoint(col.center) + Vector3.up * h / 2f;
        for (int i = 0; i < 5; i++) {
            // Probes sit 0.06 above the impact and step back by r + 0.12 each time; with r = 0.5
            // they sit 0, 0.62, 1.24, 1.86 and 2.48 back. A zero incoming vector tests the same
            // spot five times.
            var probe = impact + Vector3.up * .06f - incoming * (i * (r + .12f));
            if (!Physics.CheckCapsule(
                    probe + Vector3.up * r,
                    probe + Vector3.up * (h - r),
                    r,
                    -5,
                    QueryTriggerInteraction.Ignore)) {
                position = probe + toCenter;
                return true;
            }
        }
        // Every probe overlapped geometry, so no teleport happens.
        position = default;
        return false;
    }
    /// <summary>
    /// FireStage entries exist only on the server, so pure clients recognize fragments by their
    /// scale and apply the same physics locally. Host instances are skipped because the server path
    /// already registered them.
    /// </summary>
    [HarmonyPatch(typeof(Fireball), "OnStartClient")]
    private static class FireVisual {
        static void Postfix(Fireball __instance) {
            if (__instance.isServer || !__instance.NetworkisInitialized) return;
            __instance.Vfx.SetProgress(1f);
            float factor = __instance.transform.localScale.x / GameManager.ItemSettings.FireballProjectilePrefab.transform.localScale.x;
            // Example: a prefab x-scale of 1 and an instance x-scale of 0.72 give depth 1; 0.52
            // gives depth 2; any other value is treated as an original and not registered.
            int depth = Mathf.Approximately(factor, FirstFragmentScale) ? 1 : Mathf.Approximately(factor, SecondFragmentScale) ? 2 : 0;
            if (depth > 0 && !fire.TryGetValue(__instance, out _)) {
                fire.Add(__instance, new FireStage { Depth = depth });
                SetFragmentPhysics(__instance);
            }
        }
    }
    /// <summary>
    /// Registers variant fireballs at depth 0 with a new Family. The TryGetValue guard matters
    /// because FireImpact adds a fragment's entry before calling ServerInitialize, and a second Add
    /// on the same key would throw.
    /// </summary>
    [HarmonyPatch(typeof(Fireball), nameof(Fireball.ServerInitialize))]
private static class FireLaunch {
    static void Postfix(Fireball __instance, ItemUseId itemUseId) {
            if (!fire.TryGetValue(__instance, out _) && ItemVariants.ForUse(ChaosKey.Fireball, itemUseId))
                fire.Add(__instance, new FireStage { Family = new object() });
        }
}
    /// <summary>
    /// The prefix captures the impact data before the explosion runs, and the postfix spawns the
    /// fragments afterwards. Splitting happens only on the server, when the second argument is
    /// true, the fireball has not exploded yet, it is registered and unspent, and its depth is
    /// below 2.
    /// </summary>
    [HarmonyPatch(typeof(Fireball), "ServerExplode")]
private static class FireImpact {
    static void Prefix(
            Fireball __instance,
            Vector3 __0,
            bool __1,
            bool ___didExplode,
            Entity ___asEntity,
            ItemUseId ___itemUseId,
            float ___collisionRadius,
            out Burst __state) {
            __state = null;
            if (!NetworkServer.active || !__1 || ___didExplode || ___asEntity.IsDestroyed ||
                !fire.TryGetValue(__instance, out var stage) || stage.Spent || stage.Depth >= 2) return;
            // Marked spent before the shooter check, so a fireball without a shooter also never
            // splits on a later call.
            stage.Spent = true;
            var shooter = __instance.Networkshooter;
            if (shooter == null) return;
            var velocity = ___asEntity.Rigidbody.linearVelocity.normalized;
            if (velocity.sqrMagnitude < .5f) velocity = __instance.transform.forward;
            __state = new Burst {
                Shooter = shooter, Point = __0, Incoming = velocity,
                Margin = Mathf.Max(.65f, ___collisionRadius * 2f), Depth = stage.Depth,
                Use = ___itemUseId, Family = stage.Family
            };
        }
        static void Postfix(Burst __state) {
            if (__state == null || __state.Shooter == null) return;
            var incoming = __state.Incoming;
            var point = __state.Point;
            var margin = __state.Margin;
            // Casts back through the impact point, starting margin + 1 before it and reaching the
            // same distance past it, to find the surface normal; if nothing is hit, up is used.
            var normal = Physics.Raycast(point - incoming * (margin + 1f), incoming, out var hit,
                2f * margin + 2f, GameManager.LayerSettings.BallGroundableMask,
                QueryTriggerInteraction.Ignore) ? hit.normal : Vector3.up;
            float range = __state.Depth == 0
                ? 11f * ChaosRules.Value(ChaosKey.FragmentSpread)
                : 8f * ChaosRules.Value(ChaosKey.SecondFragmentSpread);
            // The rule value is truncated to an int; a count of zero or less spawns no fragments.
            int count = (int)ChaosRules.Value(__state.Depth == 0 ? ChaosKey.FirstSplitCount : ChaosKey.SecondSplitCount);
            for (int i = 0; i < count; i++) {
                var direction = RingDirection(incoming, i, count);
                var start = point + normal * (margin + .65f) + direction * margin;
                var goal = point + Vector3.up * .2f + direction * range;
                // Snaps the goal onto ground found within 15 units below a point 3 units above it;
                // otherwise the goal stays in mid-air.
                if (Physics.Raycast(goal + Vector3.up * 3f, Vector3.down, out hit, 15f,
                        GameManager.LayerSettings.BallGroundableMask, QueryTriggerInteraction.Ignore))
                    goal = hit.point;
                var prefab = GameManager.ItemSettings.FireballProjectilePrefab;
                float arc = __state.Depth == 0 ? 3.2f : 2.2f;
                // Ballistic solve under FragmentGravity: rise to a peak arc above the higher end,
                // then fall to the goal. Example: both ends at y 0 and arc 3.2 give vertical
                // 10.12, time 0.632 + 0.632 = 1.265 s, and horizontal speed 8.7 for a range of 11.
                float peak = Mathf.Max(start.y, goal.y) + arc;
                float vertical = Mathf.Sqrt(2f * FragmentGravity * (peak - start.y));
                float time = vertical / FragmentGravity +
                    Mathf.Sqrt(2f * (peak - goal.y) / FragmentGravity);
                // The extra vertical term is half of one fixed step's worth of FragmentGravity.
                var velocity = Vector3.ProjectOnPlane(goal - start, Vector3.up) / time +
                    Vector3.up * (vertical + .5f * FragmentGravity * Time.fixedDeltaTime);
                var rotation = Quaternion.LookRotation(velocity);
                var shot = UnityEngine.Object.Instantiate(prefab, start, rotation);
                // Scales the fresh prefab copy, so the second generation ends at 0.52 of the
                // prefab, the ratio FireVisual checks for.
                shot.transform.localScale *= __state.Depth == 0 ? FirstFragmentScale : SecondFragmentScale;
                // Added before ServerInitialize so FireLaunch skips this fragment, and before
                // SetFragmentPhysics so the volume matches the depth; the Family is inherited so
                // siblings ignore each other.
                fire.Add(shot, new FireStage {
                    Depth = __state.Depth + 1,
                    Family = __state.Family
                });
                shot.ServerInitializeSpawn(__state.Shooter);
                shot.ServerInitialize(__state.Shooter, rotation, velocity, __state.Use);
                SetFragmentPhysics(shot);
                // Spawned last, after physics and state are set, so clients receive a fully
                // configured fragment.
                NetworkServer.Spawn(shot.gameObject);
            }
        }
        /// <summary>
        /// Carries the prefix's captures to the postfix through Harmony's __state; null means do
        /// not split.
        /// </summary>
        private sealed class Burst {
            internal PlayerInfo Shooter;
            internal Vector3 Point;
            internal Vector3 Incoming;
            internal float Margin;
            internal int Depth;
            internal ItemUseId Use;
            internal object Family;
        }
    }
    /// <summary>
    /// Replaces each PlayOneShot(EventReference, Vector3) call in the explosion handler with Play.
    /// Originals play as usual. Fragment blasts, from any fireball, share one static gate that
    /// allows at most one sound per 0.12 s of unscaled time, at volume 0.22.
    /// </summary>
    [HarmonyPatch(typeof(Fireball), "OnExploded")]
    private static class FragmentAudio {
        private static double nextBlast;
        private static void Play(FMODUnity.EventReference sound, Vector3 position, Fireball shot) {
            if (!fire.TryGetValue(shot, out var stage) || stage.Depth == 0) {
                FMODUnity.RuntimeManager.PlayOneShot(sound, position);
                return;
            }
            double now = Time.unscaledTimeAsDouble;
            if (now < nextBlast) return;
            nextBlast = now + .12;
            var instance = FMODUnity.RuntimeManager.CreateInstance(sound);
            instance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(position));
            instance.setVolume(.22f);
            instance.start();
            // Releasing right after start lets FMOD free the instance once playback ends.
            instance.release();
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
            var oneShot = AccessTools.Method(typeof(FMODUnity.RuntimeManager), "PlayOneShot",
                new[] { typeof(FMODUnity.EventReference), typeof(Vector3) });
            foreach (var instruction in code) {
                if (!instruction.Calls(oneShot)) {
                    yield return instruction;
                    continue;
                }
                // The event and position already on the stack become Play's first two arguments,
                // and the fireball is pushed as the third. The call's labels move here so jumps
                // that targeted the call still land.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                yield return CodeInstruction.Call(typeof(FragmentAudio), nameof(Play));
            }
        }
    }
    /// <summary>
    /// Custom gravity for fragments each update while the body is not kinematic; it runs on clients
    /// too, because FireVisual registers fragments there.
    /// </summary>
    [HarmonyPatch(typeof(Fireball), "OnFixedBUpdate")]
    private static class FragmentFall {
        static void Prefix(Fireball __instance, Entity ___asEntity) {
            if (__instance.NetworkisInitialized && fire.TryGetValue(__instance, out var stage) &&
                stage.Depth > 0 && !___asEntity.Rigidbody.isKinematic)
                ___asEntity.Rigidbody.AddForce(Vector3.down * FragmentGravity, ForceMode.Acceleration);
        }
    }

    /// <summary>
    /// Targets the Fireball method whose name contains "g__CheckCollision|". The Transpiler
    /// replaces the first equality check right after a load of shootCollider with a call to Ignore.
    /// Ignore keeps the stock self-collider test, and fragments also ignore any fireball sharing
    /// their Family, the original included. Depth-0 fireballs ignore nothing extra.
    /// </summary>
    [HarmonyPatch]
    private static class FragmentCollision {
        static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(Fireball))
            .Find(m => m.Name.Contains("g__CheckCollision|"));
        private static bool Ignore(Collider other, Collider own, Fireball shot) {
            if (other == own) return true;
            if (!fire.TryGetValue(shot, out var stage) || stage.Depth == 0) return false;
            var otherShot = other.GetComponentInParent<Fireball>();
            return otherShot != null && fire.TryGetValue(otherShot, out var otherStage) &&
                otherStage.Family == stage.Family;
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var collider = AccessTools.Field(typeof(Fireball), "shootCollider");
            var equals = AccessTools.Method(typeof(UnityEngine.Object), "op_Equality");
            bool afterLoad = false;
            foreach (var instruction in instructions) {
                if (afterLoad && instruction.Calls(equals)) {
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    yield return CodeInstruction.Call(typeof(FragmentCollision), nameof(Ignore));
                } else yield return instruction;
                // Set after each instruction, so only an equality that directly follows the field
                // load is replaced.
                afterLoad = instruction.LoadsField(collider);
            }
        }
    }
    /// <summary>
    /// Patches the MoveNext of the PlaceWallRoutine iterator. Each WallUseTime value passes through
    /// Delay together with the iterator's PlayerInventory field, and Delay returns 0 when the wall
    /// variant is enabled for that inventory.
    /// </summary>
    [HarmonyPatch]
    private static class InstantWall {
        static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(AccessTools.Method(
            typeof(PlayerInventory), "PlaceWallRoutine"));
        static float Delay(float normal, PlayerInventory inv) =>
            ItemVariants.Enabled(inv, ChaosKey.Wall) ? 0f : normal;
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code,
            MethodBase __originalMethod) {
            var owner = AccessTools.Field(__originalMethod.DeclaringType, "<>4__this");
            var place = AccessTools.PropertyGetter(typeof(ItemSettings), "WallUseTime");
            foreach (var i in code) {
                yield return i;
                if (!i.Calls(place)) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, owner);
                yield return CodeInstruction.Call(typeof(InstantWall), nameof(Delay));
            }
        }
    }

    /// <summary>
    /// Point is set by SwapImpact; VisualScale and Range are read from the rules at launch.
    /// </summary>
    private sealed class Landing {
        internal Vector3? Point;
        internal float VisualScale;
        internal float Range;
    }

    /// <summary>
    /// Registers variant switcheroo projectiles once and applies their visual scale on the server.
    /// </summary>
    [HarmonyPatch(typeof(SwitcherooProjectile), "ServerInitialize")]
    static class SwapLaunch {
        static void Postfix(SwitcherooProjectile __instance, ItemUseId itemUseId) {
            if (!ItemVariants.ForUse(ChaosKey.Switcheroo, itemUseId) ||
                impacts.TryGetValue(__instance, out _)) return;
            var landing = new Landing {
                VisualScale = ChaosRules.Value(ChaosKey.SwitcherooSize),
                Range = ChaosRules.Value(ChaosKey.SwitcherooRange)
            };
            impacts.Add(__instance, landing);
            ApplyVisual(__instance, landing.VisualScale);
        }
    }
    private sealed class VisualSize {
        /// <summary>
        /// Scale currently applied to this projectile's effects; 1 means the prefab's own sizes.
        /// </summary>
        internal float Factor = 1f;
    }
    /// <summary>
    /// Follows each spawn message that Mirror sends to a remote client with the projectile's visual
    /// scale. The host's local connection is skipped because SwapLaunch already scaled the host's
    /// copy.
    /// </summary>
    [HarmonyPatch(typeof(NetworkServer), "SendSpawnMessage")]
    static class ProjectileSpawn {
        static void Postfix(NetworkIdentity __0, NetworkConnectionToClient __1) {
            if (ReferenceEquals(__1, NetworkServer.localConnection) ||
                !__0.TryGetComponent(out SwitcherooProjectile shot)) return;
            SendVisual(shot, __1);
        }
    }

    [HarmonyPatch(typeof(SwitcherooProjectile), "OnFixedBUpdate")]
    private static class SwapRange {
        /// <summary>
        /// Example: a stock limit of 30 with Range 1.5 gives 45; unregistered projectiles keep the
        /// stock limit.
        /// </summary>
        static float Distance(float stock, SwitcherooProjectile shot) {
            return impacts.TryGetValue(shot, out var impact) ? stock * impact.Range : stock;
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var limit = AccessTools.PropertyGetter(typeof(ItemSettings), "SwitcherooMaxTravelDistance");
            foreach (var instruction in instructions) {
                yield return instruction;
                if (!instruction.Calls(limit)) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(SwapRange), nameof(Distance));
            }
        }
    }

    /// <summary>
    /// Records the swap position so SwapMiss uses it instead of the explosion position.
    /// </summary>
    [HarmonyPatch(typeof(SwitcherooProjectile), "ServerSwapPlace")]
    static class SwapImpact {
        static void Prefix(SwitcherooProjectile __instance, Vector3 __0) {
            if (impacts.TryGetValue(__instance, out var impact)) impact.Point = __0;
        }
    }

    /// <summary>
    /// Handled once per projectile on the server, because the entry is removed first. If the
    /// launcher is playing and is not respawning or drowning, they are ejected from any golf cart
    /// and teleported to a free spot near the recorded point, or near the explosion point if none
    /// was recorded.
    /// </summary>
    [HarmonyPatch(typeof(SwitcherooProjectile), "Explode")]
    static class SwapMiss {
        static void Prefix(SwitcherooProjectile __instance, Vector3 __0) {
            if (!NetworkServer.active || !impacts.TryGetValue(__instance, out var impact)) return;
            impacts.Remove(__instance);
            var player = __instance.Launcher;
            if (!EventWorld.Playing(player) || player.Movement.IsRespawningOrDrowning) return;
            var point = impact.Point ?? __0;
            var incoming = __instance.GetComponent<Rigidbody>().linearVelocity.normalized;
            if (!TryLanding(player, point, incoming, out var position)) return;
            if (player.ActiveGolfCartSeat.golfCart != null)
                player.ExitGolfCart(GolfCartExitType.Eject);
            player.Movement.ServerSwitcherooTeleport(position, player.transform.rotation,
                Vector3.zero, Vector3.zero);
        }
    }

    /// <summary>
    /// Scales variant walls before ServerInitialize runs. The Transpiler passes every value stored
    /// to halfExtents through Extents, so the extents get the same width, height and depth factors
    /// as the transform.
    /// </summary>
    [HarmonyPatch(typeof(Wall), "ServerInitialize")]
    static class WallShape {
        static void Prefix(Wall __instance, ItemUseId itemUseId) {
            if (!ItemVariants.ForUse(ChaosKey.Wall, itemUseId) ||
                walls.TryGetValue(__instance, out _)) return;
            var stats = new WallStats();
            walls.Add(__instance, stats);
            __instance.transform.localScale = Vector3.Scale(
                __instance.transform.localScale, stats.Scale);
        }
        static Vector3 Extents(Vector3 size, Wall wall) =>
            walls.TryGetValue(wall, out var stats)
                ? Vector3.Scale(size, stats.Scale)
                : size;
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var extents = AccessTools.Field(typeof(Wall), "halfExtents");
            foreach (var instruction in instructions) {
                if (instruction.StoresField(extents)) {
                    // Stack before the store is [wall, value]; pushing the wall and calling
                    // Extents(value, wall) leaves [wall, scaled value] for the original store.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    yield return CodeInstruction.Call(typeof(WallShape), nameof(Extents));
                }
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// Replaces the knockback multiply that follows the WallKnockbackSpeed read with
    /// Velocity(speed, direction, this, second argument). ThrowIfInvalid makes patching fail if
    /// either pattern is not found.
    /// </summary>
    [HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
    static class WallLaunch {
        /// <summary>
        /// Hits on non-players and non-variant uses keep speed * direction. For variant hits on
        /// players, speed doubles and the launch is at least 45 degrees upward. Example: speed 10,
        /// direction (1,0,0), no minimum upward speed gives used 20, y raised to 10, result about
        /// (14.1, 14.1, 0).
        /// </summary>
        static Vector3 Velocity(float speed, Vector3 direction, Hittable target, ItemUseId use) {
            var velocity = speed * direction;
            if (!target.AsEntity.IsPlayer || !ItemVariants.ForUse(ChaosKey.Wall, use)) return velocity;
            var settings = target.ItemSettings;
            if (settings.WallHasMinUpwardsKnockbackSpeed)
                velocity.y = Mathf.Max(velocity.y, settings.WallMinUpwardsKnockbackSpeed);
            float used = 2f * Mathf.Max(speed, velocity.magnitude);
            velocity.y = Mathf.Max(velocity.y, new Vector2(velocity.x, velocity.z).magnitude);
            return (velocity.sqrMagnitude > 0f ? velocity.normalized : Vector3.up) * used;
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
            var speed = AccessTools.PropertyGetter(typeof(ItemHittableSettings), "WallKnockbackSpeed");
            var multiply = AccessTools.Method(typeof(Vector3), "op_Multiply", new[] { typeof(float), typeof(Vector3) });
            return new CodeMatcher(code)
                .MatchForward(false, new CodeMatch(i => i.Calls(speed)))
                .ThrowIfInvalid("Wall knockback speed was not found")
                .MatchForward(false, new CodeMatch(i => i.Calls(multiply)))
                .ThrowIfInvalid("Wall knockback direction was not found")
                .SetInstruction(CodeInstruction.Call(typeof(WallLaunch), nameof(Velocity)))
                .Insert(new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_2))
                .InstructionEnumeration();
        }
    }

    [HarmonyPatch(typeof(Wall), "ServerReduceDuration")]
    static class WallDamage {
        /// <summary>
        /// Example: Durability 2 halves every reduction, so the wall lasts twice as long under the
        /// same hits.
        /// </summary>
        static void Prefix(Wall __instance, ref float __0) {
            if (walls.TryGetValue(__instance, out var stats)) __0 /= stats.Durability;
        }
    }

    /// <summary>
    /// Targets the MoveNext of the iterator, nested two levels inside Hittable, whose type name
    /// contains the switcheroo teleport name. Single throws unless exactly one matches. After the
    /// teleport call that moves the swap target, it injects AfterSwap with the pair's instigator
    /// and target and the use's ItemUseId.
    /// </summary>
    [HarmonyPatch]
    private static class SwapFlash {
        static MethodBase TargetMethod() => typeof(Hittable).GetNestedTypes(BindingFlags.NonPublic)
            .SelectMany(t => t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            .Where(t => t.Name.Contains("g__ServerResolveSwitcherooTeleport")).Select(t => AccessTools.Method(t, "MoveNext")).Single();
        /// <summary>
        /// The hot potato handoff runs for every player-to-player swap. Blinding is added only for
        /// variant uses with a positive duration.
        /// </summary>
        static void AfterSwap(Entity instigator, Entity target, ItemUseId use) {
            if (target.IsPlayer && instigator != null && instigator.IsPlayer)
                HotPotato.Interact(instigator.PlayerInfo, target.PlayerInfo);
            if (!target.IsPlayer || !ItemVariants.ForUse(ChaosKey.Switcheroo, use)) return;
            int seconds = (int)ChaosRules.Value(ChaosKey.SwitcherooBlindSeconds);
            if (seconds > 0) ItemVariants.FlashSwappedPlayer(target.PlayerInfo, seconds);
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code,
            MethodBase __originalMethod) {
            var stateType = __originalMethod.DeclaringType;
            var context = AccessTools.Field(stateType, "<>4__this");
            var pair = stateType.GetFields(AccessTools.allDeclared)
                .Single(f => f.FieldType.GetField("target", AccessTools.allDeclared)?.FieldType ==
                    typeof(Entity));
            var target = AccessTools.Field(pair.FieldType, "target");
            var teleport = AccessTools.GetDeclaredMethods(typeof(Hittable))
                .Single(m => m.Name.Contains("g__Teleport|"));
            // Tracks whether the latest pair-field load was the target, so only the teleport
            // applied to the target triggers the hook.
            bool movingTarget = false;
            foreach (var i in code) {
                yield return i;
                if (i.LoadsField(target)) movingTarget = true;
                // A later load of the instigator field clears the flag, so teleports of the
                // instigator get no hook.
                if (i.operand is FieldInfo field && field.DeclaringType == pair.FieldType &&
                    field.Name == "instigator") movingTarget = false;
                if (!i.Calls(teleport) || !movingTarget) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldflda, pair);
                yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(pair.FieldType, "instigator"));
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldflda, pair);
                yield return new CodeInstruction(OpCodes.Ldfld, target);
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, context);
                yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(context.FieldType, "itemUseId"));
                yield return CodeInstruction.Call(typeof(SwapFlash), nameof(AfterSwap));
                // Cleared after injecting so one swap runs the hook only once.
                movingTarget = false;
            }
        }
    }

    private sealed class TimedFlash {
        internal int Seconds;
    }

    /// <summary>
    /// Targets the PlayerInfo method whose name contains the blindness-routine name. While
    /// LocalFlash has flashSeconds set, the postfix tags the returned enumerator with that duration
    /// for FlashTime to read.
    /// </summary>
    [HarmonyPatch]
    private static class FlashRoutine {
        static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(PlayerInfo))
            .Single(m => m.Name.Contains("g__FlashCameraBlindnessRoutine|"));

        static void Postfix(System.Collections.IEnumerator __result) {
            if (flashSeconds > 0) flashes.Add(__result, new TimedFlash { Seconds = flashSeconds });
        }
    }
}
