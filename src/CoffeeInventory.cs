/*
 * Marks inventory slots as Coffee Surprise parcels on the server and patches the inventory
 * commands that would otherwise treat them as ordinary items. Give and RefillParcel call Mark,
 * which stores the slot's usage validation hash both on the CoffeeCarrier and in a per-inventory
 * hash-to-kind table. The use and drop patches then send spawning to CoffeeSurprise only when that
 * hash or slot still matches. The removal patch forgets the hash and clears the carrier once the
 * slot is empty. Install must run first, or none of these redirections happen.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class CoffeeInventory {
	internal static readonly Action<PlayerInventory, int, bool, bool> Remove = AccessTools.MethodDelegate<Action<PlayerInventory, int, bool, bool>>(AccessTools.Method(typeof(PlayerInventory), "RemoveItemAt"));
	static readonly AccessTools.FieldRef<PlayerInventory, SyncList<InventorySlot>> Slots = AccessTools.FieldRefAccess<PlayerInventory, SyncList<InventorySlot>>("slots");
	// Validation hashes issued for parcels, per inventory. Only a hash issued here may spawn a
	// Coffee Surprise: ordinary items cannot inherit the gag.
	static readonly ConditionalWeakTable<PlayerInventory, Dictionary<ulong, ParcelKind>>
		issued = new ConditionalWeakTable<PlayerInventory, Dictionary<ulong, ParcelKind>>();
	static Sprite icon;

	internal static void Install(Harmony h) {
		h.PatchAll(typeof(Use)); h.PatchAll(typeof(Drop));
		h.PatchAll(typeof(Removed)); h.PatchAll(typeof(Icon));
	}

	internal static bool Give(PlayerInventory inv, CoffeeCarrier user, ParcelKind kind) {
		// The free index found here is the slot Mark reads after the add, so the new item is
		// expected to land in it.
		if (user.Held || !inv.HasSpaceForItem(out int index)) return false;
		if (!ItemVariants.Carry(false, () => inv.ServerTryAddItem(CoffeeSurprise.CustomItem, 1))) return false;
		Mark(inv, user, index, Slots(inv)[index], kind);
		return true;
	}

	internal static bool CanRefillParcel(PlayerInventory inv, int index, ParcelKind kind) {
		return CoffeeSurprise.Available(kind) && inv.TryGetComponent(out CoffeeCarrier user)
			&& (!user.Held || user.Slot == index);
	}

	internal static void RefillParcel(PlayerInventory inv, int index, InventorySlot slot, ParcelKind kind) {
		if (CanRefillParcel(inv, index, kind))
			Mark(inv, inv.GetComponent<CoffeeCarrier>(), index, slot, kind);
	}

	internal static void Mark(PlayerInventory inv, CoffeeCarrier user, int index, InventorySlot slot, ParcelKind kind) {
		user.HeldKind = kind;
		user.ParcelHash = slot.GetUsageValidationHash(1);
		// A repeated hash overwrites its kind; older hashes stay until they are spent by use or
		// dropped on removal.
		issued.GetOrCreateValue(inv)[user.ParcelHash] = kind;
		// Sent as index + 1, so slot 0 goes out as 1 and stays distinct from the 0 sent with
		// Empty.
		if (!user.Held || user.Slot != index)
			user.Set(CoffeeSurprise.Change.Held, index + 1);
	}

	// Parcels and ordinary landmines share the same use message. Only the exact validation hash issued
	// for a parcel grants a Coffee Surprise; unrelated landmines therefore spawn normally.
	internal static ParcelKind KindForUse(PlayerInventory inv, ulong hash) {
		return issued.TryGetValue(inv, out var hashes) && hashes.TryGetValue(hash, out var kind) ? kind : ParcelKind.None;
	}

	// The parcel kind held in this exact slot, as long as its item and validation hash still match.
	internal static ParcelKind KindInSlot(PlayerInventory inv, int index) {
		SyncList<InventorySlot> slots = Slots(inv);
		// Every check must pass: for slot 2, the carrier must hold slot 2, and the slot must still
		// hold a usable parcel whose hash equals the stored one, or the result is None.
		if (index < 0 || index >= slots.Count || !inv.TryGetComponent(out CoffeeCarrier user)
			|| !user.Held || user.Slot != index)
			return ParcelKind.None;
		var slot = slots[index];
		if (slot.itemType != CoffeeSurprise.CustomItem || slot.remainingUses <= 0
			|| slot.GetUsageValidationHash(1) != user.ParcelHash)
			return ParcelKind.None;
		return user.HeldKind;
	}

	internal static void RemoveHeld(CoffeeCarrier user, PlayerInventory inv) {
		// The item is removed only while the slot still holds the parcel, but a held carrier is
		// cleared either way.
		if (KindInSlot(inv, user.Slot) != ParcelKind.None)
			Remove(inv, user.Slot, false, true);
		if (user.Held)
			user.Set(CoffeeSurprise.Change.Empty, 0);
	}

	[HarmonyPatch(typeof(PlayerInventory), "RemoveItemAt")]
	static class Removed {
		static void Prefix(PlayerInventory __instance, int __0, out bool __state) {
			// Checked before removal because afterwards the slot no longer matches and KindInSlot
			// would report None.
			__state = __instance.isServer && KindInSlot(__instance, __0) != ParcelKind.None;
		}

		// Once the held slot has been emptied, forget its hash and clear the carrier.
		static void Postfix(PlayerInventory __instance, int __0, bool __state) {
			var slots = Slots(__instance);
			// Acts only when this removal emptied the carrier's own held slot; a slot that still
			// holds an item keeps the carrier as it was.
			if (!__instance.isServer || !__instance.TryGetComponent(out CoffeeCarrier user)
				|| !user.Held || user.Slot != __0 || __0 < 0 || __0 >= slots.Count
				|| slots[__0].itemType != ItemType.None) return;
			if (__state && issued.TryGetValue(__instance, out var hashes))
				hashes.Remove(user.ParcelHash);
			user.Set(CoffeeSurprise.Change.Empty, 0);
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "UserCode_CmdSpawnLandmine__Vector3__Quaternion__Vector3__Vector3__LandmineArmType__ItemUseId__UInt64__NetworkConnectionToClient")]
	static class Use {
		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
			foreach (var instruction in code) {
				if (instruction.operand is System.Reflection.MethodInfo method && method.Name == nameof(CourseManager.ServerSpawnLandmine)) {
					// Argument 0 is the inventory and the command's parameters follow, so index 7
					// is the UInt64 hash; the other arguments are already on the stack for the
					// replaced call.
					yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)7); // validation hash
					yield return CodeInstruction.Call(typeof(Use), nameof(Spawn));
				} else yield return instruction;
			}
		}

		static void Spawn(Vector3 point, Quaternion rotation, Vector3 velocity, Vector3 spin,
			LandmineArmType arm, ItemUseId id, PlayerInventory inv, ulong hash) {
			// Only an issued hash turns this landmine into a parcel, and each hash is spent once.
			if (!issued.TryGetValue(inv, out var hashes) || !hashes.TryGetValue(hash, out var kind)) {
				CourseManager.ServerSpawnLandmine(point, rotation, velocity, spin, arm, id, inv);
				return;
			}
			// Removing the hash before spawning means a repeated command with the same hash spawns
			// an ordinary landmine.
			hashes.Remove(hash);
			// The player is passed only for ThrowOnly; the parcel spawns at scale 1.
			CoffeeSurprise.Spawn(point, velocity, arm == LandmineArmType.ThrowOnly ? inv.PlayerInfo : null, kind, 1);
			if (inv.TryGetComponent(out CoffeeCarrier user) && user.Held && user.ParcelHash == hash)
				user.Set(CoffeeSurprise.Change.Empty, 0);
		}
	}

	// A dropped parcel spawns its Coffee Surprise instead of the item.
	[HarmonyPatch(typeof(PlayerInventory), "UserCode_CmdDropItemAt__Int32__Vector3__Vector3__ItemUseId")]
	static class Drop {
		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator generator) {
			var marked = generator.DeclareLocal(typeof(ParcelKind));
			// Read the slot's parcel kind before this command changes the slot.
			yield return new CodeInstruction(OpCodes.Ldarg_0);
			yield return new CodeInstruction(OpCodes.Ldarg_1);
			yield return CodeInstruction.Call(typeof(CoffeeInventory), nameof(KindInSlot));
			yield return new CodeInstruction(OpCodes.Stloc, marked);
			foreach (var instruction in code) {
				if (instruction.operand is System.Reflection.MethodInfo method && method.Name == nameof(CourseManager.ServerSpawnItem)) {
					yield return new CodeInstruction(OpCodes.Ldloc, marked);
					// Place receives the original spawn arguments plus the stored kind.
					yield return CodeInstruction.Call(typeof(Drop), nameof(Place));
				} else yield return instruction;
			}
		}

		static void Place(ItemType type, int uses, Vector3 point, Quaternion rotation, Vector3 velocity, Vector3 spin,
			ItemUseId id, PlayerInventory inv, ParcelKind kind) {
			if (kind != ParcelKind.None) {
				// Unlike the use path, a dropped parcel takes the dropping player's character
				// scale.
				CoffeeSurprise.Spawn(point, velocity, null, kind, inv.PlayerInfo.Movement.GetEffectiveCharacterScale());
				return;
			}
			CourseManager.ServerSpawnItem(type, uses, point, rotation, velocity, spin, id, inv);
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "GetIconForSlot")]
	static class Icon {
		static void Postfix(PlayerInventory __instance, int __0, ref Sprite __result) {
			if (!__instance.TryGetComponent(out CoffeeCarrier user) || !user.Held || user.Slot != __0) return;
			// Built on the first request and cached in the static field for every later call.
			if (icon == null) {
				// The parcel icon is drawn once, locally.
				var texture = new Texture2D(48, 48, TextureFormat.RGBA32, false);
				var pixels = new Color32[48 * 48];
				for (int y = 0; y < 48; y++)
					for (int x = 0; x < 48; x++) {
						// Three stacked ellipses, d = 2 first, so the top layer wins. Centres and
						// radii: d = 0 at (23,13) with 20×8, d = 1 at (24,21) with 15×7, d = 2 at
						// (25,29) with 10×6. Pixels outside them stay transparent.
						for (int d = 2; d >= 0; d--) {
							float dx = (x - 23f - d) / (20f - d * 5f);
							float dy = (y - 13f - d * 8f) / (8f - d);
							if (dx * dx + dy * dy > 1) continue;
							// Shading rises with height and falls to the right: at an ellipse
							// centre t is .55, and at its top edge t is .85.
							pixels[y * 48 + x] = Color.Lerp(new Color(.29f, .13f, .06f), new Color(.65f, .36f, .15f),
								Mathf.Clamp01(.55f + dy * .3f - dx * .25f));
							break;
						}
					}
				texture.SetPixels32(pixels);
				// No mipmaps, and the CPU-side pixel copy is released once uploaded.
				texture.Apply(false, true);
				icon = Sprite.Create(texture, new Rect(0, 0, 48, 48), new Vector2(.5f, .5f));
				icon.name = "Coffee Surprise";
			}
			__result = icon;
		}
	}
}
