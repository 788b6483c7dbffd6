using System.Linq;

internal static partial class InventoryEvents
{
    /// <summary>A missing inventory holds nothing.</summary>
    internal static bool HasItems(PlayerInventory inventory)
    { return inventory != null && EventAmmo.Slots(inventory).Any(Occupied); }
}
