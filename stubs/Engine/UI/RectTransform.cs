// Stand-in for UnityEngine UI basics: RectTransform (anchored rect math), Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f), pivotValue = new Vector2(0.5f, 0.5f);

        // Size of the parent rect that the anchors refer to (the screen for a root canvas).
        internal Vector2 ParentSize
        {
            get
            {
                if (parent is RectTransform p) return p.rect.size;
                return Vector2.zero;
            }
        }
        Vector2 ParentMin => parent is RectTransform p ? p.rect.min : Vector2.zero;
        bool ScreenCanvas => !(parent is RectTransform) && TryGetComponent(out Canvas c) && c.renderMode != RenderMode.WorldSpace;

        Vector2 AnchorReference
        {
            get
            {
                Vector2 s = ParentSize, m = ParentMin;
                return new Vector2(m.x + s.x * Mathf.Lerp(min.x, max.x, pivotValue.x), m.y + s.y * Mathf.Lerp(min.y, max.y, pivotValue.y));
            }
        }

        public Vector2 anchorMin { get => min; set { Vector3 a = anchoredPosition3D; min = value; anchoredPosition3D = a; } }
        public Vector2 anchorMax { get => max; set { Vector3 a = anchoredPosition3D; max = value; anchoredPosition3D = a; } }
        public Vector2 pivot { get => pivotValue; set { Vector3 a = anchoredPosition3D; pivotValue = value; anchoredPosition3D = a; } }
        public Vector2 sizeDelta { get => ScreenCanvas ? new Vector2(Screen.width, Screen.height) : size; set => size = value; }

        public Vector3 anchoredPosition3D
        {
            get { Vector3 l = localPosition; Vector2 r = AnchorReference; return new Vector3(l.x - r.x, l.y - r.y, l.z); }
            set { Vector2 r = AnchorReference; localPosition = new Vector3(value.x + r.x, value.y + r.y, value.z); }
        }
        public Vector2 anchoredPosition
        {
            get => anchoredPosition3D;
            set => anchoredPosition3D = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivotValue);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivotValue);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivotValue);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivotValue);
            }
        }

        // Local-space rect: anchored area of the parent plus sizeDelta, placed around the pivot.
        public Rect rect
        {
            get
            {
                Vector2 s = Vector2.Scale(ParentSize, max - min) + sizeDelta;
                return new Rect(-pivotValue.x * s.x, -pivotValue.y * s.y, s.x, s.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            int i = (int)axis; Vector2 s = sizeDelta;
            s[i] = value - ParentSize[i] * (max[i] - min[i]);
            sizeDelta = s;
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array, or one with fewer than four slots, fails here with an exception, where
            // Unity logs an error and returns without writing any corners.
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // Intersects the ray through the screen point with the rect's plane (overlay: the screen itself, no camera).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 origin, direction;
            if (cam == null) { origin = new Vector3(screenPoint.x, screenPoint.y, -1000f); direction = Vector3.forward; }
            else
            {
                float x = screenPoint.x / cam.pixelWidth * 2f - 1f, y = screenPoint.y / cam.pixelHeight * 2f - 1f;
                Vector3 local;
                if (cam.orthographic) { origin = cam.transform.position + cam.transform.rotation * new Vector3(x * cam.orthographicSize * cam.aspect, y * cam.orthographicSize, 0f); local = Vector3.forward; }
                else { float t = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad); origin = cam.transform.position; local = new Vector3(x * t * cam.aspect, y * t, 1f); }
                direction = (cam.transform.rotation * local).normalized;
            }
            Vector3 normal = rect.rotation * Vector3.forward;
            float denom = Vector3.Dot(direction, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / denom;
            if (distance < 0f) return false;
            localPoint = rect.InverseTransformPoint(origin + direction * distance);
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) if (t.TryGetComponent(out Canvas c)) root = c;
                return root;
            }
        }
        // Layout is rebuilt at once when marked (see LayoutRebuilder), so nothing waits here.
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f;
        public bool cull { get; set; }
        public void SetAlpha(float value) => alpha = value;
        public float GetAlpha() => alpha;
        // Own alpha times the alpha of every enabled CanvasGroup on this object and above.
        public float GetInheritedAlpha()
        {
            float a = alpha;
            for (Transform t = transform; t != null; t = t.parent)
                if (t.TryGetComponent(out CanvasGroup g) && g.enabled) a *= g.alpha;
            return a;
        }
    }
}
