// Stand-in for the game: Hotkeys, the HUD strip that shows the local player's inventory slot icons.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Hotkeys : SingletonBehaviour<Hotkeys>
{
    readonly List<Image> slotIcons = new List<Image>();

    public static void UpdatePlayerInventoryIcon(int slot)
    {
        if (!HasInstance || slot < 0 || GameManager.LocalPlayerInfo == null) return;
        List<Image> icons = Instance.slotIcons;
        while (icons.Count <= slot)
        {
            GameObject icon = new GameObject("Slot " + icons.Count, typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(Instance.transform, false);
            icons.Add(icon.GetComponent<Image>());
        }
        icons[slot].sprite = GameManager.LocalPlayerInfo.Inventory.GetIconForSlot(slot);
    }
}
