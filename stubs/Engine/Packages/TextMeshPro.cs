// Stand-in for TextMesh Pro (TMPro): text components, input field, font asset and enums (values held, nothing drawn).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static int ID_OutlineWidth => Shader.PropertyToID("_OutlineWidth");
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        // As in TMP, a text without a font uses the default font asset (TMP Settings) and that font's material.
        static TMP_FontAsset defaultFont;
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial;
        public TMP_FontAsset font { get => m_fontAsset ??= DefaultFont; set => m_fontAsset = value; }
        public Material fontSharedMaterial { get => m_sharedMaterial ?? font?.material; set => m_sharedMaterial = value; }
        static TMP_FontAsset DefaultFont
        {
            get
            {
                if (defaultFont != null) return defaultFont;
                defaultFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
                defaultFont.name = "LiberationSans SDF";
                defaultFont.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                return defaultFont;
            }
        }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }

        // Formats like TMP: {0} or {0:0.0} style placeholders filled with the argument.
        public void SetText(string sourceText, float arg0) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, sourceText, arg0);

        string Visible => richText ? System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]*>", "") : m_text;
        // Measured with a fixed advance of half the font size per character and 1.2 lines per size.
        public float preferredWidth => Visible.Length * fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.55f : 0.5f);
        public float preferredHeight => fontSize * 1.2f * Visible.Split('\n').Length;
        float ILayoutElement.minWidth => 0f;
        float ILayoutElement.flexibleWidth => -1f;
        float ILayoutElement.minHeight => 0f;
        float ILayoutElement.flexibleHeight => -1f;
        int ILayoutElement.layoutPriority => 0;
        void ILayoutElement.CalculateLayoutInputHorizontal() { }
        void ILayoutElement.CalculateLayoutInputVertical() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class SubmitEvent : UnityEvent<string> { }
        string current = "";
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool wasCanceled { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public string text { get => current; set => SetTextWithoutNotify(value); }
        public void SetTextWithoutNotify(string input)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            current = input;
            if (textComponent != null) textComponent.text = input;
        }
        public void ActivateInputField() => isFocused = true;
        // Ends editing as the user would (Enter, or Escape when canceled) and raises onEndEdit.
        public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(current); }
    }
}

namespace TMPro
{
    using System.Collections.Generic;

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
            public OptionData(string text) { this.text = text; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        int current;
        public TMP_Text captionText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        // The option list is open between Show and Hide (a driver picks an option by Show, value = i, Hide).
        public bool IsExpanded { get; private set; }
        public void Show() => IsExpanded = true;
        public void Hide() => IsExpanded = false;
        // Setting the value shows the chosen option in the caption and notifies listeners when it changed.
        public int value
        {
            get => current;
            set
            {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                bool changed = v != current;
                current = v;
                if (captionText != null && v < options.Count) captionText.text = options[v].text;
                if (changed) onValueChanged.Invoke(v);
            }
        }
    }
}
