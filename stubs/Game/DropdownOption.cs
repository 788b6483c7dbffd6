// Stand-in for the game: DropdownOption, a labelled On/Off dropdown row in the match-setup rules menu.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class DropdownOption : MonoBehaviour
{
    public TMP_Dropdown Dropdown;
    TextMeshProUGUI nameLabel;

    public Selectable Selectable => Dropdown;
    public TMP_Text captionText => Dropdown.captionText;
    public bool Interactable { get => Dropdown.interactable; set => Dropdown.interactable = value; }

    void Awake()
    {
        if (Dropdown == null) Build();
    }

    void Build()
    {
        SliderOption.Child(transform, "Label Background");
        nameLabel = SliderOption.Child(transform, "Name").gameObject.AddComponent<TextMeshProUGUI>();
        nameLabel.text = name;
        RectTransform box = SliderOption.Child(SliderOption.Child(transform, "Dropdown Area"), "Dropdown");
        box.gameObject.AddComponent<Image>();
        TextMeshProUGUI caption = SliderOption.Child(SliderOption.Child(box, "Caption Area"), "Caption").gameObject.AddComponent<TextMeshProUGUI>();
        SliderOption.Child(box, "Arrow");
        Dropdown = box.gameObject.AddComponent<TMP_Dropdown>();
        Dropdown.captionText = caption;
        Dropdown.options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("On"), new TMP_Dropdown.OptionData("Off") };
        Dropdown.onValueChanged.AddListener(ShowCaption);
        ShowCaption(Dropdown.value);
    }

    void ShowCaption(int index)
    {
        if (Dropdown.captionText != null && index >= 0 && index < Dropdown.options.Count) Dropdown.captionText.text = Dropdown.options[index].text;
    }

    public void SetValue(int index)
    {
        Dropdown.value = index;
        ShowCaption(index);
    }
}
