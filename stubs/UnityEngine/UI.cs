// A plain stand-in for Unity's RectTransform geometry, uGUI and its event system, written so the mod runs here; not the real thing.
// A root RectTransform's units are screen pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the geometry, layout, selection and scrolling parts of uGUI with plain fields. A
    /// RectTransform's rect and local position are recomputed from its parent's rect each time they
    /// are read. Layout groups run only when LayoutRebuilder is called.
    /// </summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), anchoredPosition, sizeDelta = new(100, 100), pivot = new(.5f, .5f);
        float depth;

        Rect ParentRect => parentField is RectTransform p ? p.rect : default;
        static float On(Vector2 v, Axis axis) => axis == Axis.Horizontal ? v.x : v.y;
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public override Vector3 localPosition
        {
            get
            {
                var p = ParentRect;
                Vector2 low = p.min + Vector2.Scale(p.size, anchorMin), high = p.min + Vector2.Scale(p.size, anchorMax);
                var at = low + Vector2.Scale(high - low, pivot) + anchoredPosition;
                return new Vector3(at.x, at.y, depth);
            }
            set { var delta = value - localPosition; anchoredPosition += new Vector2(delta.x, delta.y); depth = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var offset = value - offsetMin; sizeDelta = sizeDelta - offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var offset = value - offsetMax; sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var fromParent = On(ParentRect.size, axis) * (On(anchorMax, axis) - On(anchorMin, axis));
            if (axis == Axis.Horizontal) sizeDelta.x = size - fromParent; else sizeDelta.y = size - fromParent;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        internal override void CopyLocal(Transform from)
        {
            base.CopyLocal(from);
            if (from is not RectTransform r) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; pivot = r.pivot; depth = r.depth;
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world)
        {
            if (!camera) return world;
            var v = camera.WorldToViewportPoint(world);
            return new Vector2(v.x * Screen.width, v.y * Screen.height);
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            Bounds? bounds = null;
            foreach (var rect in child.GetComponentsInChildren<RectTransform>())
            {
                rect.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    var local = root.InverseTransformPoint(corner);
                    if (bounds is { } b) { b.Encapsulate(local); bounds = b; } else bounds = new Bounds(local, Vector3.zero);
                }
            }
            return bounds ?? default;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction action) => listeners.Add(action);
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { public Vector2 scrollDelta; }
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
}

namespace UnityEngine.UI
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Graphic : Behaviour { public Color color = Color.white; }
    public class Image : Graphic { }
    public class RectMask2D : Behaviour { }
    public class ContentSizeFitter : Behaviour { }

    public class LayoutElement : Behaviour
    {
        public float minWidth = -1, preferredWidth = -1, flexibleWidth = -1, minHeight = -1, preferredHeight = -1, flexibleHeight = -1;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    /// <summary>Lays its active children out left to right from its padding, each at its preferred size.</summary>
    public class HorizontalLayoutGroup : Behaviour
    {
        public RectOffset padding = new();
        public float spacing;
        public TextAnchor childAlignment;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth, childControlHeight;

        /// <summary>
        /// Unlike Unity, this stub ignores childAlignment, childForceExpandWidth,
        /// childForceExpandHeight and padding.right. It places each active child left to right and
        /// centres it vertically within the padding.
        /// </summary>
        internal void Layout()
        {
            var rect = (RectTransform)transform;
            var x = (float)padding.left;
            foreach (var child in transform.children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf))
            {
                var element = child.GetComponent<LayoutElement>();
                var width = childControlWidth && element && element.preferredWidth >= 0 ? element.preferredWidth : child.rect.width;
                var height = childControlHeight && element && element.preferredHeight >= 0 ? element.preferredHeight : child.rect.height;
                child.anchorMin = child.anchorMax = new Vector2(0, 1);
                child.sizeDelta = new Vector2(width, height);
                var top = padding.top + (rect.rect.height - padding.vertical - height) / 2f;
                child.anchoredPosition = new Vector2(x + width * child.pivot.x, -top - height * (1 - child.pivot.y));
                x += width + spacing;
            }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform rect) { foreach (var group in rect.GetComponentsInChildren<HorizontalLayoutGroup>()) group.Layout(); }
        /// <summary>
        /// Unity's MarkLayoutForRebuild defers the rebuild to the next layout pass, but this stub
        /// rebuilds at once. Both methods here lay out only HorizontalLayoutGroups, not other
        /// layout controllers or content size fitters.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);
    }

    public struct Navigation { public enum Mode { None, Horizontal, Vertical, Automatic, Explicit } public Mode mode; }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic;
        public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// This stub calls OnSelect directly on this object's own handlers. Unity routes Select
        /// through the current EventSystem, which also deselects the previously selected object.
        /// </summary>
        public void Select() { foreach (var handler in GetComponents<ISelectHandler>()) handler.OnSelect(new BaseEventData()); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
        /// <summary>A click selects the button, then raises onClick.</summary>
        public void OnPointerClick(PointerEventData data) { Select(); onClick.Invoke(); }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
        public float value;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport, content;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f, decelerationRate = .135f;
        public Scrollbar horizontalScrollbar;
        public Vector2 velocity;

        (float min, float hidden) Measure()
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float min = corners.Min(c => viewport.InverseTransformPoint(c).x), max = corners.Max(c => viewport.InverseTransformPoint(c).x);
            return (min, max - min - viewport.rect.width);
        }
        public float horizontalNormalizedPosition
        {
            get { var (min, hidden) = Measure(); return hidden <= 0 ? (viewport.rect.xMin > min ? 1 : 0) : (viewport.rect.xMin - min) / hidden; }
            set
            {
                var (min, hidden) = Measure();
                content.anchoredPosition += new Vector2(viewport.rect.xMin - value * Math.Max(0, hidden) - min, 0);
                if (horizontalScrollbar) horizontalScrollbar.value = value;
            }
        }
        public void StopMovement() => velocity = Vector2.zero;
        /// <summary>A wheel moves the content along its horizontal delta only.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!horizontal) return;
            var (_, hidden) = Measure();
            // Unlike Unity's ScrollRect, this stub ignores vertical scrolling, inertia and
            // movementType. It clamps the position to the ends instead of letting Elastic content
            // overshoot.
            if (hidden > 0) horizontalNormalizedPosition = Mathf.Clamp01(horizontalNormalizedPosition + data.scrollDelta.x * scrollSensitivity / hidden);
        }
    }
}
