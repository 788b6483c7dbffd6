/*
 * Tracks which item pickups and inventory slots are the strong variant of their item type, and
 * keeps that state in step from the server to subscribed clients through a custom Mirror message.
 * Harmony patches on spawning, giving, picking up, dropping, issuing, spending and destroying
 * items set or clear the flag. The thread-static transfer value carries the flag across each
 * hand-off, so a slot or pickup created inside the call inherits it instead of rolling again. A
 * thread-static context of actor, action and actionStrong is pushed by prefixes and popped by
 * finalizers, so code deep inside game methods can ask For or Allows without being passed an
 * inventory. Variant flags of use ids are remembered in a bounded map so projectiles, mines and
 * effects resolve their variant after the item has left its slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class ItemVariants {
	/// <summary>
	/// Only item types listed here can become strong: Roll returns false for any other type, and
	/// Issue and UseId skip them.
	/// </summary>
	internal static readonly Dictionary<ItemType, ChaosKey> Groups = new Dictionary<ItemType, ChaosKey> {
		{ ItemType.Coffee, ChaosKey.Coffee },
		{ ItemType.Pistol, ChaosKey.Pistol },
		{ ItemType.ElephantGun, ChaosKey.Elephant },
		{ ItemType.Airhorn, ChaosKey.Horn },
		{ ItemType.Boots, ChaosKey.Boots },
		{ ItemType.RocketLauncher, ChaosKey.Rockets },
		{ ItemType.Landmine, ChaosKey.Mine },
		{ ItemType.ElectroMagnet, ChaosKey.Magnet },
		{ ItemType.OrbitalLaser, ChaosKey.Laser },
		{ ItemType.DuckDevil, ChaosKey.Driver },
		{ ItemType.FreezeBomb, ChaosKey.Freeze },
		{ ItemType.SmokeBomb, ChaosKey.Smoke },
		{ ItemType.Camera, ChaosKey.Camera },
		{ ItemType.Thunderstorm, ChaosKey.Storm },
		{ ItemType.Railgun, ChaosKey.Rail },
		{ ItemType.JumboBurger, ChaosKey.Burger },
		{ ItemType.Igniter, ChaosKey.Fireball },
		{ ItemType.Switcheroo, ChaosKey.Switcheroo },
		{ ItemType.DomeBomb, ChaosKey.Wall },
	};

	/// <summary>
	/// Net ids of strong world pickups, kept on the server by Send and on clients by Pickup notes.
	/// </summary>
	private static readonly HashSet<uint> pickups = new HashSet<uint>();
	/// <summary>
	/// Keyed by player net id and slot validationSeed, so a slot counts as strong exactly while a
	/// slot with that seed is in the player's inventory.
	/// </summary>
	private static readonly HashSet<(uint Player, int Validation)> slots = new HashSet<(uint, int)>();
	/// <summary>
	/// Whether the last spent use in each group was strong, per player; For falls back to it when
	/// the equipped item belongs to another group.
	/// </summary>
	private static readonly Dictionary<(uint Player, int Group), bool> last = new Dictionary<(uint, int), bool>();
	/// <summary>
	/// Clients that have subscribed; Send and the Launch broadcast in Command reach only these.
	/// </summary>
	private static readonly HashSet<NetworkConnectionToClient> peers = new HashSet<NetworkConnectionToClient>();
	/// <summary>
	/// Per inventory, maps each usage validation hash to the slot it was issued for. Issue fills
	/// it, Spend and Retire remove hashes, and the weak table drops the map with its inventory.
	/// </summary>
	private static readonly ConditionalWeakTable<PlayerInventory, Dictionary<ulong, InventorySlot>> issued = new ConditionalWeakTable<PlayerInventory, Dictionary<ulong, InventorySlot>>();
	/// <summary>
	/// Variant flag per use id; useOrder records insertion order so Remember can evict the oldest
	/// once more than 8192 are held.
	/// </summary>
	private static readonly Dictionary<ItemUseId, bool> uses = new Dictionary<ItemUseId, bool>();
	private static readonly Queue<ItemUseId> useOrder = new Queue<ItemUseId>();
	private static readonly ConditionalWeakTable<Hittable, Ice> ice = new ConditionalWeakTable<Hittable, Ice>();

	private sealed class Ice {
		internal bool Strong;
		/// <summary>
		/// FrozenStateChangeTimestamp at the moment of the freeze; a later freeze changes the
		/// timestamp, so the stored record no longer matches.
		/// </summary>
		internal double Since;
	}

	/// <summary>
	/// Null means a new item rolls its variant; a value forces it. Every setter restores the
	/// previous value afterwards, so nested hand-offs unwind correctly.
	/// </summary>
	[ThreadStatic] private static bool? transfer;
	[ThreadStatic] private static PlayerInventory actor;
	[ThreadStatic] private static ItemUseId action;
	[ThreadStatic] private static bool? actionStrong;

	/// <summary>
	/// Delegate to PlayerInventory's private GetEffectiveSlot, which every slot lookup here goes
	/// through.
	/// </summary>
	private static readonly Func<PlayerInventory, int, InventorySlot> Effective = AccessTools.MethodDelegate<Func<PlayerInventory, int, InventorySlot>>(AccessTools.Method(typeof(PlayerInventory), "GetEffectiveSlot"));
	/// <summary>
	/// Keyed by the persisted inventory array instance; holds the validation seeds of the slots
	/// that were strong when the array was written.
	/// </summary>
	private static readonly ConditionalWeakTable<InventorySlot[], HashSet<int>> savedVariants = new ConditionalWeakTable<InventorySlot[], HashSet<int>>();
	private static readonly AccessTools.FieldRef<Landmine, ItemUseId> MineId = AccessTools.FieldRefAccess<Landmine, ItemUseId>("itemUseId");
	/// <summary>
	/// Clients that receive SwapFlash notes; any other remote player gets the flash camera RPC in
	/// FlashSwappedPlayer instead.
	/// </summary>
	internal static readonly HashSet<NetworkConnectionToClient> swapFlashPeers = new HashSet<NetworkConnectionToClient>();

	/// <summary>
	/// Snapshot of the thread-static context, returned by Push and handed back to Pop.
	/// </summary>
	private struct Context {
		internal PlayerInventory Actor;
		internal ItemUseId Id;
		internal bool? Strong;
	}

	internal static bool FrozenByStrongBomb(Hittable hit) {
		// True only while the hittable's current freeze is the one a strong freeze bomb recorded
		// in Hit.
		return ice.TryGetValue(hit, out var frozen) && frozen.Strong && frozen.Since == hit.FrozenStateChangeTimestamp;
	}

	internal static bool Roll(ItemType type, PlayerInfo recipient = null) {
		// With EnhancedChance 25, Random.value * 100 falls below 25 about a quarter of the time.
		// While the Only event is active, every configured group rolls strong.
		return Groups.TryGetValue(type, out var key) && ChaosRules.Configured(key) && (ChaosEvents.Active(ChaosEvent.Only) || UnityEngine.Random.value * 100f < MatchScores.EnhancedChance(recipient));
	}

	/// <summary>
	/// On the server this needs only the rules instance. A client also needs StrongChance among the
	/// host's stored rules.
	/// </summary>
	internal static bool SupportsVariants => SingletonNetworkBehaviour<MatchSetupRules>.HasInstance && (NetworkServer.active || FenviTec.StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance).ContainsKey((MatchSetupRules.Rule)ChaosKey.StrongChance));

	internal static bool Strong(PlayerInventory inv, InventorySlot slot) {
		return inv != null && slots.Contains((inv.netId, slot.validationSeed));
	}

	internal static bool Enabled(PlayerInventory inv, ChaosKey key) {
		return ChaosRules.Configured(key) && For(inv, key);
	}

	internal static bool At(PlayerInventory inv, int index) {
		return inv != null && Strong(inv, Effective(inv, index));
	}

	/// <summary>
	/// Clears the set first, so a rewritten array keeps no seeds from an earlier write. If the guid
	/// has no player, no set is created and RestoreRound issues slots without a forced flag.
	/// </summary>
	private static void SaveVariants(ulong guid, InventorySlot[] inventory) {
		if (!PlayerInfo.playerInfoPerPlayerGuid.TryGetValue(guid, out var owner)) {
			return;
		}
		var set = savedVariants.GetOrCreateValue(inventory);
		set.Clear();
		foreach (var slot in inventory) {
			if (slot.itemType != ItemType.None && Strong(owner.Inventory, slot)) {
				set.Add(slot.validationSeed);
			}
		}
	}

	internal static ItemType ItemAt(PlayerInventory inv, int index) {
		return Effective(inv, index).itemType;
	}

	internal static bool Pickup(uint id) {
		return pickups.Contains(id);
	}

	internal static int NewUses(ItemData item, bool strong) {
		if (!strong || item.Type != ItemType.ElephantGun) {
			return item.MaxUses;
		}
		int min = (int)ChaosRules.Value(ChaosKey.AmmoMin);
		int max = (int)ChaosRules.Value(ChaosKey.AmmoMax);
		// With AmmoMin 5 and AmmoMax 3 this is Range(3, 6). The int overload excludes its upper
		// bound, so the result is 3, 4 or 5.
		return UnityEngine.Random.Range(Math.Min(min, max), Math.Max(min, max) + 1);
	}

	internal static bool ForUse(ChaosKey group, ItemUseId use) {
		return ChaosRules.Configured(group) && FromUse(use);
	}

	internal static bool Mine(Landmine mine) {
		return ChaosRules.Configured(ChaosKey.Mine) && (ChaosEvents.Active(ChaosEvent.Mines) || EnhancedMine(mine));
	}

	internal static float MineWorldSize(Landmine mine) {
		if (!ChaosRules.Configured(ChaosKey.Mine)) {
			return 1f;
		}
		// A mine that is strong on its own uses MineSize directly; otherwise the mine event's
		// factor for MineSize applies.
		return EnhancedMine(mine) ? ChaosRules.Value(ChaosKey.MineSize) : ChaosEvents.MineFactor(ChaosKey.MineSize);
	}

	internal static bool EnhancedMine(Landmine mine) {
		var use = MineId(mine);
		// A mine still on its PhysicalItem follows the pickup flag; once it is armed without one,
		// its use id decides.
		return mine.TryGetComponent<PhysicalItem>(out var physical) ? Pickup(physical.netId) : FromUse(use);
	}

	internal static void Draw() {
		if (!GameManager.HasInstance || !VariantMarks.WorldVisible()) {
			return;
		}
		foreach (var id in pickups) {
			VariantMarks.Draw(id);
		}
	}

	/// <summary>
	/// The finally restores the outer value, even when give throws or nests another Carry.
	/// </summary>
	internal static T Carry<T>(bool strong, Func<T> give) {
		var before = transfer;
		transfer = strong;
		try {
			return give();
		} finally {
			transfer = before;
		}
	}

	/// <summary>
	/// Precedence runs as follows: the pushed action context when its item belongs to key, then the
	/// active magnet shield or giant burger use id, then the equipped slot if it belongs to key,
	/// then the last spent use in that group. A null inventory or player gives false.
	/// </summary>
	internal static bool For(PlayerInventory inv, ChaosKey key) {
		if (inv == null) {
			return false;
		}
		if (actionStrong.HasValue && inv == actor && Groups.TryGetValue(action.itemType, out var used) && used == key) {
			return actionStrong.Value;
		}
		if (inv.PlayerInfo == null) {
			return false;
		}
		if (key == ChaosKey.Magnet && inv.PlayerInfo.IsElectromagnetShieldActive && uses.TryGetValue(inv.PlayerInfo.ElectromagnetShieldItemUseId, out bool magnet)) {
			return magnet;
		}
		if (key == ChaosKey.Burger && inv.PlayerInfo.IsInJumboBurgerGiantForm && uses.TryGetValue(inv.PlayerInfo.JumboBurgerGiantFormItemUseId, out bool burger)) {
			return burger;
		}
		// The local player reads its own equipped index; remote players read the networked index.
		int index = inv.isLocalPlayer ? inv.EquippedItemIndex : inv.PlayerInfo.NetworkedEquippedItemIndex;
		var slot = Effective(inv, index);
		if (Groups.TryGetValue(slot.itemType, out var current) && current == key) {
			return Strong(inv, slot);
		}
		return last.TryGetValue((inv.netId, (int)key), out var ran) && ran;
	}

	internal static bool Allows(ChaosKey group) {
		// On a client without variant rules every group is allowed.
		if (!SupportsVariants && !NetworkServer.active) {
			return true;
		}
		if (actionStrong.HasValue && Groups.TryGetValue(action.itemType, out var actionGroup) && actionGroup == group) {
			return actionStrong.Value;
		}
		// Without a pushed actor, the local player's inventory is asked.
		var inv = actor != null ? actor : (GameManager.HasInstance ? GameManager.LocalPlayerInfo?.Inventory : null);
		return For(inv, group);
	}

	/// <summary>
	/// Remembered use ids answer directly. Otherwise, the owner is found by the guid in the id and
	/// their current state decides.
	/// </summary>
	internal static bool FromUse(ItemUseId id) {
		if (uses.TryGetValue(id, out bool known)) {
			return known;
		}
		if (!id.IsValid() || !GameManager.HasInstance) {
			return false;
		}
		if (!Groups.TryGetValue(id.itemType, out var group) || !GameManager.TryFindPlayerByGuid(id.userGuid, out var player)) {
			return false;
		}
		// On the server, a remote player's magnet is judged by their last spent magnet use, not by
		// the slot they have equipped now.
		if (group == ChaosKey.Magnet && NetworkServer.active && !player.isLocalPlayer) {
			return last.TryGetValue((player.netId, (int)ChaosKey.Magnet), out bool lastStrong) && lastStrong;
		}
		return For(player.Inventory, group);
	}

	internal static void CopyUse(ItemUseId id, bool strong) {
		Remember(id, strong);
	}

	/// <summary>
	/// The pushed context makes For on Burger return this use's flag for the whole activation,
	/// including cancelling an existing form first.
	/// </summary>
	internal static void ActivateEventBurger(PlayerInfo player, ItemUseId id) {
		var before = Push(player.Inventory, id, FromUse(id));
		try {
			if (player.IsInJumboBurgerGiantForm) {
				player.LocalPlayerCancelJumboBurgerGiantForm(false);
			}
			player.LocalPlayerActivateJumboBurgerGiantForm(id);
		} finally {
			Pop(before);
		}
	}

	private static void Remember(ItemUseId id, bool value) {
		if (!id.IsValid()) {
			return;
		}
		// Enqueued only on first insert, so updating a known id neither duplicates it in the queue
		// nor refreshes its age.
		if (!uses.ContainsKey(id)) {
			useOrder.Enqueue(id);
		}
		uses[id] = value;
		if (useOrder.Count > 8192) {
			uses.Remove(useOrder.Dequeue());
		}
	}

	private enum Kind : byte {
		Pickup,
		Slot,
		Used,
		Launch,
		SwapVisual,
		SwapFlash,
	}

	/// <summary>
	/// Id is a pickup, player or projectile net id depending on Kind; Key holds a validation seed,
	/// group, scale times 100 or seconds. Use travels only with Launch.
	/// </summary>
	private struct Note : NetworkMessage {
		public Kind Kind;
		public uint Id;
		public int Key;
		public bool Strong;
		public ItemUseId Use;
	}

	/// <summary>
	/// Runs on the server directly from Send, and on clients as the registered Note handler.
	/// </summary>
	private static void Apply(Note n) {
		switch (n.Kind) {
		case Kind.SwapVisual:
			if (NetworkClient.spawned.TryGetValue(n.Id, out var projectileIdentity) && projectileIdentity.TryGetComponent<SwitcherooProjectile>(out var switchProjectile)) {
				// Key 150 becomes a scale of 1.5; the clamp keeps it between 1 and 6.
				EnhancedPickups.ApplyVisual(switchProjectile, Mathf.Clamp(n.Key, 100, 600) / 100f);
			}
			break;
		case Kind.SwapFlash: {
			var local = GameManager.LocalPlayerInfo;
			if (local != null && local.netId == n.Id) {
				EnhancedPickups.LocalFlash(local, Mathf.Clamp(n.Key, 1, 10));
			}
			break;
		}
		case Kind.Pickup:
			if (n.Strong) {
				pickups.Add(n.Id);
			} else {
				pickups.Remove(n.Id);
			}
			break;
		case Kind.Slot:
			if (n.Strong) {
				slots.Add((n.Id, n.Key));
			} else {
				slots.Remove((n.Id, n.Key));
			}
			// If the note is about the local player, redraws the hotkey icon of every slot with
			// that seed, so the strong mark appears or clears at once.
			var inventory = GameManager.HasInstance ? GameManager.LocalPlayerInfo?.Inventory : null;
			if (inventory != null && inventory.netId == n.Id && Hotkeys.HasInstance) {
				var list = EventAmmo.Slots(inventory);
				for (int i = 0; i < list.Count; i += 1) {
					if (list[i].validationSeed == n.Key) {
						Hotkeys.UpdatePlayerInventoryIcon(i);
					}
				}
			}
			break;
		case Kind.Used:
			last[(n.Id, n.Key)] = n.Strong;
			break;
		case Kind.Launch:
			Remember(n.Use, n.Strong);
			break;
		}
	}

	/// <summary>
	/// Applies the note locally before forwarding, so server state matches what each subscribed
	/// peer receives.
	/// </summary>
	private static void Send(Kind kind, uint id, int key, bool strong) {
		var note = new Note { Kind = kind, Id = id, Key = key, Strong = strong };
		Apply(note);
		foreach (var peer in peers) {
			peer.Send(note);
		}
	}

	internal static void SendSwapVisual(NetworkConnectionToClient conn, uint id, float scale) {
		if (peers.Contains(conn)) {
			// The scale goes out as a rounded integer, for example 1.234 becomes Key 123.
			conn.Send(new Note { Kind = Kind.SwapVisual, Id = id, Key = Mathf.RoundToInt(scale * 100f) });
		}
	}

	/// <summary>
	/// The local player flashes directly, subscribed clients get a SwapFlash note, and any other
	/// client falls back to the camera-hit RPC.
	/// </summary>
	internal static void FlashSwappedPlayer(PlayerInfo player, int seconds) {
		if (player.isLocalPlayer) {
			EnhancedPickups.LocalFlash(player, seconds);
		} else if (swapFlashPeers.Contains(player.connectionToClient)) {
			player.connectionToClient.Send(new Note { Kind = Kind.SwapFlash, Id = player.netId, Key = seconds });
		} else {
			player.RpcInformOfFlashCameraHit(0);
		}
	}

	internal static void Subscribe(NetworkConnectionToClient conn) {
		// HashSet.Add returns false for a peer already subscribed, so the snapshot below is sent
		// once per connection.
		if (!peers.Add(conn)) {
			return;
		}
		foreach (uint id in pickups) {
			conn.Send(new Note { Kind = Kind.Pickup, Id = id, Strong = true });
		}
		foreach (var slot in slots) {
			conn.Send(new Note { Kind = Kind.Slot, Id = slot.Player, Key = slot.Validation, Strong = true });
		}
		foreach (var item in last) {
			conn.Send(new Note { Kind = Kind.Used, Id = item.Key.Player, Key = item.Key.Group, Strong = item.Value });
		}
		// Replays use ids still in play: active giant burger forms and spawned projectiles whose
		// itemUseId has a remembered flag.
		foreach (var identity in NetworkServer.spawned.Values) {
			if (identity == null) {
				continue;
			}
			if (identity.TryGetComponent<PlayerInfo>(out var player) && player.IsInJumboBurgerGiantForm && uses.TryGetValue(player.JumboBurgerGiantFormItemUseId, out bool form)) {
				conn.Send(new Note { Kind = Kind.Launch, Use = player.JumboBurgerGiantFormItemUseId, Strong = form });
			}
			foreach (var behaviour in identity.GetComponents<Component>()) {
				if (behaviour is SwitcherooProjectile projectile) {
					EnhancedPickups.SendVisual(projectile, conn);
				}
				if (behaviour != null && projectileIds.TryGetValue(behaviour.GetType(), out var field) && field.GetValue(behaviour) is ItemUseId projectileUse && uses.TryGetValue(projectileUse, out bool projectileStrong)) {
					conn.Send(new Note { Kind = Kind.Launch, Use = projectileUse, Strong = projectileStrong });
				}
			}
		}
	}

	internal static void Disconnect(NetworkConnectionToClient conn) {
		peers.Remove(conn);
		swapFlashPeers.Remove(conn);
	}

	internal static void StartClient() {
		NetworkClient.RegisterHandler<Note>(Apply, true);
	}

	internal static void Clear() {
		pickups.Clear();
		slots.Clear();
		last.Clear();
		peers.Clear();
		swapFlashPeers.Clear();
		uses.Clear();
		useOrder.Clear();
	}

	internal static void Install(Harmony h) {
		// Custom Mirror serializer. The reader must consume fields in this exact order; the four
		// ItemUseId fields follow only for Launch.
		Writer<Note>.write = (w, n) => {
			w.WriteByte((byte)n.Kind);
			w.WriteUInt(n.Id);
			w.WriteInt(n.Key);
			w.WriteBool(n.Strong);
			if (n.Kind == Kind.Launch) {
				w.WriteULong(n.Use.userGuid);
				w.WriteInt(n.Use.useIndex);
				w.WriteInt((int)n.Use.itemType);
				w.WriteBool(n.Use.isInSpecialState);
			}
		};
		Reader<Note>.read = r => {
			var n = new Note { Kind = (Kind)r.ReadByte(), Id = r.ReadUInt(), Key = r.ReadInt(), Strong = r.ReadBool() };
			if (n.Kind == Kind.Launch) {
				n.Use = new ItemUseId(r.ReadULong(), r.ReadInt(), (ItemType)r.ReadInt(), r.ReadBool());
			}
			return n;
		};
		// Patches every non-public nested class that carries a HarmonyPatch attribute.
		foreach (var type in typeof(ItemVariants).GetNestedTypes(BindingFlags.NonPublic)) {
			if (type.IsDefined(typeof(HarmonyPatch), false)) {
				h.PatchAll(type);
			}
		}
		VariantMarks.Install(h);
		EnhancedPickups.Install(h);
	}

	/// <summary>
	/// Every caller restores the returned snapshot with Pop in a finalizer or finally, so the
	/// context unwinds even when the patched method throws.
	/// </summary>
	private static Context Push(PlayerInventory inv, ItemUseId id, bool? strong) {
		var before = new Context { Actor = actor, Id = action, Strong = actionStrong };
		actor = inv;
		action = id;
		actionStrong = strong;
		return before;
	}

	private static void Pop(Context before) {
		actor = before.Actor;
		action = before.Id;
		actionStrong = before.Strong;
	}

	/// <summary>
	/// For PlayerInventory coroutine MoveNext methods, the owner comes from the state machine's
	/// &lt;&gt;4__this field. For instance methods on the four player components, the owner is
	/// looked up on the component. Static methods and other types are left alone.
	/// </summary>
	internal static void ScopeTuning(Harmony h, MethodBase method) {
		if (method.IsStatic) {
			return;
		}
		Type type = method.DeclaringType;
		if (type.DeclaringType == typeof(PlayerInventory) && method.Name == "MoveNext" && AccessTools.Field(type, "<>4__this") != null) {
			h.Patch(method, new HarmonyMethod(typeof(ItemVariants), nameof(RoutineScope)), null, null, new HarmonyMethod(typeof(ItemVariants), nameof(PopOwner)));
			return;
		}
		if (type != typeof(PlayerInventory) && type != typeof(PlayerMovement) && type != typeof(PlayerInfo) && type != typeof(PlayerGolfer)) {
			return;
		}
		// Priority.First sets the owner before other prefixes on the same method run.
		var prefix = new HarmonyMethod(typeof(ItemVariants), nameof(OwnerScope)) { priority = Priority.First };
		h.Patch(method, prefix, null, null, new HarmonyMethod(typeof(ItemVariants), nameof(PopOwner)));
	}

	private static void RoutineScope(object __instance, out Context __state) {
		var owner = (PlayerInventory)AccessTools.Field(__instance.GetType(), "<>4__this").GetValue(__instance);
		// Keeps the outer action and strength and replaces only the actor.
		__state = Push(owner, action, actionStrong);
	}

	private static void OwnerScope(Component __instance, out Context __state) {
		var owner = __instance as PlayerInventory;
		// If the component has no PlayerInventory, a null actor is pushed and For returns false
		// until it is popped.
		if (owner == null) {
			owner = __instance.GetComponent<PlayerInventory>();
		}
		__state = Push(owner, action, actionStrong);
	}

	private static void PopOwner(Context __state) {
		Pop(__state);
	}

	[HarmonyPatch(typeof(ServerPersistentCourseData), "WritePlayerInventories")]
	private static class SaveRound {
		/// <summary>
		/// After the server persists inventories, each array gets the set of seeds that were
		/// strong.
		/// </summary>
		private static void Postfix(Dictionary<ulong, InventorySlot[]> ___playerInventories) {
			foreach (var item in ___playerInventories) {
				SaveVariants(item.Key, item.Value);
			}
		}
	}

	[HarmonyPatch(typeof(ServerPersistentCourseData), "UpdatePlayerInventory")]
	private static class SaveDepartingPlayer {
		/// <summary>
		/// __0 is the guid of the player whose saved inventory was updated.
		/// </summary>
		private static void Postfix(ulong __0, Dictionary<ulong, InventorySlot[]> ___playerInventories) {
			if (___playerInventories.TryGetValue(__0, out var saved)) {
				SaveVariants(__0, saved);
			}
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "OnStartServer")]
	private static class RestoreRound {
		private static readonly Action<PlayerInventory, InventorySlot> IssueSlot = AccessTools.MethodDelegate<Action<PlayerInventory, InventorySlot>>(AccessTools.Method(typeof(PlayerInventory), "ServerAddValidItemUsesForSlot"));

		private static void RestoreSlot(PlayerInventory inv, InventorySlot slot) {
			// Wraps the issue call in Carry with the saved flag, so Issue's prefix uses it instead
			// of rolling. Without saved data the call runs unchanged and Issue rolls.
			if (BNetworkManager.singleton.ServerTryGetPlayerGuidFromConnection(inv.connectionToClient, out ulong guid) && ServerPersistentCourseData.TryGetPlayerInventory(guid, out var inventory) && savedVariants.TryGetValue(inventory, out var variants)) {
				Carry(variants.Contains(slot.validationSeed), () => { IssueSlot(inv, slot); return true; });
			} else {
				IssueSlot(inv, slot);
			}
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
			// Replaces every call to ServerAddValidItemUsesForSlot inside OnStartServer with
			// RestoreSlot.
			return Transpilers.MethodReplacer(code, AccessTools.Method(typeof(PlayerInventory), "ServerAddValidItemUsesForSlot"), AccessTools.Method(typeof(RestoreRound), nameof(RestoreSlot)));
		}
	}

	[HarmonyPatch(typeof(PhysicalItem), "OnStartServer")]
	private static class Spawn {
		private static void Prefix(PhysicalItem __instance) {
			// Precedence runs as follows: transfer, then the current action when it is this same
			// item type, else a fresh roll.
			bool? strong = transfer ?? ((actionStrong.HasValue && action.itemType == __instance.ItemType) ? actionStrong : default(bool?));
			if (!__instance.GetComponent<CoffeeParcel>() && (strong ?? Roll(__instance.ItemType))) {
				Send(Kind.Pickup, __instance.netId, 0, true);
				// Ammo is rerolled only for a freshly rolled gun at full ammo. A carried gun keeps
				// its count.
				if (!strong.HasValue && __instance.ItemType == ItemType.ElephantGun && GameManager.AllItems.TryGetItemData(ItemType.ElephantGun, out var full) && __instance.RemainingUses == full.MaxUses) {
					AccessTools.PropertySetter(typeof(PhysicalItem), nameof(PhysicalItem.RemainingUses)).Invoke(__instance, new object[] { NewUses(full, true) });
				}
			}
			// Landmines are resized whether or not they are strong.
			if (__instance.IsLandmine) {
				SizeEvents.ResizeMine(__instance.AsLandmine);
			}
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "ServerTryAddItem")]
	private static class Give {
		/// <summary>
		/// An outer transfer, for example from Take, wins. Otherwise a lucky box always gives
		/// strong, and anything else rolls for the box recipient. The value stays set through the
		/// call so Issue and Spawn inside it read it.
		/// </summary>
		private static void Prefix(PlayerInventory __instance, ItemType __0, ref int __1, out bool? __state) {
			__state = transfer;
			if (transfer.HasValue) {
				return;
			}
			transfer = LuckyBoxes.Giving || Roll(__0, MatchScores.BoxRecipient);
			// __1 is the use count handed to the inventory; only a full-ammo elephant gun gets the
			// rolled count.
			if (__0 == ItemType.ElephantGun && transfer.Value && GameManager.AllItems.TryGetItemData(__0, out var item) && __1 == item.MaxUses) {
				__1 = NewUses(item, true);
			}
		}

		private static void Postfix(bool __result) {
			// A lucky box is used up only when the item was actually added.
			if (__result && LuckyBoxes.Giving) {
				LuckyBoxes.Consume(LuckyBoxes.Giving);
			}
		}

		private static void Finalizer(bool? __state) {
			transfer = __state;
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "GetUsesForSlot")]
	private static class DisplayUses {
		/// <summary>
		/// __2 is the displayed maximum. With AmmoMin 3, AmmoMax 5 and 7 shots left, it shows 7;
		/// with 2 left, it shows 5.
		/// </summary>
		private static void Postfix(PlayerInventory __instance, int __0, ref int __2) {
			var slot = Effective(__instance, __0);
			if (slot.itemType == ItemType.ElephantGun && Strong(__instance, slot)) {
				__2 = Math.Max(slot.remainingUses, Math.Max((int)ChaosRules.Value(ChaosKey.AmmoMin), (int)ChaosRules.Value(ChaosKey.AmmoMax)));
			}
		}
	}

	[HarmonyPatch(typeof(PhysicalItem), "OnWillBeDestroyed")]
	private static class Despawn {
		private static void Prefix(PhysicalItem __instance) {
			// Only the server broadcasts removal of the strong mark.
			if (__instance.isServer && Pickup(__instance.netId)) {
				Send(Kind.Pickup, __instance.netId, 0, false);
			}
		}
	}

	[HarmonyPatch(typeof(PhysicalItem), "UserCode_CmdGiveToPlayer__PlayerInventory__NetworkConnectionToClient")]
	private static class Take {
		private static void Prefix(PhysicalItem __instance, out bool? __state) {
			__state = transfer;
			// The pickup's flag is carried into the inventory slot created by the pickup.
			transfer = Pickup(__instance.netId);
		}

		private static void Finalizer(bool? __state) {
			transfer = __state;
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "UserCode_CmdDropItemAt__Int32__Vector3__Vector3__ItemUseId")]
	private static class Drop {
		private static void Prefix(PlayerInventory __instance, int __0, out bool? __state) {
			__state = transfer;
			var list = EventAmmo.Slots(__instance);
			// An out-of-range index leaves transfer unchanged, so the dropped item rolls or
			// follows an outer value.
			if (__0 >= 0 && __0 < list.Count) {
				transfer = Strong(__instance, list[__0]);
			}
		}

		private static void Finalizer(bool? __state) {
			transfer = __state;
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "ServerAddValidItemUsesForSlot")]
	private static class Issue {
		private static void Prefix(PlayerInventory __instance, InventorySlot __0) {
			if (!Groups.ContainsKey(__0.itemType)) {
				return;
			}
			// Marks the slot strong when transfer says so, or when a roll succeeds with no
			// transfer set.
			if (transfer ?? Roll(__0.itemType)) {
				Send(Kind.Slot, __instance.netId, __0.validationSeed, true);
			}
			var map = issued.GetOrCreateValue(__instance);
			// Registers hashes for uses 1 through remainingUses; with 3 uses left that is hashes
			// 1, 2 and 3.
			for (int i = 1; i <= __0.remainingUses; i += 1) {
				map[__0.GetUsageValidationHash(i)] = __0;
			}
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "ServerRemoveValidItemUsesForSlot")]
	private static class Retire {
		private static void Postfix(PlayerInventory __instance, InventorySlot __0) {
			if (Strong(__instance, __0)) {
				Send(Kind.Slot, __instance.netId, __0.validationSeed, false);
			}
			if (issued.TryGetValue(__instance, out var map)) {
				// Hashes already removed by Spend are simply absent here.
				for (int i = 1; i <= __0.remainingUses; i += 1) {
					map.Remove(__0.GetUsageValidationHash(i));
				}
			}
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "OnWillBeDestroyed")]
	private static class Leave {
		/// <summary>
		/// Server only. Clears the departing inventory's slot marks and per-group last-use flags;
		/// strong pickups stay marked.
		/// </summary>
		private static void Prefix(PlayerInventory __instance) {
			if (!__instance.isServer) {
				return;
			}
			foreach (var slot in EventAmmo.Slots(__instance)) {
				if (Strong(__instance, slot)) {
					Send(Kind.Slot, __instance.netId, slot.validationSeed, false);
				}
			}
			foreach (var key in Groups.Values) {
				last.Remove((__instance.netId, (int)key));
			}
		}
	}

	[HarmonyPatch(typeof(PlayerInfo), "UserCode_RpcInformOfBlownAirhorn__PlayerInventory")]
	private static class HornSource {
		private static void Prefix(PlayerInventory __0, out Context __state) {
			// Sets the horn's inventory as actor with no action, so For falls back to the equipped
			// slot or the last use.
			__state = Push(__0, default, null);
		}

		private static void Finalizer(Context __state) {
			Pop(__state);
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "PlayRailgunShotEffectsInternal")]
	private static class RailSource {
		[HarmonyPriority(Priority.First)]
		private static void Prefix(PlayerInventory __instance, out Context __state) {
			__state = Push(__instance, default, null);
		}

		private static void Finalizer(Context __state) {
			Pop(__state);
		}
	}

	[HarmonyPatch(typeof(Hittable), "HitWithGolfSwingInternal")]
	private static class SwingSource {
		[HarmonyPriority(Priority.First)]
		private static void Prefix(PlayerGolfer __7, out Context __state) {
			// A null golfer pushes a null actor, which makes For return false during the swing.
			__state = Push(__7 ? __7.PlayerInfo.Inventory : null, default, null);
		}

		private static void Finalizer(Context __state) {
			Pop(__state);
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "ServerValidateAndConsumeItemUse")]
	private static class Spend {
		private static void Prefix(PlayerInventory __instance, ulong __0, out Context __state) {
			// A known hash pushes its slot's item type and strength for code inside validation. An
			// unknown hash keeps the outer action with this inventory as actor.
			if (issued.TryGetValue(__instance, out var map) && map.TryGetValue(__0, out var slot)) {
				__state = Push(__instance, new ItemUseId(0, 0, slot.itemType, false), Strong(__instance, slot));
			} else {
				__state = Push(__instance, action, actionStrong);
			}
		}

		[HarmonyPriority(Priority.First)]
		private static void Postfix(PlayerInventory __instance, ulong __0, bool __result) {
			// Runs before the finalizer pops, so actionStrong is still the value pushed in Prefix.
			if (!__result || !issued.TryGetValue(__instance, out var map) || !map.TryGetValue(__0, out var slot)) {
				return;
			}
			map.Remove(__0);
			// The indexer cannot miss, because Issue only registers hashes for item types in
			// Groups.
			Send(Kind.Used, __instance.netId, (int)Groups[slot.itemType], actionStrong ?? false);
		}

		private static void Finalizer(Context __state) {
			Pop(__state);
		}
	}

	[HarmonyPatch]
	private static class ConsumedSlotVariant {
		private static IEnumerable<MethodBase> TargetMethods() {
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerInventory), "ActivateElectromagnetRoutine"));
			yield return AccessTools.GetDeclaredMethods(typeof(PlayerInventory)).Single(m => m.Name.StartsWith("<EatJumboBurgerRoutine>g__ApplyEffect|", StringComparison.Ordinal));
		}

		/// <summary>
		/// True when the currently equipped slot is strong.
		/// </summary>
		private static bool EquippedStrong(PlayerInventory inv) {
			return At(inv, inv.EquippedItemIndex);
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator il) {
			LocalBuilder strong = il.DeclareLocal(typeof(bool));
			MethodInfo hash = AccessTools.Method(typeof(PlayerInventory), "GetEquippedItemUseHash");
			MethodInfo makeId = AccessTools.Method(typeof(PlayerInventory), "IncrementAndGetCurrentItemUseId");
			foreach (var instruction in code) {
				// Before the hash call, duplicates the value on top of the stack and stores
				// whether its equipped slot is strong. After the new use id is made, duplicates it
				// and remembers it with that flag. The label moves to the Dup so jumps still reach
				// the inserted code.
				if (instruction.Calls(hash)) {
					yield return new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(instruction);
					yield return CodeInstruction.Call(typeof(ConsumedSlotVariant), nameof(EquippedStrong));
					yield return new CodeInstruction(OpCodes.Stloc, strong);
				}
				yield return instruction;
				if (instruction.Calls(makeId)) {
					yield return new CodeInstruction(OpCodes.Dup);
					yield return new CodeInstruction(OpCodes.Ldloc, strong);
					yield return CodeInstruction.Call(typeof(ItemVariants), nameof(Remember));
				}
			}
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "IncrementAndGetCurrentItemUseId")]
	private static class UseId {
		private static void Postfix(PlayerInventory __instance, ItemUseId __result) {
			// Every other grouped item records its flag when its use id is made. Magnet and burger
			// ids are recorded by ConsumedSlotVariant instead.
			if (__result.itemType != ItemType.ElectroMagnet && __result.itemType != ItemType.JumboBurger && Groups.TryGetValue(__result.itemType, out var group)) {
				Remember(__result, For(__instance, group));
			}
		}
	}

	[HarmonyPatch]
	private static class Command {
		private static IEnumerable<MethodBase> TargetMethods() {
			// Targets every PlayerInventory command body that takes a ulong, which is treated as a
			// usage hash.
			return AccessTools.GetDeclaredMethods(typeof(PlayerInventory)).Where(m => m.Name.StartsWith("UserCode_Cmd") && m.GetParameters().Any(p => p.ParameterType == typeof(ulong)));
		}

		private static void Prefix(PlayerInventory __instance, object[] __args, out Context __state) {
			__state = Push(__instance, default, null);
			if (!issued.TryGetValue(__instance, out var map)) {
				return;
			}
			foreach (var value in __args) {
				// The first ulong matching an issued hash sets the action and strength. Each
				// supplied ItemUseId then becomes the action, is remembered, and is sent to peers
				// as a Launch so clients can resolve the projectile.
				if (value is ulong id && map.TryGetValue(id, out var slot)) {
					action = new ItemUseId(0, 0, slot.itemType, false);
					actionStrong = Strong(__instance, slot);
					foreach (var supplied in __args.OfType<ItemUseId>()) {
						action = supplied;
						Remember(supplied, actionStrong.Value);
						foreach (var peer in peers) {
							peer.Send(new Note { Kind = Kind.Launch, Use = supplied, Strong = actionStrong.Value });
						}
					}
					return;
				}
			}
		}

		private static void Finalizer(Context __state) {
			Pop(__state);
		}
	}

	/// <summary>
	/// Projectile types and their itemUseId fields, used by Projectile and by Subscribe's replay.
	/// </summary>
	private static readonly Dictionary<Type, FieldInfo> projectileIds = new[] { typeof(Rocket), typeof(Landmine), typeof(OrbitalLaser), typeof(FreezeBomb), typeof(Thunderstorm), typeof(ThunderstormLightningStrike) }.ToDictionary(t => t, t => AccessTools.Field(t, "itemUseId"));

	[HarmonyPatch]
	private static class Projectile {
		private static IEnumerable<MethodBase> TargetMethods() {
			// Selects instance methods with bodies on those types by name fragments, such as
			// explosion, update, lightning-strike and state-change handlers.
			return projectileIds.Keys.SelectMany(t => AccessTools.GetDeclaredMethods(t)).Where(m => !m.IsStatic && m.GetMethodBody() != null && (m.Name.Contains("Explod") || m.Name.Contains("BUpdate") || m.Name.Contains("LightningStrike") || m.Name == "OnStartServer" || m.Name == "ProcessCollidersInWarningRange" || m.Name == "OnStateChanged"));
		}

		[HarmonyPriority(Priority.First)]
		private static void Prefix(Component __instance, ItemUseId ___itemUseId, out Context __state) {
			var use = ___itemUseId;
			var strong = actionStrong;
			// A mine on its PhysicalItem uses the pickup flag, and an invalid id is replaced so
			// the action still names Landmine. Any other projectile resolves a valid id through
			// FromUse; an invalid id keeps the outer strength.
			if (__instance is Landmine && __instance.TryGetComponent<PhysicalItem>(out var mine)) {
				if (!use.IsValid()) {
					use = new ItemUseId(0, 0, ItemType.Landmine, false);
				}
				strong = Pickup(mine.netId);
			} else if (use.IsValid()) {
				strong = FromUse(use);
			}
			// The actor is kept; only the action and strength change for the duration.
			__state = Push(actor, use, strong);
		}

		private static void Finalizer(Context __state) {
			Pop(__state);
		}
	}

	[HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
	private static class Hit {
		[HarmonyPriority(Priority.First)]
		private static void Prefix(ItemUseId __1, PlayerInventory __6, out Context __state) {
			// __1 is the item's use id and __6 the hitting inventory; an invalid id keeps the
			// outer strength.
			__state = Push(__6, __1, __1.IsValid() ? FromUse(__1) : actionStrong);
		}

		private static void Postfix(Hittable __instance, ItemType __0) {
			// Records the freeze only when a freeze bomb hit left the target frozen.
			if (__0 != ItemType.FreezeBomb || __instance.FrozenState != FrozenState.Frozen) {
				return;
			}
			var frozen = ice.GetOrCreateValue(__instance);
			frozen.Strong = actionStrong ?? false;
			frozen.Since = __instance.FrozenStateChangeTimestamp;
		}

		private static void Finalizer(Context __state) {
			Pop(__state);
		}
	}
}
