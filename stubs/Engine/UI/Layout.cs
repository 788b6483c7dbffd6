// Stand-in for uGUI auto layout: LayoutElement, LayoutGroup, Horizontal/Vertical layout groups, ContentSizeFitter, LayoutUtility, LayoutRebuilder (a plain, real layout pass).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
    }

    public static class LayoutUtility
    {
        // The value from the highest-priority enabled layout element that sets it (>= 0); ties take the largest.
        static float Property(RectTransform rect, System.Func<ILayoutElement, float> read, float fallback)
        {
            if (rect == null) return 0f;
            float value = fallback; int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                float v = read(e);
                if (v < 0f) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; value = v; }
                else if (e.layoutPriority == priority && v > value) value = v;
            }
            return value;
        }
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? Property(rect, e => e.minWidth, 0f) : Property(rect, e => e.minHeight, 0f);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0
            ? Mathf.Max(Property(rect, e => e.minWidth, 0f), Property(rect, e => e.preferredWidth, 0f))
            : Mathf.Max(Property(rect, e => e.minHeight, 0f), Property(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? Property(rect, e => e.flexibleWidth, 0f) : Property(rect, e => e.flexibleHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) => GetPreferredSize(rect, 1);
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        public RectOffset padding { get; set; } = new RectOffset();
        protected readonly List<RectTransform> rectChildren = new List<RectTransform>();
        protected RectTransform rectTransform => transform as RectTransform;
        readonly float[] min = new float[2], preferred = new float[2], flex = new float[2];

        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (!(transform.GetChild(i) is RectTransform child) || !child.gameObject.activeInHierarchy) continue;
                bool ignored = false;
                foreach (var g in child.GetComponents<ILayoutIgnorer>()) if (g.ignoreLayout && (!(g is Behaviour b) || b.enabled)) ignored = true;
                if (!ignored) rectChildren.Add(child);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public virtual float minWidth => min[0];
        public virtual float preferredWidth => preferred[0];
        public virtual float flexibleWidth => flex[0];
        public virtual float minHeight => min[1];
        public virtual float preferredHeight => preferred[1];
        public virtual float flexibleHeight => flex[1];
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => min[axis];
        protected float GetTotalPreferredSize(int axis) => preferred[axis];
        protected float GetTotalFlexibleSize(int axis) => flex[axis];
        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        { min[axis] = totalMin; preferred[axis] = totalPreferred; flex[axis] = totalFlexible; }

        // Places a child from the top-left corner of this rect, along one axis.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f);
            Vector2 sizeDelta = rect.sizeDelta; sizeDelta[axis] = size; rect.sizeDelta = sizeDelta;
            Vector2 p = rect.anchoredPosition;
            p[axis] = axis == 0 ? pos + size * rect.pivot.x : -pos - size * (1f - rect.pivot.y);
            rect.anchoredPosition = p;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        void ChildSizes(RectTransform child, int axis, bool control, bool expand, out float min, out float preferred, out float flexible)
        {
            if (control) { min = LayoutUtility.GetMinSize(child, axis); preferred = LayoutUtility.GetPreferredSize(child, axis); flexible = LayoutUtility.GetFlexibleSize(child, axis); }
            else { min = preferred = child.sizeDelta[axis]; flexible = 0f; }
            if (expand) flexible = Mathf.Max(flexible, 1f);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool control = axis == 0 ? childControlWidth : childControlHeight, expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool across = isVertical ^ (axis == 1);
            foreach (RectTransform child in rectChildren)
            {
                ChildSizes(child, axis, control, expand, out float mn, out float pr, out float fl);
                if (across) { totalMin = Mathf.Max(mn + pad, totalMin); totalPreferred = Mathf.Max(pr + pad, totalPreferred); totalFlexible = Mathf.Max(fl, totalFlexible); }
                else { totalMin += mn + spacing; totalPreferred += pr + spacing; totalFlexible += fl; }
            }
            if (!across && rectChildren.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            SetLayoutInputForAxis(totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight, expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            // Children start at the top-left padding edge, whereas Unity's groups place them by
            // childAlignment when they do not fill the rect.
            float start = axis == 0 ? padding.left : padding.top;
            if (isVertical ^ (axis == 1))
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (RectTransform child in rectChildren)
                {
                    ChildSizes(child, axis, control, expand, out float mn, out float pr, out float fl);
                    float space = Mathf.Clamp(inner, mn, fl > 0f ? size : pr);
                    SetChildAlongAxis(child, axis, start, control ? space : child.sizeDelta[axis]);
                }
                return;
            }
            // When no child is flexible, the surplus space is left after the last child, whereas
            // Unity moves the whole row by childAlignment in that case.
            float pos = start, perFlexible = 0f, surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f && GetTotalFlexibleSize(axis) > 0f) perFlexible = surplus / GetTotalFlexibleSize(axis);
            float lerp = GetTotalMinSize(axis) == GetTotalPreferredSize(axis) ? 0f
                : Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            foreach (RectTransform child in rectChildren)
            {
                ChildSizes(child, axis, control, expand, out float mn, out float pr, out float fl);
                float childSize = Mathf.Lerp(mn, pr, lerp) + fl * perFlexible;
                SetChildAlongAxis(child, axis, pos, control ? childSize : child.sizeDelta[axis]);
                pos += (control ? childSize : child.sizeDelta[axis]) + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutController
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        void Fit(int axis, FitMode mode)
        {
            if (mode == FitMode.Unconstrained || !(transform is RectTransform rect)) return;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, axis) : LayoutUtility.GetPreferredSize(rect, axis);
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
        public void SetLayoutHorizontal() => Fit(0, horizontalFit);
        public void SetLayoutVertical() => Fit(1, verticalFit);
    }

    public static class LayoutRebuilder
    {
        // Rebuilt at once rather than at the next canvas update: the outermost layout group above the rect and everything under it.
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            RectTransform root = rect;
            while (root.parent is RectTransform p && p.TryGetComponent(out LayoutGroup g) && g.isActiveAndEnabled) root = p;
            ForceRebuildLayoutImmediate(root);
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy) return;
            Inputs(layoutRoot, true); Controls(layoutRoot, true);
            Inputs(layoutRoot, false); Controls(layoutRoot, false);
        }

        static IEnumerable<RectTransform> Children(RectTransform rect)
        {
            for (int i = 0; i < rect.childCount; i++)
                if (rect.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy) yield return child;
        }

        // Children before parents, so a group measures measured children.
        static void Inputs(RectTransform rect, bool horizontal)
        {
            // Every active descendant is visited here, whereas Unity stops descending at a rect
            // that has no enabled layout element and no layout group, so layouts nested below such
            // a rect are computed here but not in Unity.
            foreach (var child in Children(rect)) Inputs(child, horizontal);
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                if (horizontal) e.CalculateLayoutInputHorizontal(); else e.CalculateLayoutInputVertical();
            }
        }

        // Parents before children, so children are sized inside their final parent rect.
        static void Controls(RectTransform rect, bool horizontal)
        {
            // Controllers run in component order, whereas Unity runs self-controllers such as
            // ContentSizeFitter before the layout groups on the same object.
            foreach (var c in rect.GetComponents<ILayoutController>())
            {
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                if (horizontal) c.SetLayoutHorizontal(); else c.SetLayoutVertical();
            }
            // This recurses into every active child, whereas Unity descends only below a rect that
            // has an enabled layout controller.
            foreach (var child in Children(rect)) Controls(child, horizontal);
        }
    }
}
