// Stand-in for the game: ServerPersistentCourseData (inventories kept across holes on the server), SwingHittableSettings, SecondaryOutOfBoundsHazard.
using System.Collections.Generic;
using UnityEngine;

public class ServerPersistentCourseData : SingletonBehaviour<ServerPersistentCourseData>
{
    private readonly Dictionary<ulong, InventorySlot[]> playerInventories = new Dictionary<ulong, InventorySlot[]>();

    public static bool TryGetPlayerInventory(ulong playerGuid, out InventorySlot[] inventory)
    {
        inventory = null;
        return HasInstance && Instance.playerInventories.TryGetValue(playerGuid, out inventory);
    }

    public static void ServerWritePlayerInventories()
    {
        if (HasInstance) Instance.WritePlayerInventories();
    }

    private void WritePlayerInventories()
    {
        foreach (PlayerInfo player in PlayerInfo.playerInfoPerPlayerGuid.Values)
            if (player != null && player.PlayerId != null && player.Inventory != null) UpdatePlayerInventory(player.PlayerId.Guid, player.Inventory);
    }

    public void UpdatePlayerInventory(ulong playerGuid, PlayerInventory inventory)
    {
        InventorySlot[] slots = new InventorySlot[inventory.Slots.Count];
        for (int i = 0; i < slots.Length; i++) slots[i] = inventory.Slots[i];
        playerInventories[playerGuid] = slots;
    }
}

public class SwingHittableSettings : ScriptableObject
{
    public float MinPowerSwingHitSpeed { get; set; } = 5f;
    public float MaxPowerSwingHitSpeed { get; set; } = 40f;
    public float MinPowerPuttHitSpeed { get; set; } = 1f;
    public float MaxPowerPuttHitSpeed { get; set; } = 12f;
    public float MinPowerRocketDriverSwingHitSpeed { get; set; } = 10f;
    public float MaxPowerRocketDriverSwingHitSpeed { get; set; } = 70f;
    public float MinPowerRocketDriverPuttHitSpeed { get; set; } = 2f;
    public float MaxPowerRocketDriverPuttHitSpeed { get; set; } = 20f;
    public float ProjectileMinHitCollisionSpeed { get; set; } = 2f;
    public float ProjectileMaxHitCollisionSpeed { get; set; } = 20f;
}

public class SecondaryOutOfBoundsHazard : MonoBehaviour
{
}
