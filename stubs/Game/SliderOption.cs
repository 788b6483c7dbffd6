// Stand-in for the game: SliderOption, a labelled slider row in the match-setup rules menu.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class SliderOption : MonoBehaviour
{
    public Slider Slider;
    public TextMeshProUGUI label;
    private TextMeshProUGUI nameLabel;
    private Action onChanged;

    public float value => Slider.value;

    private void Awake()
    {
        if (Slider == null) Build();
        Slider.onValueChanged.AddListener(_ => onChanged?.Invoke());
    }

    // A named UI child of a rules-menu row (shared with DropdownOption).
    internal static RectTransform Child(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private void Build()
    {
        Child(transform, "Label Background");
        nameLabel = Child(transform, "Name").gameObject.AddComponent<TextMeshProUGUI>();
        nameLabel.text = name;
        RectTransform whole = Child(transform, "Slider Area");
        RectTransform slot = Child(whole, "Slider");
        Child(Child(slot, "Background"), "Graphic").gameObject.AddComponent<Image>();
        RectTransform handle = Child(Child(slot, "Handle Slide Area"), "Handle");
        Child(handle, "Graphic").gameObject.AddComponent<Image>();
        Slider = slot.gameObject.AddComponent<Slider>();
        Slider.handleRect = handle;
        label = Child(transform, "Value").gameObject.AddComponent<TextMeshProUGUI>();
    }

    public void SetLimits(float min, float max)
    {
        Slider.minValue = min;
        Slider.maxValue = max;
    }

    public void SetValue(float newValue) => Slider.value = newValue;

    public void SetValueText(string text) => label.text = text;
}
