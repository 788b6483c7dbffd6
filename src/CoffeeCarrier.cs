/*
 * Each player carries a CoffeeCarrier that tracks a held coffee parcel, queued timed drops, and
 * body stains that can slow the player. Set applies a change through Apply and then passes it to
 * CoffeeSurprise.Broadcast with the player's netId, and Snapshot re-sends the current state to one
 * connection. Update runs only on the server: it drops pending work for inactive players, spawns a
 * coffee parcel behind the player when a queued time comes due, and moves stains between Stained,
 * Slowing and Clean from knockouts and timers. LateUpdate keeps the hand visuals in step.
 * CoffeeModel builds the brown sphere clusters and snaps stains onto the player's baked body mesh.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

internal sealed class CoffeeCarrier : MonoBehaviour
{
        private PlayerInfo player;
        private GameObject heldMesh;
        /// <summary>
        /// Each entry is a Time.timeAsDouble moment when a drop is due; Update only looks at the
        /// head and handles at most one per frame.
        /// </summary>
        private System.Collections.Generic.Queue<double> drops = new System.Collections.Generic.Queue<double>();
        private List<GameObject> stains = new List<GameObject>();
        /// <summary>
        /// Renderers that RefreshHand forced off, kept so RestoreHand re-enables exactly those and
        /// no others.
        /// </summary>
        private Renderer[] hiddenRenderers;
        private Equipment replacedEquipment;
        /// <summary>
        /// sawKnockout records whether a knockout has been seen since the last impact, and it
        /// decides whether a stain turns into a slow or simply cleans up.
        /// </summary>
        private bool stained, sawKnockout, slowActive;
        private ParcelKind stainKind;
        private double impactAt, slowUntil;
    /// <summary>
    /// Slot is -1 when the parcel has no inventory slot; Selected treats that case as always
    /// selected.
    /// </summary>
    internal ulong     ParcelHash; internal ParcelKind HeldKind; internal int Slot { get; private set; } = -1;
    internal bool Held { get; private set; }
    /// <summary>
    /// The local player reads its own inventory's equipped index, while any other player reads the
    /// networked index.
    /// </summary>
    internal bool Selected => Held && (Slot < 0 || (player == GameManager.LocalPlayerInfo ? player.Inventory.EquippedItemIndex : player.NetworkedEquippedItemIndex) == Slot);

    private void Awake() { player = GetComponent<PlayerInfo>(); }
    internal void AfterDrink() { drops.Enqueue(Time.timeAsDouble + ChaosRules.Value(ChaosKey.MessDelay)); }
    /// <summary>
    /// Applies the change here first, then broadcasts the same change and deadline.
    /// </summary>
    internal void Set(CoffeeSurprise.Change change, double until = 0) { Apply(change, until); CoffeeSurprise.Broadcast(player.netId, change, until); }
    internal void Impact(ParcelKind kind) {
        // The knockout state is sampled at impact so Update can tell a knockout that came after
        // the hit from one already under way.
        stainKind = kind; sawKnockout = player.Movement.IsKnockedOutOrRecovering; impactAt = Expansion.Now;
        // A Fart hit on a standing player slows at once for MessSlowTime. Every other case only
        // stains, and Update later turns that stain into a slow once a knockout ends.
        if (kind == ParcelKind.Fart && !sawKnockout) Set(CoffeeSurprise.Change.Slowing, impactAt + ChaosRules.Value(ChaosKey.MessSlowTime));
        else Set(CoffeeSurprise.Change.Stained);
    }
    internal void Snapshot(Mirror.NetworkConnectionToClient conn) {
        // Held encodes the slot as Slot + 1 so that -1 travels as 0; Apply's Held case decodes it
        // with (int)until - 1, so 3 becomes slot 2.
        if (Held) conn.Send(new CoffeeSurprise.State { Id = player.netId, Kind = CoffeeSurprise.Change.Held, Until = Slot + 1 });
        if (stained) conn.Send(new CoffeeSurprise.State { Id = player.netId, Kind = slowActive ? CoffeeSurprise.Change.Slowing : CoffeeSurprise.Change.Stained, Until = slowUntil });
    }

    internal void Apply(CoffeeSurprise.Change change, double until) { switch (change) {
        case CoffeeSurprise.Change.Held:
            // The mesh is created once and reused, so a repeated Held change does not add a second
            // clump.
            Held = true; Slot = (int)until - 1; if (heldMesh == null) heldMesh = CoffeeModel.Make(player.RightHandEquipmentSwitcher.transform, Vector3.zero, 0.25f); RefreshHand();
            if (Slot >= 0 && player == GameManager.LocalPlayerInfo) Hotkeys.UpdatePlayerInventoryIcon(Slot);
            break;
        case CoffeeSurprise.Change.Empty:
            // The previous slot is saved before Slot is reset so the icon for the slot just
            // emptied is refreshed.
            int old = Slot; Held = false; HeldKind = ParcelKind.None; Slot = -1; RestoreHand();
            if (heldMesh) { Destroy(heldMesh); heldMesh = null; }
            if (old >= 0 && player == GameManager.LocalPlayerInfo) Hotkeys.UpdatePlayerInventoryIcon(old);
            break;
        case CoffeeSurprise.Change.Stained: case CoffeeSurprise.Change.Slowing:
            stained = true; slowActive = change == CoffeeSurprise.Change.Slowing; slowUntil = until;
            // Marks are built only when none exist, so repeated Stained or Slowing changes do not
            // stack stains.
            if (stains.Count == 0) CoffeeModel.Stain(player, stains);
            break;
        case CoffeeSurprise.Change.Clean:
            stained = slowActive = false; slowUntil = 0; ClearStains(); break;
    } }
    /// <summary>
    /// A knocked-out player is never slowed, even during the slow window.
    /// </summary>
    internal bool Slowed => slowActive && slowUntil > Expansion.Now && !player.Movement.IsKnockedOutOrRecovering;

    private void Update() {
        // Timers and transitions run on the server only; other machines change state only through
        // Apply.
        if (!NetworkServer.active) return;
        // Spectating, respawning or drowning players lose pending drops, stains and held parcels.
        bool inactive = player.AsSpectator.IsSpectating || player.Movement.IsRespawningOrDrowning;
        if (inactive || !CoffeeSurprise.Enabled) drops.Clear();
        // A stain is also cleared once its parcel kind is no longer available, and a held parcel
        // is removed the same way.
        if (stained && (inactive || !CoffeeSurprise.Available(stainKind))) Set(CoffeeSurprise.Change.Clean);
        if (Held && (inactive || !CoffeeSurprise.Available(HeldKind))) CoffeeInventory.RemoveHeld(this, player.Inventory);
        if (inactive) return;
        if (drops.Count > 0 && Time.timeAsDouble >= drops.Peek()) {
            drops.Dequeue(); var back = Vector3.ProjectOnPlane(-transform.forward, Vector3.up).normalized;
            // The parcel goes behind the player at 0.55 up and at most 1.3 out; a raycast hit
            // pulls it 0.22 short of the obstacle, so a wall at 1.0 gives 0.78 and a wall at 0.1
            // gives 0.
            var at = transform.position + Vector3.up * 0.55f; var d = Physics.Raycast(at, back, out var hit, 1.3f, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore) ? Mathf.Max(0, hit.distance - 0.22f) : 1.3f;
            CoffeeSurprise.Spawn(at + back * d, Vector3.zero, null, ParcelKind.Coffee, 1);
        }
        if (!stained) return;
        if (slowActive) {
            // A knockout that begins within 0.5 s of a Fart impact cancels the slow and falls back
            // to a stain, which then takes the post-knockout path below.
            if (stainKind == ParcelKind.Fart && !sawKnockout && Expansion.Now - impactAt < 0.5 && player.Movement.IsKnockedOutOrRecovering) {
                sawKnockout = true; Set(CoffeeSurprise.Change.Stained); return;
            }
            if (Expansion.Now >= slowUntil) Set(CoffeeSurprise.Change.Clean);
        } else {
            // While the player is down the stain waits. After recovery it becomes a MessSlowTime
            // slow, and with no knockout at all it cleans up 2.5 s after impact.
            if (player.Movement.IsKnockedOutOrRecovering) { sawKnockout = true; return; }
            if (sawKnockout) Set(CoffeeSurprise.Change.Slowing, Expansion.Now + ChaosRules.Value(ChaosKey.MessSlowTime));
            else if (Expansion.Now - impactAt > 2.5) Set(CoffeeSurprise.Change.Clean);
        }
    }
    private void ClearStains() { foreach (var stain in stains) if (stain) Destroy(stain); stains.Clear(); }
    // Coffee displaces Watermelon until this parcel changes hands. Physics and
    // inventory ownership still use the original equipment; this is only render.
    private void RestoreHand() { if (hiddenRenderers != null) foreach (var r in hiddenRenderers) if (r) r.forceRenderingOff = false; hiddenRenderers = null; replacedEquipment = null; }
    private void RefreshHand() {
        var switcher = player.RightHandEquipmentSwitcher; var equipment = switcher == null ? null : switcher.CurrentEquipment;
        // The clump shows when the parcel is selected and either has no slot or the hand holds a
        // Watermelon.
        bool visible = Selected && (Slot < 0 || (equipment != null && equipment.Type == EquipmentType.Watermelon));
        // Restoring when the equipment object changes keeps a previous Watermelon from staying
        // invisible.
        if (!visible || equipment != replacedEquipment) RestoreHand();
        if (visible && equipment != null && equipment.Type == EquipmentType.Watermelon && replacedEquipment == null) {
            replacedEquipment = equipment;
            // Only renderers not already forced off are recorded, so restoring never turns on one
            // that was hidden for another reason.
            hiddenRenderers = System.Array.FindAll(equipment.GetComponentsInChildren<Renderer>(true), r => !r.forceRenderingOff);
            foreach (var r in hiddenRenderers) r.forceRenderingOff = true;
        }
        if (heldMesh && heldMesh.activeSelf != visible) heldMesh.SetActive(visible);
    }
    // Equipment can become active during Update, which is earlier in Unity's frame
    // than LateUpdate. Refresh after it.
    private void LateUpdate() { if (Held) RefreshHand(); }
    private void OnDestroy() { RestoreHand(); if (heldMesh) Destroy(heldMesh); ClearStains(); }
}

internal static class CoffeeModel
{
    /// <summary>
    /// Created lazily on first use and shared by every part of every clump and stain.
    /// </summary>
    private static Material brown;
    // Stains are chosen on the victim's own body, not the map. Find an actual body
    // surface near the anatomy the roll wants.
        internal static void Stain(PlayerInfo player, List<GameObject> marks) {
        var bones = new Dictionary<string, Transform>();
        // Bones are indexed by name; when names repeat, the last transform found wins.
        if (player.BonesParent != null) foreach (var t in player.BonesParent.GetComponentsInChildren<Transform>(true)) bones[t.name] = t;
        var surface = new List<Vector3>(); var mesh = new Mesh();
        foreach (var skin in player.GetComponentsInChildren<SkinnedMeshRenderer>()) {
            // Only enabled skins whose root bone sits under BonesParent contribute surface points.
            if (!skin.enabled || skin.sharedMesh == null || skin.rootBone == null || !bones.ContainsValue(skin.rootBone)) continue;
            // Baking captures the current animated pose; its vertices are then taken to world
            // space.
            skin.BakeMesh(mesh);
            foreach (var v in mesh.vertices) surface.Add(skin.transform.TransformPoint(v));
        }
        Object.Destroy(mesh);
        void Mark(string name, float side, float up, float front, float size) {
            if (!bones.TryGetValue(name, out var bone)) return;
            var localEstimate = new Vector3(side, up, front); var playerScale = player.transform.lossyScale.y;
            // The offset is in the player's frame and scaled by the player's height scale before
            // it is added to the bone position.
            var estimate = bone.position + player.transform.rotation * localEstimate * playerScale; var at = estimate;
            // Snap to the closest baked surface vertex within the search radius.
            float surfaceSearch = 0.09f * playerScale * playerScale;
            foreach (var v in surface) { float m = (v - estimate).sqrMagnitude; if (m < surfaceSearch) { surfaceSearch = m; at = v; } }
            // If the snapped point sits on the bone, the player's forward direction is used
            // instead.
            var away = (at - bone.position).normalized; if (away.sqrMagnitude < 0.1f) away = player.transform.forward;
            // The mesh is in world scale; parent local scale is not. Every local
            // measurement must be converted at that boundary.
            var stain = Make(bone, Vector3.zero, size, true);
            // The stain is lifted 0.003·scale off the skin, and LookRotation points its flattened
            // local z axis along the outward direction.
            stain.transform.position = at + away * (0.003f * playerScale); stain.transform.rotation = Quaternion.LookRotation(away);
            marks.Add(stain);
        }
        // With every bone present this places up to 20 marks: six on the head and torso and seven
        // per side.
        Mark("Head", -0.08f, 0.14f, 0.10f, 0.12f); Mark("Head", 0.10f, 0.08f, -0.09f, 0.14f);
        Mark("Chest", -0.13f, 0, 0.15f, 0.18f); Mark("Chest", 0.12f, 0.04f, -0.14f, 0.18f); Mark("Spine1", 0.10f, 0.02f, 0.13f, 0.16f); Mark("Root", -0.12f, 0, -0.12f, 0.17f);
        foreach (var side in new[] { -1f, 1f }) { // sides are in local space, mirrored with the model.
            string p = side < 0 ? "L_" : "R_";
            Mark(p + "Shoulder", side * 0.08f, -0.04f, 0.04f, 0.14f); Mark(p + "Forearm", side * 0.05f, -0.04f, -0.04f, 0.12f); Mark(p + "Wrist", side * 0.04f, 0, 0.04f, 0.09f);
            Mark(p + "Thigh", side * 0.08f, -0.12f, 0.07f, 0.15f); Mark(p + "Knee", side * 0.04f, -0.03f, 0.07f, 0.13f); Mark(p + "Ankle", side * 0.05f, 0.06f, -0.04f, 0.10f); Mark(p + "Toe", side * 0.03f, 0.025f, 0.03f, 0.09f);
        }
    }
    internal static GameObject Make(Transform parent, Vector3 offset, float size, bool stain = false) {
        var cluster = new GameObject(stain ? "Coffee stain" : "Coffee surprise"); cluster.transform.SetParent(parent, false); cluster.transform.localPosition = offset;
        // A stain is flattened against the body. The held object remains a round clump.
        cluster.transform.localScale = stain ? new Vector3(size, size, size * .28f) : Vector3.one * size;
        for (int i = 0; i < (stain ? 1 : 3); i++) {
            // The collider is disabled as well as destroyed because Destroy only takes effect
            // later in the frame.
            var part = GameObject.CreatePrimitive(PrimitiveType.Sphere); var collider = part.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
            part.transform.SetParent(cluster.transform, false);
            // For i = 0, 1, 2 the radius is 1, 0.73 and 0.46, each sphere offset by 0.055 in x and
            // 0.24 in y from the one before and squashed to 0.6 in height.
            float r = 1 - i * 0.27f; part.transform.localScale = new Vector3(r, r * .6f, r); part.transform.localPosition = new Vector3(i * 0.055f, i * 0.24f, 0);
            // Falls back to Standard, and then to a copy of the primitive's own material, when no
            // shader is found. HideAndDontSave keeps the material out of scene saves and unloads.
            var renderer = part.GetComponent<MeshRenderer>(); if (brown == null) { var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"); brown = shader != null ? new Material(shader) : new Material(renderer.sharedMaterial); brown.color = new Color(0.27f, 0.105f, 0.035f); brown.hideFlags = HideFlags.HideAndDontSave; }
            renderer.sharedMaterial = brown; // shared: an unowned material leaks in Unity.
        }
        return cluster;
    }
}
