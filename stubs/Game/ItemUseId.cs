// Stand-in for the game: ItemUseId, InventorySlot and ItemAimPoint (item use identity, slots, aim points).
using System;
using UnityEngine;

[Serializable]
public struct ItemUseId : IEquatable<ItemUseId>
{
    public ulong userGuid;
    public int useIndex;
    public ItemType itemType;
    public bool isInSpecialState;

    public static readonly ItemUseId Invalid = default;

    public ItemUseId(ulong userGuid, int useIndex, ItemType itemType, bool isInSpecialState = false)
    {
        this.userGuid = userGuid;
        this.useIndex = useIndex;
        this.itemType = itemType;
        this.isInSpecialState = isInSpecialState;
    }

    public bool IsValid() => itemType != ItemType.None;

    public bool Equals(ItemUseId other) => userGuid == other.userGuid && useIndex == other.useIndex && itemType == other.itemType && isInSpecialState == other.isInSpecialState;
    public override bool Equals(object obj) => obj is ItemUseId other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(userGuid, useIndex, itemType, isInSpecialState);
    public static bool operator ==(ItemUseId a, ItemUseId b) => a.Equals(b);
    public static bool operator !=(ItemUseId a, ItemUseId b) => !a.Equals(b);
}

[Serializable]
public struct InventorySlot : IEquatable<InventorySlot>
{
    static readonly System.Random seeds = new System.Random();

    public ItemType itemType;
    public int remainingUses;
    public int validationSeed;

    public static readonly InventorySlot Empty = default;

    public InventorySlot(ItemType itemType, int remainingUses)
    {
        this.itemType = itemType;
        this.remainingUses = remainingUses;
        lock (seeds) validationSeed = seeds.Next(1, int.MaxValue);
    }

    public ulong GetUsageValidationHash(int useIndex)
    {
        unchecked
        {
            ulong hash = 14695981039346656037UL;
            foreach (long part in new long[] { validationSeed, (long)itemType, useIndex })
                hash = (hash ^ (ulong)part) * 1099511628211UL;
            return hash;
        }
    }

    public bool Equals(InventorySlot other) => itemType == other.itemType && remainingUses == other.remainingUses && validationSeed == other.validationSeed;
    public override bool Equals(object obj) => obj is InventorySlot other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(itemType, remainingUses, validationSeed);
}

[Serializable]
public struct ItemAimPoint
{
    public Hittable hittable;
    public Vector3 localPoint;
    public Vector3 worldPoint;

    public Vector3 GetEffectiveWorldPoint() => hittable != null ? hittable.transform.TransformPoint(localPoint) : worldPoint;
}
