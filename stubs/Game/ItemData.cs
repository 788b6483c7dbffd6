// Stand-in for the game: ItemData (one item's catalogue entry), ItemCollection (the catalogue) and ItemPool (spawn weights).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemData : ScriptableObject
{
    public ItemType Type;
    public GameObject Prefab;
    public int MaxUses = 1;
    public Quaternion DroppedLocalRotation = Quaternion.identity;
}

public class ItemCollection : ScriptableObject
{
    public List<ItemData> items = new List<ItemData>();

    public bool TryGetItemData(ItemType type, out ItemData data)
    {
        foreach (ItemData item in items)
            if (item != null && item.Type == type) { data = item; return true; }
        data = null;
        return false;
    }
}

[Serializable]
public class ItemPool
{
    [Serializable]
    public struct ItemSpawnChance
    {
        public ItemType item;
        public float spawnChanceWeight;
    }

    public List<ItemSpawnChance> SpawnChances = new List<ItemSpawnChance>();
}
