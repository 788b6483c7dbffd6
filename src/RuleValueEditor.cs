/*
 * Lets the host type an exact value for a slider rule by clicking its label. A click lays a text
 * field over the label, pre-filled with the slider value times the display multiplier. Ending the
 * edit parses the text, divides it back and clamps it to the slider range. Bind must run first,
 * and the field closes on disable.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal sealed class RuleValueEditor : MonoBehaviour, IPointerClickHandler
{
    private MatchSetupRules menu;
    private SliderOption option;
    private float displayMultiplier;
    private TMP_InputField input;

    internal void Bind(MatchSetupRules owner, SliderOption slider, float multiplier)
    {
        menu=owner;
        option=slider;
        displayMultiplier=multiplier;
        // Lets the label receive the clicks that open the editor.
        option.label.raycastTarget=true;
    }

    /// <summary>
    /// False for missing or destroyed references; a non-positive multiplier also blocks editing,
    /// since Finish divides by it.
    /// </summary>
    private bool CanEdit => menu&&menu.isServer&&option&&option.Slider.isActiveAndEnabled&&
        option.Slider.IsInteractable()&&displayMultiplier>0f;

    public void OnPointerClick(PointerEventData pointer)
    {
        // Only a left click opens a field, and only when none is open.
        if (pointer.button!=PointerEventData.InputButton.Left||!CanEdit||input)
            return;

        TextMeshProUGUI label=option.label;
        var field=new GameObject("Edit rule value", typeof(RectTransform), typeof(Image));
        // The field stays inactive until the input component is configured.
        field.SetActive(false);
        var rect=(RectTransform)field.transform;
        Fill(rect, label.rectTransform);
        Image background=field.GetComponent<Image>();
        background.color=new Color(0.98f, 0.96f, 0.89f);

        var text=new GameObject("Number", typeof(RectTransform), typeof(TextMeshProUGUI))
            .GetComponent<TextMeshProUGUI>();
        Fill(text.rectTransform, rect);
        text.font=label.font;
        text.fontSize=label.fontSize;
        text.fontSizeMin=Mathf.Min(10f, label.fontSize);
        text.fontSizeMax=label.fontSize;
        text.enableAutoSizing=true;
        text.alignment=TextAlignmentOptions.MidlineRight;
        text.color=Color.black;
        text.raycastTarget=false;

        input=field.AddComponent<TMP_InputField>();
        input.targetGraphic=background;
        input.textViewport=rect;
        input.textComponent=text;
        input.lineType=TMP_InputField.LineType.SingleLine;
        input.characterLimit=32;
        input.onFocusSelectAll=true;
        // Shows up to six decimals in the current culture, e.g. 0.25 × 100 shows 25.
        input.SetTextWithoutNotify((option.value*displayMultiplier).ToString("0.######",
            CultureInfo.CurrentCulture));
        input.onEndEdit.AddListener(Finish);
        field.SetActive(true);
        input.Select();
        input.ActivateInputField();
        pointer.Use();
    }

    private static void Fill(RectTransform rect, RectTransform parent)
    {
        rect.SetParent(parent, false);
        rect.anchorMin=Vector2.zero;
        rect.anchorMax=Vector2.one;
        rect.offsetMin=rect.offsetMax=Vector2.zero;
    }

    private void Finish(string entry)
    {
        if (!input)
            return;
        // Cancel state and permission are read before Close destroys the field.
        bool saveable=!input.wasCanceled&&isActiveAndEnabled&&CanEdit;
        Close();
        if (!saveable)
            return;

        // A trailing percent sign is dropped and a comma read as the decimal point, so '12,5 %'
        // parses as 12.5; thousands separators, exponents, NaN and infinity are rejected.
        if (!float.TryParse(entry.Trim().TrimEnd('%').TrimEnd().Replace(',', '.'),
            NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out float displayed)||float.IsNaN(displayed)||
            float.IsInfinity(displayed))
            return;
        // With multiplier 100, 12.5 stores 0.125, clamped to the slider's limits.
        option.SetValue(Mathf.Clamp(displayed/displayMultiplier, option.Slider.minValue,
            option.Slider.maxValue));
    }

    private void OnDisable()
    {
        Close();
    }

    private void Close()
    {
        if (!input)
            return;
        TMP_InputField field=input;
        // Clearing input first makes any Finish raised during teardown return at once.
        input=null;
        field.onEndEdit.RemoveListener(Finish);
        Destroy(field.gameObject);
    }
}
