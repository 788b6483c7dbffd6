// Stand-in for the game: RadialMenu and RadialMenuOptionUi (item wheel options with an arrow icon).
using System.Collections.Generic;
using UnityEngine;

public class RadialMenuOptionUi : MonoBehaviour
{
    private Transform arrow;
    public float Angle;

    private void UpdateIconPosition()
    {
        if (arrow == null) arrow = transform;
        arrow.rotation = Quaternion.Euler(0f, 0f, -Angle);
    }

    private void Update() => UpdateIconPosition();
}

public class RadialMenu : MonoBehaviour
{
    private RadialMenuOptionUi optionUiPrefab;
    private readonly List<RadialMenuOptionUi> options = new List<RadialMenuOptionUi>();

    private RadialMenuOptionUi GetUnusedOptionUiInternal()
    {
        foreach (RadialMenuOptionUi option in options)
            if (option != null && !option.gameObject.activeSelf) { option.gameObject.SetActive(true); return option; }
        RadialMenuOptionUi created = optionUiPrefab != null ? Instantiate(optionUiPrefab, transform, false) : new GameObject("Option").AddComponent<RadialMenuOptionUi>();
        options.Add(created);
        return created;
    }
}
