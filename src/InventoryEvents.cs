/*
 * Pass moves the held items of players among themselves. It snapshots one slot per player, then
 * matches givers to receivers with augmenting paths. It removes every outgoing item before filling
 * any receiver, so a player can both give and receive in the same pass. CanPass tells whether a
 * pass is worth attempting. Reroll swaps each occupied slot for a random item of a different type.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static partial class InventoryEvents
{
    /// <summary>
    /// A slot counts only when it has a type and at least one remaining use.
    /// </summary>
    private static bool Occupied(InventorySlot slot)
    { return slot.itemType != ItemType.None && slot.remainingUses > 0; }

    internal static bool CanPass(List<PlayerInfo> players)
    {
        // At least two players must be able to take part, each either holding items or having a
        // free slot, and at least one must hold something.
        if (players.Count(p =>
            p.Inventory != null &&
            (HasItems(p.Inventory) || p.Inventory.HasSpaceForItem(out int _))) < 2)
            return false;
        return players.Any(p => HasItems(p.Inventory));
    }

    private sealed class Bag
    {
        internal PlayerInfo Player;
        internal int Index;
        internal InventorySlot Outgoing;
        internal bool Strong;
        internal ParcelKind Parcel;
        internal PlayerInventory Inventory { get { return Player.Inventory; } }
        internal bool Gives { get { return Outgoing.itemType != ItemType.None && Outgoing.remainingUses > 0; } }
        /// <summary>A parcel is not passed to a player without one who holds a carrier.</summary>
        internal bool Accepts(Bag giver)
        {
            // A receiver is refused only when the giver sends a parcel, the receiver holds none,
            // and the receiver has a CoffeeCarrier that is held.
            return giver.Parcel == ParcelKind.None || Parcel != ParcelKind.None ||
                !Inventory.TryGetComponent<CoffeeCarrier>(out CoffeeCarrier carrier) || !carrier.Held;
        }
    }

    private static Bag Snapshot(PlayerInfo player)
    {
        PlayerInventory inventory = player.Inventory;
        if (inventory == null) return null;
        SyncList<InventorySlot> slots = EventAmmo.Slots(inventory);
        // The local player's own equipped index is used; other players use the networked one.
        int index = player.isLocalPlayer ? inventory.EquippedItemIndex : player.NetworkedEquippedItemIndex;
        // If the equipped slot is empty or out of range, a random occupied slot is chosen instead.
        // A player with no items gets an empty bag aimed at a free slot. A player with no free
        // slot returns null and takes no part.
        if (index < 0 || index >= slots.Count || !Occupied(slots[index]))
        {
            List<int> carried = Enumerable.Range(0, slots.Count).Where(i => Occupied(slots[i])).ToList();
            if (carried.Count == 0)
            {
                if (!inventory.HasSpaceForItem(out index)) return null;
                return new Bag { Player = player, Index = index, Outgoing = InventorySlot.Empty };
            }
            index = carried[UnityEngine.Random.Range(0, carried.Count)];
        }
        return new Bag
        {
            Player = player,
            Index = index,
            Outgoing = slots[index],
            Strong = ItemVariants.At(inventory, index),
            Parcel = CoffeeInventory.KindInSlot(inventory, index)
        };
    }

    /// <summary>
    /// Finds an augmenting path. When a receiver already has a giver, the search tries to move that
    /// giver elsewhere. For example, if A holds X and B accepts only X, the search moves A to Y and
    /// gives X to B. The visited set stops cycles. A false result leaves incoming unchanged.
    /// </summary>
    private static bool Assign(Bag giver, List<Bag> receivers, Dictionary<Bag, Bag> incoming, HashSet<Bag> visited, bool allowSelf)
    {
        foreach (Bag receiver in receivers)
        {
            if (receiver == giver && !allowSelf)
                continue;
            if (!receiver.Accepts(giver) || !visited.Add(receiver))
                continue;
            if (!incoming.TryGetValue(receiver, out Bag existing) || Assign(existing, receivers, incoming, visited, allowSelf))
            {
                incoming[receiver] = giver;
                return true;
            }
        }
        return false;
    }

    internal static void Pass(List<PlayerInfo> players)
    {
        // The random order varies the outcome between passes when several matchings exist.
        List<Bag> before = players.Select(Snapshot).Where(b => b != null).OrderBy(_ => UnityEngine.Random.value).ToList();
        List<Bag> givers = before.Where(b => b.Gives).ToList();
        // Players with nothing to give come first as receivers.
        List<Bag> receivers = before.OrderBy(b => b.Gives).ToList();
        Dictionary<Bag, Bag> incoming = new();
        foreach (Bag giver in givers)
        {
            // Prefer somebody else; fall back to keeping the item, and
            // cancel the whole pass if neither works.
            if (!Assign(giver, receivers, incoming, new HashSet<Bag>(), false) &&
                !Assign(giver, receivers, incoming, new HashSet<Bag>(), true))
                return;
        }
        // Players who keep their own item need no move.
        List<KeyValuePair<Bag, Bag>> moves = incoming.Where(pair => pair.Value != pair.Key).ToList();
        // Every donor slot is emptied first, so a receiver's slot is free before it is filled.
        // Each donor's item was already copied into Outgoing at snapshot time.
        foreach (KeyValuePair<Bag, Bag> move in moves)
            CoffeeInventory.Remove(move.Value.Inventory, move.Value.Index, false, false);
        foreach (KeyValuePair<Bag, Bag> move in moves)
        {
            Bag donor = move.Value;
            Bag receiver = move.Key;
            // The fill runs inside Carry with the donor's Strong flag, and the slot it returns is
            // used to mark a parcel.
            InventorySlot fill = ItemVariants.Carry(donor.Strong, () =>
                EventAmmo.FillSlot(receiver.Inventory, receiver.Index, donor.Outgoing.itemType, donor.Outgoing.remainingUses));
            if (donor.Parcel != ParcelKind.None)
                CoffeeInventory.Mark(receiver.Inventory, CoffeeSurprise.Carrier(receiver.Player), receiver.Index, fill, donor.Parcel);
        }
    }

    internal static void Reroll(IEnumerable<PlayerInfo> players)
    {
        // The catalogue is fetched once and shared across all players and slots.
        List<ItemData> catalogue = HostItemDrop.Different(int.MaxValue);
        foreach (PlayerInfo player in players)
        {
            PlayerInventory inventory = player.Inventory;
            if (inventory == null) continue;
            SyncList<InventorySlot> slots = EventAmmo.Slots(inventory);
            for (int i = 0; i < slots.Count; i++)
            {
                InventorySlot old = slots[i];
                if (!Occupied(old)) continue;
                // The current type is excluded so each reroll changes the item; a slot with no
                // alternative is left alone.
                List<ItemData> stock = catalogue.FindAll(g => g.Type != old.itemType);
                if (stock.Count == 0) continue;
                ItemData item = stock[UnityEngine.Random.Range(0, stock.Count)];
                CoffeeInventory.Remove(inventory, i, false, false);
                // The strong roll is made for the new type and also decides the uses given to the
                // refilled slot.
                bool strong = ItemVariants.Roll(item.Type, player);
                ItemVariants.Carry(strong, () =>
                    EventAmmo.FillSlot(inventory, i, item.Type, ItemVariants.NewUses(item, strong)));
            }
        }
    }
}
