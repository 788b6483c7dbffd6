// Stand-in for the game: pooled HUD entry managers (text popups, timer bars, worldspace icons, radial menu, voice chat indicators).
using System.Collections.Generic;
using UnityEngine;

public class TextPopupUi : MonoBehaviour
{
    public string Text;
}

public class TextPopupManager : SingletonBehaviour<TextPopupManager>
{
    private TextPopupUi popupPrefab;
    private readonly List<TextPopupUi> popups = new List<TextPopupUi>();

    public static TextPopupUi GetUnusedPopup() => HasInstance ? Instance.GetUnusedPopupInternal() : null;

    private TextPopupUi GetUnusedPopupInternal()
    {
        foreach (TextPopupUi popup in popups)
            if (popup != null && !popup.gameObject.activeSelf) { popup.gameObject.SetActive(true); return popup; }
        TextPopupUi created = popupPrefab != null ? Instantiate(popupPrefab, transform, false) : new GameObject("Popup").AddComponent<TextPopupUi>();
        popups.Add(created);
        return created;
    }
}
