// Stand-in for UnityEngine IMGUI: GUI, GUIStyle, GUIContent, GUISkin, Event, Screen, with a per-frame record and a driver.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0 }
    public enum EventType { Repaint = 7 }

    public sealed class Event
    {
        /// <summary>
        /// The type is always Repaint; Unity also runs OnGUI for Layout and input events, with
        /// Event.current set to each.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type = EventType.Repaint;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState { public Color textColor = Color.black; }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment = TextAnchor.MiddleLeft;
        public TextClipping clipping;
        public bool wordWrap, richText = true;
        public RectOffset padding = new RectOffset();
        public Font font;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; font = other.font; fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public float fixedHeight;
        float Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
        float TextWidth(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
            return Mathf.Ceil(text.Length * Size * ((fontStyle & FontStyle.Bold) != 0 ? 0.55f : 0.5f));
        }
        // Text is measured with a fixed advance of half the font size per character (a bit more for bold) and lines 1.2 sizes tall.
        public Vector2 CalcSize(GUIContent content)
            => new Vector2(TextWidth(content) + padding.horizontal, fixedHeight > 0f ? fixedHeight : Mathf.Ceil(Size * 1.2f) + padding.vertical);
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float inner = Mathf.Max(1f, width - padding.horizontal);
            int lines = wordWrap ? Mathf.Max(1, Mathf.CeilToInt(TextWidth(content) / inner)) : 1;
            return lines * Mathf.Ceil(Size * 1.2f) + padding.vertical;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        static Vector2 offset;

        internal static void BeginFrame()
        {
            GUIDriver.frame.Clear();
            GUIDriver.active.Clear(); GUIDriver.active.AddRange(GUIDriver.queued); GUIDriver.queued.Clear();
            color = Color.white; enabled = true; matrix = Matrix4x4.identity; groups.Clear(); offset = Vector2.zero;
        }

        static void Record(string kind, string text, Rect rect, Texture texture = null, Color? tint = null)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(rect.xMin + offset.x, rect.yMin + offset.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(rect.xMax + offset.x, rect.yMax + offset.y, 0f));
            GUIDriver.frame.Add(new GUIDriver.Drawn(kind, text, rect, Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y)), tint.HasValue ? color * tint.Value : color, enabled, texture));
        }

        /// <summary>
        /// A press is matched by text alone, not by rect or mouse. The first enabled button or
        /// toggle with that text in the frame uses it up, and one not drawn that frame is dropped
        /// by the next BeginFrame.
        /// </summary>
        static bool Pressed(string text)
        {
            if (!enabled || !GUIDriver.active.Contains(text)) return false;
            GUIDriver.active.Remove(text); return true;
        }

        public static void Label(Rect position, string text) => Record("Label", text, position);
        /// <summary>
        /// The style is ignored, so recorded labels carry no size, font or color from it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", content?.text, position);
        public static void Box(Rect position, GUIContent content) => Record("Box", content?.text, position);
        public static bool Button(Rect position, string text) { Record("Button", text, position); return Pressed(text); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            Record("Toggle", text, position);
            return Pressed(text) ? !value : value;
        }
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", null, position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => Record("Texture", null, position, image, color);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Record("Texture", null, position, image);

        public static void BeginGroup(Rect position) { groups.Push(offset); offset += position.position; }
        public static void EndGroup() { offset = groups.Pop(); }
        /// <summary>
        /// No clipping, scroll bars or input: the content is only offset by the scroll position,
        /// which comes back unchanged, unlike Unity, where dragging or scrolling changes it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Record("ScrollView", null, position);
            groups.Push(offset); offset += position.position - scrollPosition;
            return scrollPosition;
        }
        public static void EndScrollView() { offset = groups.Pop(); }
    }

    // Test driver: what OnGUI drew in the last frame, and buttons/toggles to press in the next one.
    public static class GUIDriver
    {
        public readonly struct Drawn
        {
            public readonly string Kind, Text; public readonly Rect Rect, ScreenRect; public readonly Color Color; public readonly bool Enabled; public readonly Texture Texture;
            public Drawn(string kind, string text, Rect rect, Rect screenRect, Color color, bool enabled, Texture texture)
            { Kind = kind; Text = text; Rect = rect; ScreenRect = screenRect; Color = color; Enabled = enabled; Texture = texture; }
            public override string ToString() => Kind + " \"" + Text + "\" " + ScreenRect;
        }
        internal static readonly List<Drawn> frame = new List<Drawn>();
        internal static readonly List<string> queued = new List<string>(), active = new List<string>();
        public static IReadOnlyList<Drawn> Frame => frame;
        public static void Press(string text) => queued.Add(text);
    }
}
