/*
 * Remembers, per player inventory on the server, the last item each player successfully spent so
 * that it can be put back on the ground. Issue maps each granted use-validation hash to its item
 * type, Retire forgets the hashes of removed items, and Spend turns a successful consume of a
 * mapped hash into the bag's latest record. A shared match counter is bumped at course start and
 * stop and voids every older record. HasHistory and Drop only read records stamped with the
 * current value.
 */
using System.Collections.Generic;
using HarmonyLib;

/// <summary>Treat server item refunds as still part of this round.</summary>
internal static class LostItems
{
    private sealed class Bag
    {
        internal ulong Match;
        internal ItemType Last;
        internal bool Strong;
        internal ParcelKind Parcel;
        internal readonly Dictionary<ulong, ItemType> Issued = new();
    }

    /// <summary>
    /// Weak keys let a bag disappear with its inventory instead of keeping that inventory alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlayerInventory, Bag> bags = new();
    private static ulong match;

    /// <summary>Install pickup and use tracking.</summary>
    internal static void Install(Harmony h)
    {
        h.PatchAll(typeof(Issue));
        h.PatchAll(typeof(Retire));
        h.PatchAll(typeof(Spend));
        h.PatchAll(typeof(CourseStart));
        h.PatchAll(typeof(CourseStop));
    }

    /// <summary>Close the previous round's refund window.</summary>
    internal static void Clear() { ++match; }

    /// <summary>Whether any player still has a live refund source.</summary>
    internal static bool HasHistory()
    {
        foreach (var p in EventWorld.Players())
            if (bags.TryGetValue(p.Inventory, out var b) && b.Match == match && b.Last != 0) return true;
        return false;
    }

    /// <summary>Drop every player's last modded item.</summary>
    internal static void Drop()
    {
        foreach (var p in EventWorld.Players())
            if (bags.TryGetValue(p.Inventory, out var b) && b.Match == match && b.Last != 0 &&
                GameManager.AllItems.TryGetItemData(b.Last, out var item) && item.Prefab)
            {
                // The spawn point is on the ground 0.9 units ahead of the player, along the way
                // the player faces.
                var at = HostItemDrop.Ground(p.transform.position + p.transform.forward * 0.9f);
                // A spent coffee parcel comes back as a surprise of the same kind, with no
                // velocity, rather than as the item itself.
                if (b.Parcel != 0)
                {
                    CoffeeSurprise.Spawn(at, UnityEngine.Vector3.zero, null, b.Parcel);
                    continue;
                }
                // Only the elephant gun takes its use count from the variant; every other item drops
                // with one use.
                int uses = item.Type == ItemType.ElephantGun ? ItemVariants.NewUses(item, b.Strong) : 1;
                ItemVariants.Carry<PhysicalItem>(b.Strong, () =>
                    HostItemDrop.Spawn(item, at, p.transform.rotation * item.DroppedLocalRotation,
                        UnityEngine.Vector3.zero, true, false, uses));
            }
    }

    [HarmonyPatch(typeof(CourseManager), "OnStartServer")]
    private static class CourseStart
    {
        private static void Prefix() { Clear(); }
    }

    [HarmonyPatch(typeof(CourseManager), "OnStopServer")]
    private static class CourseStop
    {
        private static void Prefix() { Clear(); }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerAddValidItemUsesForSlot")]
    private static class Issue
    {
        private static void Postfix(PlayerInventory __instance, InventorySlot __0)
        {
            var b = bags.GetOrCreateValue(__instance);
            // Stores one hash per remaining use, counted from 1: a slot with 3 uses stores the
            // hashes for 1, 2 and 3, all mapped to its type, and a slot with no uses stores none.
            for (int i = 1; i <= __0.remainingUses; ++i) b.Issued[__0.GetUsageValidationHash(i)] = __0.itemType;
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerRemoveValidItemUsesForSlot")]
    private static class Retire
    {
        // Unused hashes die with a removed or discarded item.
        private static void Postfix(PlayerInventory __instance, InventorySlot __0)
        {
            if (!bags.TryGetValue(__instance, out var b)) return;
            for (int i = 1; i <= __0.remainingUses; ++i) b.Issued.Remove(__0.GetUsageValidationHash(i));
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerValidateAndConsumeItemUse")]
    private static class Spend
    {
        // The server deletes the hash on consume, so remember modded types here.
        private static void Postfix(PlayerInventory __instance, ulong __0, bool __result)
        {
            // Only successful consumes of a hash that Issue recorded change the bag; failed or
            // unknown hashes leave it as it was.
            if (!__result || !bags.TryGetValue(__instance, out var b) || !b.Issued.TryGetValue(__0, out var t)) return;
            b.Issued.Remove(__0);
            // Stamping the current counter makes this record visible to HasHistory and Drop until
            // the next Clear.
            b.Match = match;
            b.Last = t;
            // Strong is set only for item types in a variant group for which ItemVariants.For
            // returns true on this inventory.
            b.Strong = ItemVariants.Groups.TryGetValue(t, out var key) && ItemVariants.For(__instance, key);
            b.Parcel = CoffeeInventory.KindForUse(__instance, __0);
        }
    }
}
