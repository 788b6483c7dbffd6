/*
 * Tracks which player holds the hot potato and moves it between players, then blows it up under
 * them and draws a countdown marker above them. On the server, TickContact passes it by body
 * contact, and the Harmony hit, flash and golf-cart patches pass it through Interact. Both routes
 * go through Set, which resets a one-second cooldown and writes the holder's netId into two rule
 * slots so clients can rebuild VisibleHolder. Explode sets the exploding field for the length of
 * one blast, so Radius, CarrierHit and BlastForce change only that rocket. On clients, the NameTag
 * postfix records where the holder's name tag sits, and DrawMarker draws the marker just above it.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Localization;
using HarmonyLib;

using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;

internal static class HotPotato {
    /// <summary>
    /// The netId is split across two rule keys, 16 bits each; for example, 70000 (0x11170) is
    /// stored as 0x1170 and 0x1.
    /// </summary>
    const MatchSetupRules.Rule HolderLow = (MatchSetupRules.Rule)21517, HolderHigh = (MatchSetupRules.Rule)21518;
    /// <summary>
    /// The earliest Expansion.Now at which the potato may be passed again; Set puts it one second
    /// ahead.
    /// </summary>
    static double passAfter;
    /// <summary>
    /// Marks item uses made by Explode, so CarrierHit and BlastForce can recognise that blast.
    /// </summary>
    const ulong BlastId = 17328285661563715585UL;
    /// <summary>
    /// Non-null only while Explode's ChaosProjectiles.Explode call runs; the finally block clears
    /// it even if that call throws.
    /// </summary>
    static Rocket exploding;
    /// <summary>
    /// Players in contact with the holder at the last check; a pass happens only when a player is
    /// newly added, so a player must separate and touch again to take the potato.
    /// </summary>
    static readonly HashSet<PlayerInfo> touching = new HashSet<PlayerInfo>();
    internal static PlayerInfo Holder { get; private set; }
    static EventOption Option => EventCatalog.All[(int)ChaosEvent.Potato];
    /// <summary>
    /// The server reads Holder directly; clients rebuild the netId from the low and high rule
    /// values and yield null if the object is not spawned or is destroyed.
    /// </summary>
    static PlayerInfo VisibleHolder => NetworkServer.active
        ? Holder
        : !NetworkClient.spawned.TryGetValue((uint)ChaosEvents.Read(HolderLow)
                | (uint)ChaosEvents.Read(HolderHigh) << 16, out var holder) || holder == null
            ? null
            : holder.GetComponent<PlayerInfo>();
    static string Name(PlayerInfo p) => p?.PlayerId?.PlayerNameNoRichText ?? "Player";
    internal static string DisplayName => Name(VisibleHolder);

    /// <summary>
    /// The int overload of Random.Range excludes its upper bound, so the index stays in 0..Count-1;
    /// with no players, the holder is cleared.
    /// </summary>
    internal static void ChooseHolder() {
        var players = EventWorld.Players().ToList();
        if (players.Count > 0)
            Set(players[Random.Range(0, players.Count)]);
        else
            Clear();
    }
    /// <summary>
    /// Returns the first enabled collider, checked in the order upright, diving, hittable, or null
    /// if none is enabled.
    /// </summary>
    static CapsuleCollider Body(PlayerInfo p) {
        var movement = p.Movement;
        return movement.UprightCollider.enabled ? movement.UprightCollider
            : movement.DivingCollider.enabled ? movement.DivingCollider
            : movement.HittableCollider.enabled ? movement.HittableCollider
            : null;
    }
    static Bounds BodyBounds(PlayerInfo p) {
        var collider = Body(p);
        return collider != null
            ? collider.bounds
            : new Bounds(p.transform.position, Vector3.up);
    }
    /// <summary>
    /// Callers reach this only with Holder set. It approximates the gap between two colliders by
    /// bouncing closest points between them and counts a gap of 0.05 or less as contact, comparing
    /// squared lengths against 0.0025.
    /// </summary>
    static bool Touches(PlayerInfo other) {
        if (other == Holder) return false;
        var me = Body(Holder);
        var them = Body(other);
        if (me == null || them == null) return false;
        var a = me.ClosestPoint(them.bounds.center);
        var b = them.ClosestPoint(a);
        return (me.ClosestPoint(b) - b).sqrMagnitude <= 0.05f * 0.05f;
    }
    internal static void TickContact(double now) {
        // If the holder stops playing, a random new holder is chosen instead of checking contact.
        if (!EventWorld.Playing(Holder)) { ChooseHolder(); return; }
        foreach (var other in EventWorld.Players()) {
            // Dropping players who are not in contact re-arms them, so their next contact counts
            // as new.
            if (!Touches(other)) { touching.Remove(other); continue; }
            // A player who touches during the cooldown is still added but gets no pass, so they
            // must break contact and touch again after passAfter.
            if (touching.Add(other) && now >= passAfter) { Set(other); return; }
        }
    }
    /// <summary>
    /// Runs only on the server when one of a and b is the holder, the event is active, the cooldown
    /// is over and both are playing; the potato goes to the other player.
    /// </summary>
    internal static void Interact(PlayerInfo a, PlayerInfo b) {
        if (!NetworkServer.active || Holder == null || a == b || (Holder != a && Holder != b))
            return;
        if (!ChaosEvents.Active(ChaosEvent.Potato) || Expansion.Now < passAfter
            || !EventWorld.Playing(a) || !EventWorld.Playing(b))
            return;
        Set(Holder == a ? b : a);
    }
    /// <summary>
    /// When a cart rider boards or leaves, the first other playing rider pairs with the mover if
    /// either of them is the holder, and the loop then stops.
    /// </summary>
    static void SeatInteraction(GolfCartInfo cart, PlayerInfo mover) {
        if (!NetworkServer.active || Holder == null || mover == null) return;
        foreach (var rider in FenviTec.Passengers(cart)) {
            if (rider == mover || !EventWorld.Playing(rider)) continue;
            if (mover == Holder || rider == Holder) { Interact(mover, rider); return; }
        }
    }
    static void Set(PlayerInfo player) {
        Holder = player;
        // The one-second cooldown stops an immediate pass back.
        passAfter = Expansion.Now + 1;
        // Players already touching the new holder go into the set, so that contact does not count
        // as new on the next tick.
        touching.Clear();
        foreach (var near in EventWorld.Players())
            if (Touches(near)) touching.Add(near);
        var store = FenviTec.StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance);
        // For example, netId 0x12345 writes 0x2345 to the low key and 0x1 to the high key.
        store[HolderLow] = player.netId & 0xffffu;
        store[HolderHigh] = player.netId >> 16;
        ChaosEvents.Say(Name(player) + " has the Hot Potato!");
    }
    internal static void Explode() {
        if (!EventWorld.Playing(Holder)) return;
        var bounds = BodyBounds(Holder);
        // The blast point sits 0.05 below the bottom of the holder's bounds.
        var point = bounds.center - Vector3.up * (bounds.extents.y + 0.05f);
        // The negated option value becomes the use index, which BlastForce turns back into a force
        // multiplier; a value of 150 gives index -150, which scales velocity by 1.5.
        var id = new ItemUseId(BlastId, -Option.Read(3), ItemType.Rocket, false);
        // The configured radius divided by the normal rocket range, clamped to 1..4; a radius of
        // 12 with a range of 6 gives a scale of 2, and the extra enlarged effect plays only when
        // the scale is above 1.
        var scale = Mathf.Clamp(Option.Read(2)
            / Mathf.Max(1f, GameManager.ItemSettings.RocketExplosionRange), 1f, 4f);
        if (scale > 1f)
            VfxManager.ServerPlayPooledVfxForAllClients(
                VfxType.RocketExplodeBlast, point, Quaternion.identity,
                Vector3.one * scale);
        exploding = ChaosProjectiles.Spawn(null, id, point, Quaternion.identity, 1f);
        try { ChaosProjectiles.Explode(exploding, point); }
        finally { exploding = null; }
    }
    /// <summary>
    /// Swaps in the configured radius only for the rocket that Explode is detonating; any other
    /// rocket keeps the radius it was given.
    /// </summary>
    internal static float Radius(float ordinary, Rocket rocket) =>
        rocket == exploding ? Option.Read(2) : ordinary;
    /// <summary>
    /// Flattens the facing onto the ground plane, falls back to forward when the facing is near
    /// vertical and normalizes to zero, and then tilts it up; a facing of (1,0,0) gives about
    /// (0.84,0.55,0).
    /// </summary>
    internal static Vector3 CarrierDirection(Vector3 facing) {
        var direction = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        if (direction.sqrMagnitude < 0.5f) direction = Vector3.forward;
        return (direction + Vector3.up * 0.65f).normalized;
    }
    /// <summary>
    /// Applies each of the twelve nested patch classes of this type.
    /// </summary>
    internal static void Install(HarmonyLib.Harmony h) {
        h.PatchAll(typeof(Dive)); h.PatchAll(typeof(Swing)); h.PatchAll(typeof(ItemHit));
        h.PatchAll(typeof(SwingProjectile)); h.PatchAll(typeof(BackBlast));
        h.PatchAll(typeof(DriverSpin)); h.PatchAll(typeof(Flash)); h.PatchAll(typeof(Board));
        h.PatchAll(typeof(LeaveSeat)); h.PatchAll(typeof(BlastForce)); h.PatchAll(typeof(CarrierHit));
        h.PatchAll(typeof(NameTag));
    }
    internal static void Clear() {
        Holder = null;
        touching.Clear();
        // Local state is always reset, but the shared rule slots are removed only on the server
        // and only while a MatchSetupRules instance exists.
        if (!NetworkServer.active || !SingletonNetworkBehaviour<MatchSetupRules>.HasInstance) return;
        var store = FenviTec.StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance);
        store.Remove(HolderLow);
        store.Remove(HolderHigh);
    }

    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithDiveInternal))]
    static class Dive {
        /// <summary>
        /// __1 is the argument at index 1, the diver's movement; the diver and the player they hit
        /// may exchange the potato.
        /// </summary>
        static void Postfix(Hittable __instance, PlayerMovement __1) {
            if (__instance.isServer && __instance.AsEntity.IsPlayer && __1 != null)
                Interact(__1.PlayerInfo, __instance.AsEntity.PlayerInfo);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithGolfSwingInternal))]
    static class Swing {
        static void Postfix(Hittable __instance, PlayerGolfer __7) {
            if (__instance.isServer && __instance.AsEntity.IsPlayer && __7 != null)
                Interact(__7.PlayerInfo, __instance.AsEntity.PlayerInfo);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithItemInternal))]
    static class ItemHit {
        static void Postfix(Hittable __instance, PlayerInventory itemUser) {
            if (__instance.isServer && __instance.AsEntity.IsPlayer && itemUser != null)
                Interact(itemUser.PlayerInfo, __instance.AsEntity.PlayerInfo);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithSwingProjectileInternal))]
    static class SwingProjectile {
        static void Postfix(Hittable __instance, PlayerGolfer __7) {
            if (__instance.isServer && __instance.AsEntity.IsPlayer && __7 != null)
                Interact(__7.PlayerInfo, __instance.AsEntity.PlayerInfo);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithRocketLauncherBackBlastInternal))]
    static class BackBlast {
        static void Postfix(Hittable __instance, PlayerInventory __3) {
            if (__instance.isServer && __instance.AsEntity.IsPlayer && __3 != null)
                Interact(__3.PlayerInfo, __instance.AsEntity.PlayerInfo);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithRocketDriverSwingPostHitSpinInternal))]
    static class DriverSpin {
        static void Postfix(Hittable __instance, PlayerGolfer __3) {
            if (__instance.isServer && __instance.AsEntity.IsPlayer && __3 != null)
                Interact(__3.PlayerInfo, __instance.AsEntity.PlayerInfo);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(PlayerInfo), nameof(PlayerInfo.ServerInformPlayerOfFlashCameraHit))]
    static class Flash {
        /// <summary>
        /// After each call to RpcInformOfFlashCameraHit, this inserts a call to Interact with local
        /// 0 and this as arguments. Interact returns void, so the evaluation stack is left as it
        /// was.
        /// </summary>
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
        {
            var flash = HarmonyLib.AccessTools.Method(typeof(PlayerInfo), nameof(PlayerInfo.RpcInformOfFlashCameraHit));
            foreach (var instruction in code) {
                yield return instruction;
                if (instruction.Calls(flash)) {
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_0);
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return HarmonyLib.CodeInstruction.Call(typeof(HotPotato), nameof(Interact));
                }
            }
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.ServerTryAssignPassengerToSeat))]
    static class Board {
        static void Postfix(GolfCartInfo __instance, PlayerInfo __0, bool __result) {
            // Pairing happens only when the seat assignment succeeded.
            if (__result) SeatInteraction(__instance, __0);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.OnServerPassengerLeftSeat))]
    static class LeaveSeat {
        /// <summary>
        /// As a prefix, this runs before the original method handles the seat leaving.
        /// </summary>
        static void Prefix(GolfCartInfo __instance, PlayerInfo __0) { SeatInteraction(__instance, __0); }
    }
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithItem))]
    static class CarrierHit {
        /// <summary>
        /// When the Explode blast hits the holder, the knockback direction is replaced with their
        /// facing tilted upward.
        /// </summary>
        static void Prefix(Hittable __instance, ItemUseId itemUseId, ref Vector3 direction) {
            if (exploding != null && itemUseId.userGuid == BlastId
                && Holder != null && __instance == Holder.AsEntity.AsHittable)
                direction = CarrierDirection(Holder.transform.forward);
        }
    }
    // Runs before RailBall's BallImpulse, which replaces the reduction call this transpiler follows.
    [HarmonyLib.HarmonyPatch(typeof(Hittable), nameof(Hittable.HitWithItemInternal))]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    static class BlastForce {
        /// <summary>
        /// Scales velocity only for ownerless rocket uses tagged with BlastId whose index lies in
        /// -1000..-10, which gives multipliers from 10 down to 0.1; a use index of -250 gives 2.5
        /// times the velocity.
        /// </summary>
        static Vector3 Scale(Vector3 velocity, ItemUseId use, PlayerInventory user) =>
            user == null && use.userGuid == BlastId && use.itemType == ItemType.Rocket
                && use.useIndex <= -10 && use.useIndex >= -1000
            ? velocity * (-use.useIndex / 100f)
            : velocity;
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
        {
            var reduce = HarmonyLib.AccessTools.Method(typeof(Hittable), nameof(
                Hittable.ApplyDefaultKnockbackReduction));
            foreach (var instruction in code) {
                yield return instruction;
                // The reduced velocity is on the stack here; argument slots 2 and 7 are pushed as
                // the use id and the user, and Scale returns a Vector3 in place of the velocity,
                // so the stack keeps its shape.
                if (instruction.Calls(reduce)) {
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2);
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_S, (byte)7);
                    yield return HarmonyLib.CodeInstruction.Call(typeof(BlastForce), nameof(Scale));
                }
            }
        }
    }

    /// <summary>
    /// A reused buffer for GetWorldCorners, plus the screen-space top of the holder's name tag and
    /// the frame on which that top was recorded.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];
    static float nameTop;
    static int markedFrame;
    [HarmonyLib.HarmonyPatch(typeof(NameTagUi), "OnPostPostLateBUpdate")]
    static class NameTag {
        /// <summary>
        /// Only the holder's player tag is measured: the highest screen y of its four corners. An
        /// overlay canvas passes a null camera to WorldToScreenPoint.
        /// </summary>
        static void Postfix(bool ___nameTagIsPlayer, PlayerInfo ___playerInfo, TextMeshProUGUI ___tag) {
            if (!___nameTagIsPlayer || !ChaosEvents.Active(ChaosEvent.Potato)
                || ___playerInfo != VisibleHolder || ___tag == null || GameManager.Camera == null)
                return;
            ((TMP_Text)___tag).rectTransform.GetWorldCorners(corners);
            var canvas = ((Graphic)___tag).canvas.rootCanvas;
            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
            nameTop = 0f;
            foreach (var corner in corners)
                nameTop = Mathf.Max(nameTop, RectTransformUtility.WorldToScreenPoint(
                    camera, corner).y);
            marked = ___playerInfo;
            markedFrame = Time.frameCount;
        }
    }
    static PlayerInfo marked;
    static GUIStyle markerStyle;
    internal static void DrawMarker() {
        if (!ChaosEvents.Active(ChaosEvent.Potato)) return;
        var holder = VisibleHolder;
        var camera = GameManager.Camera;
        // No marker is drawn over the local player's own holder.
        if (!EventWorld.Playing(holder) || holder.isLocalPlayer || camera == null) return;
        var bounds = BodyBounds(holder);
        var head = camera.WorldToScreenPoint(bounds.center + Vector3.up * (
            bounds.extents.y + 0.85f));
        // A point with z at or below zero is behind the camera.
        if (head.z <= 0f) return;
        // Scales with screen height: 1080 gives 1, 720 clamps to 0.7 and 2160 clamps to 1.8.
        var scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.8f);
        // The marker is lifted above the name tag only if NameTag recorded it this frame or the
        // previous one.
        if (marked == holder && Time.frameCount - markedFrame <= 1) head.y = Mathf.Max(head.y, nameTop);
        var remaining = System.Math.Max(0, ChaosEvents.End(ChaosEvent.Potato) - Expansion.Now);
        var old = GUI.color;
        // The style is built once and reused, but its font size is set on every call so that it
        // follows the scale.
        markerStyle ??= new GUIStyle(GUI.skin.label) {
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
            wordWrap = false,
            padding = new RectOffset()
        };
        markerStyle.fontSize = Mathf.RoundToInt(16f * scale);
        markerStyle.normal.textColor = Color.white;
        var content = new GUIContent(
            "HOT POTATO   " + ((int)System.Math.Ceiling(remaining)).ToString() + "s");
        var textSize = markerStyle.CalcSize(content);
        var width = Mathf.Ceil(textSize.x + 24f * scale);
        var height = Mathf.Ceil(textSize.y + 12f * scale);
        var safe = Screen.safeArea;
        // The marker is hidden when its anchor point is outside the safe area, and is otherwise
        // clamped inside it.
        if (!safe.Contains(new Vector2(head.x, head.y))) return;
        var left = Mathf.Clamp(head.x - width * 0.5f, safe.xMin, safe.xMax - width);
        // Screen y runs bottom-up while GUI y runs top-down, so the top is the screen height minus
        // head.y, minus the height, minus a gap.
        var top = Mathf.Clamp(Screen.height - head.y - height - 5f * scale,
            Screen.height - safe.yMax, Screen.height - safe.yMin - height);
        var rect = new Rect(left, top, width, height);
        GUI.color = new Color(0.13f, 0.08f, 0.07f, 0.94f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // The colour switches at five seconds left or less.
        GUI.color = remaining <= 5
            ? new Color(1f, 0.28f, 0.18f)
            : new Color(1f, 0.68f, 0.25f);
        // The bottom bar's width follows the event's remaining fraction.
        GUI.DrawTexture(new Rect(left, rect.yMax - 3f * scale,
            rect.width * ChaosEvents.RemainingFraction(Option, Expansion.Now), 3f * scale),
            Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(left, top, width, height - 3f * scale), content, markerStyle);
        GUI.color = old;
    }
}
