// Stand-in for the game: Equipment (a held model such as a club), EquipmentType and EquipmentSwitcher (shows the equipment a hand holds). Watermelon and Landmine name the one held-mine value.
using UnityEngine;

public enum EquipmentType { None, GOLF_CLUB, GOLF_CLUB_DRIVER, EatInJumboBurger, Landmine, Watermelon = Landmine }

public class Equipment : MonoBehaviour
{
    [SerializeField] EquipmentType type;
    public EquipmentType Type { get => type; set => type = value; }

    void Awake() { }
}

public class EquipmentSwitcher : MonoBehaviour
{
    PlayerInfo owner;
    public Equipment CurrentEquipment { get; private set; }
    public EquipmentType CurrentType { get; private set; }

    public void Initialize(PlayerInfo player) => owner = player;

    public void SetEquipment(EquipmentType type)
    {
        CurrentType = type;
        CurrentEquipment = null;
        foreach (Equipment equipment in GetComponentsInChildren<Equipment>(true))
        {
            bool active = type != EquipmentType.None && equipment.Type == type;
            equipment.gameObject.SetActive(active);
            if (active) CurrentEquipment = equipment;
        }
    }
}
