/*
 * Keeps spent magazines full on the server while the ammo chaos event is active. The Spend prefix
 * records a slot's item type, validation seed and remaining uses the first time that slot is
 * decremented. When that slot is then removed at zero uses, the Empty prefix has Replace issue a
 * fresh magazine with the recorded capacity instead. End walks every record, refills partly spent
 * magazines that still match, then clears all records. A remote client's removal command can
 * arrive after a refill, so the seed of each refill is kept per slot and GuestFinishedUse drops
 * that one stale command.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

// Event-owned magazines. While the ammo event runs, the server remembers what
// each used slot held when first spent, refills it once it runs dry, and tops
// up every partly spent magazine when the event ends.
internal static class EventAmmo
{
    /// <summary>
    /// Snapshot of one slot taken at its first spend. Replace overwrites Seed, so the record
    /// follows each refill of the same slot.
    /// </summary>
    private sealed class Magazine
    {
        public ItemType Type;
        public int Seed, Capacity;
        public ParcelKind Parcel;
        /// <summary>
        /// A slot counts as the same magazine only while both its item type and validation seed are
        /// unchanged, so swapped or re-picked items stop matching.
        /// </summary>
        public bool Matches(InventorySlot slot)
        {
            return slot.itemType == Type && slot.validationSeed == Seed;
        }
    }

    /// <summary>
    /// For each inventory, the magazine recorded at each slot index. Spend fills it, Empty and End
    /// read it, and only End empties it.
    /// </summary>
    private static readonly Dictionary<PlayerInventory,
        Dictionary<int, Magazine>> tracked = new Dictionary<PlayerInventory,
            Dictionary<int, Magazine>>();

    // A remote player's Remove Command can arrive after its empty slot was already refilled.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlayerInventory, Dictionary<int, int>> expiredRefills = new System.Runtime.CompilerServices.ConditionalWeakTable<PlayerInventory, Dictionary<int, int>>();

    /// <summary>
    /// Accessor for the inventory's private slots list, shared with other classes through internal
    /// visibility.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerInventory, SyncList<InventorySlot>> Slots =
        AccessTools.FieldRefAccess<PlayerInventory,
            SyncList<InventorySlot>>("slots");
    /// <summary>
    /// Delegate bound by reflection to the private inventory method named in the string. Replace
    /// calls Retire on the old slot before calling Issue on the new one.
    /// </summary>
    private static readonly Action<PlayerInventory, InventorySlot> Issue =
        AccessTools.MethodDelegate<Action<PlayerInventory, InventorySlot>>(
            AccessTools.Method(typeof(PlayerInventory),
                "ServerAddValidItemUsesForSlot"));
    private static readonly Action<PlayerInventory, InventorySlot> Retire =
        AccessTools.MethodDelegate<Action<PlayerInventory, InventorySlot>>(
            AccessTools.Method(typeof(PlayerInventory),
                "ServerRemoveValidItemUsesForSlot"));

    /// <summary>
    /// Patches the three nested prefix classes; nothing is intercepted until this runs.
    /// </summary>
    internal static void Install(Harmony h)
    {
        h.PatchAll(typeof(Spend));
        h.PatchAll(typeof(Empty));
        h.PatchAll(typeof(GuestFinishedUse));
    }

    private static void Replace(PlayerInventory inventory, int index,
        Magazine mag)
    {
        SyncList<InventorySlot> slots = Slots(inventory);
        InventorySlot replacement = new InventorySlot(mag.Type, mag.Capacity);
        // Read before Retire, while the old slot is still registered; Carry receives the result
        // while Issue runs for the new slot.
        bool strong = ItemVariants.Strong(inventory, slots[index]);
        Retire(inventory, slots[index]);
        ItemVariants.Carry(strong, () =>
        {
            Issue(inventory, replacement);
            return true;
        });
        // Recording the new seed keeps Matches true for the refilled slot, so a later empty or End
        // refills it again instead of ignoring it.
        mag.Seed = replacement.validationSeed;
        slots[index] = replacement;
        // A magazine that carries a parcel also has its parcel refilled at the same index.
        if (mag.Parcel != ParcelKind.None)
        {
            CoffeeInventory.RefillParcel(inventory, index, replacement,
                mag.Parcel);
        }
    }

    // For a remote player the late Remove Command of the old item is remembered, so it
    // does not remove the new one.
    internal static InventorySlot FillSlot(PlayerInventory inventory,
        int index, ItemType type, int uses)
    {
        // Unlike Replace, this retires nothing from the previous slot and touches no magazine
        // record.
        InventorySlot replacement = new InventorySlot(type, uses);
        Slots(inventory)[index] = replacement;
        Issue(inventory, replacement);
        if (!inventory.isLocalPlayer)
        {
            // Stored per slot index, replacing any earlier seed for that index, for
            // GuestFinishedUse to consume.
            expiredRefills.GetOrCreateValue(inventory)[index] =
                replacement.validationSeed;
        }
        return replacement;
    }

    // Exact seeds identify each magazine. Dropped or changed magazines are
    // left alone.
    internal static void End()
    {
        foreach (KeyValuePair<PlayerInventory, Dictionary<int, Magazine>>
            pair in tracked)
        {
            // Unity's null check also catches destroyed inventories; non-server inventories are
            // skipped.
            if (pair.Key == null || !pair.Key.isServer)
            {
                continue;
            }
            SyncList<InventorySlot> slots = Slots(pair.Key);
            foreach (KeyValuePair<int, Magazine> mag in pair.Value)
            {
                // A recorded index past the current list end is ignored rather than throwing.
                if (mag.Key >= slots.Count)
                {
                    continue;
                }
                InventorySlot slot = slots[mag.Key];
                // Example: with a capacity of 30, a slot with 12 left is refilled to 30; a slot
                // with 30 left, or with a different seed, is skipped.
                if (!mag.Value.Matches(slot)
                    || slot.remainingUses >= mag.Value.Capacity)
                {
                    continue;
                }
                // A parcel magazine is refilled only when CanRefillParcel allows it; otherwise it
                // keeps its partial count.
                if (mag.Value.Parcel == ParcelKind.None
                    || CoffeeInventory.CanRefillParcel(pair.Key, mag.Key,
                        mag.Value.Parcel))
                {
                    Replace(pair.Key, mag.Key, mag.Value);
                    // A remote player's Remove Command for the emptied magazine may still arrive.
                    if (slot.remainingUses == 0 && !pair.Key.isLocalPlayer)
                    {
                        expiredRefills.GetOrCreateValue(pair.Key)[mag.Key] =
                            mag.Value.Seed;
                    }
                }
            }
        }
        // Clearing after the loop also drops records for skipped or destroyed inventories, so the
        // next event starts with none.
        tracked.Clear();
    }

    // Ignores a remote player's late Remove Command for a slot that has
    // already been refilled (see End).
    [HarmonyPatch(typeof(PlayerInventory),
        "UserCode_CmdRemoveItemAt__Int32__Boolean")]
    private static class GuestFinishedUse
    {
        /// <summary>
        /// Only calls whose second argument is true are screened. Each remembered seed is used
        /// once, since it is removed before the check.
        /// </summary>
        private static bool Prefix(PlayerInventory __instance, int __0,
            bool __1)
        {
            if (!__1
                || !expiredRefills.TryGetValue(__instance, out Dictionary<int, int> expired)
                || !expired.TryGetValue(__0, out int seed))
            {
                return true;
            }
            expired.Remove(__0);
            SyncList<InventorySlot> slots = Slots(__instance);
            // Returning false skips the original removal. That happens only while the slot still
            // holds the refill with that seed and has uses left; otherwise the command runs
            // normally.
            return __0 < 0 || __0 >= slots.Count
                || slots[__0].validationSeed != seed
                || slots[__0].remainingUses <= 0;
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.DecrementUseFromSlotAt))]
    private static class Spend
    {
        private static void Prefix(PlayerInventory __instance, int __0)
        {
            // Records are made only on the server during the ammo event. Refilling in Empty and
            // End does not check whether the event is active.
            if (!__instance.isServer || !ChaosEvents.Active(ChaosEvent.Ammo))
            {
                return;
            }
            SyncList<InventorySlot> slots = Slots(__instance);
            if (__0 < 0 || __0 >= slots.Count)
            {
                return;
            }
            InventorySlot slot = slots[__0];
            // Empty or already spent slots are not recorded, so a magazine must still have uses to
            // gain a record.
            if (slot.itemType == ItemType.None || slot.remainingUses <= 0)
            {
                return;
            }
            Dictionary<int, Magazine> known;
            if (!tracked.TryGetValue(__instance, out known))
            {
                tracked.Add(__instance, known = new Dictionary<int, Magazine>());
            }
            Magazine mag;
            // A record is kept across spends of the same magazine. Because this prefix runs before
            // the decrement, Capacity is the count before the first spend: a slot with 8 uses
            // records 8, not 7.
            if (!known.TryGetValue(__0, out mag) || !mag.Matches(slot))
            {
                // A different item in the slot replaces the old record. Only the custom coffee
                // item captures a parcel kind.
                known[__0] = new Magazine
                {
                    Type = slot.itemType,
                    Seed = slot.validationSeed,
                    Capacity = slot.remainingUses,
                    Parcel = slot.itemType == CoffeeSurprise.CustomItem
                        ? CoffeeInventory.KindInSlot(__instance, __0)
                        : ParcelKind.None
                };
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.RemoveItemAt))]
    private static class Empty
    {
        private static bool Prefix(PlayerInventory __instance, int __0,
            bool __1)
        {
            Dictionary<int, Magazine> known;
            Magazine mag;
            // Passes through off the server, for calls whose second argument is true on a remote
            // player's inventory, and for slots with no record.
            if (!__instance.isServer
                || (__1 && !__instance.isLocalPlayer)
                || !tracked.TryGetValue(__instance, out known)
                || !known.TryGetValue(__0, out mag))
            {
                return true;
            }
            SyncList<InventorySlot> slots = Slots(__instance);
            // Removal goes ahead unless the slot still holds the recorded magazine at exactly zero
            // uses and, for a parcel magazine, the parcel can be refilled.
            if (__0 < 0 || __0 >= slots.Count || !mag.Matches(slots[__0])
                || slots[__0].remainingUses != 0
                || (mag.Parcel != ParcelKind.None
                    && !CoffeeInventory.CanRefillParcel(__instance, __0,
                        mag.Parcel)))
            {
                return true;
            }
            Replace(__instance, __0, mag);
            // Skipping the original keeps the item in its slot, now full again.
            return false;
        }
    }
}
