/*
 * Gives the loadout panel's skin row for the KaisaBody character a horizontal scroller. A detour
 * on LoadoutPanelController.Rebuild runs the panel's own rebuild, reads its private fields by
 * reflection, finds the row labelled LOADOUT_SKIN and attaches KaisaSkinScrollView to it. The view
 * either reuses a ScrollRect that already scrolls the row's button container, or moves the
 * container into a new masked viewport with its own scrollbar. Each LateUpdate it resizes the
 * content to fit the buttons and scrolls so the highlighted choice stays in view.
 * KaisaSkinScrollSelection forwards select events to that scrolling, and KaisaHorizontalSkinScroll
 * turns vertical wheel input into horizontal movement.
 */
using System.Linq;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Reflection;

namespace KaisaRoR2
{
    public static class KaisaSkinScroll
    {
        /// <summary>
        /// Instance fields, public or non-public. The same flags also locate the panel's Rebuild
        /// method.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// The one detour this class owns. Null means it is not installed, which lets Install run
        /// only once and Shutdown release it.
        /// </summary>
        static Hook hook;

        public static void Install()
        {
            if (hook != null) return;

            // Sends every call to LoadoutPanelController.Rebuild through the static Rebuild below.
            // MonoMod passes the original method as a delegate first, then the instance.
            hook = new Hook(
                typeof(LoadoutPanelController).GetMethod("Rebuild", Fields),
                typeof(KaisaSkinScroll).GetMethod("Rebuild", BindingFlags.Static | BindingFlags.NonPublic));
        }

        /// <summary>
        /// Replaces Rebuild. It calls the original first, so the rows and display data read here by
        /// reflection are the ones that call leaves behind.
        /// </summary>
        static void Rebuild(System.Action<LoadoutPanelController> original, LoadoutPanelController panel)
        {
            original(panel);

            object display =
                typeof(LoadoutPanelController)
                .GetField("currentDisplayData", Fields)
                .GetValue(panel);

            var body =
                (BodyIndex)display.GetType()
                .GetField("bodyIndex", Fields)
                .GetValue(display);

            // Rows are only changed when the panel shows the KaisaBody body. Other bodies keep the
            // stock layout.
            if (body != BodyCatalog.FindBodyIndex("KaisaBody"))
                return;
            
            var rows =
                (System.Collections.IEnumerable)
                typeof(LoadoutPanelController)
                .GetField("rows", Fields)
                .GetValue(panel);

            // Each row's fields are read by name through reflection, because the row's type is
            // only known at runtime.
            foreach (var row in rows)
            {
                var type = row.GetType();

                var panelRect =
                    (RectTransform)type
                    .GetField("rowPanelTransform", Fields)
                    .GetValue(row);

                // Unity's bool conversion also treats destroyed objects as missing.
                if (!panelRect)
                    continue;

                LanguageTextMeshController label =
                    panelRect
                    .GetComponentsInChildren<LanguageTextMeshController>(true)
                    .FirstOrDefault(c => c.token == "LOADOUT_SKIN");

                // Skips every row except the one whose label token is LOADOUT_SKIN, so only the
                // skin choices become scrollable.
                if (!label || label.token != "LOADOUT_SKIN")
                    continue;

                RectTransform buttonContainer =
                    (RectTransform)type
                    .GetField("buttonContainerTransform", Fields)
                    .GetValue(row);

                RectTransform highlight =
                    (RectTransform)type
                    .GetField("choiceHighlightRect", Fields)
                    .GetValue(row);

                // Collects the RectTransform of each choice's button from rowData, keeping the
                // row's order.
                var buttons = new System.Collections.Generic.List<RectTransform>();

                foreach (var data in (System.Collections.IEnumerable)
                    type.GetField("rowData", Fields).GetValue(row))
                {
                    MPButton button =
                        (MPButton)data.GetType()
                        .GetField("button", Fields)
                        .GetValue(data);

                    buttons.Add((RectTransform)button.transform);
                }

                // Nothing is attached if the row has no container or no buttons.
                if (buttonContainer && buttons.Count > 0)
                    panelRect
                        .gameObject
                        .AddComponent<KaisaSkinScrollView>()
                        .Initialize(buttonContainer, highlight, buttons.ToArray());
            }
        }
        public static void Shutdown()
        {
            if (hook != null)
            {
                hook.Dispose();
                hook = null;
            }
        }
    }

    public class KaisaSkinScrollView : MonoBehaviour
    {
        /// <summary>
        /// content is the row's button container, viewport is the clipping area, frame is the
        /// object holding the ScrollRect, and label is the skin label the frame is placed after.
        /// </summary>
        RectTransform content;
        RectTransform viewport;
        RectTransform highlight;
        RectTransform frame;
        RectTransform label;
        public ScrollRect Scroll { get; private set; }
        public RectTransform[] Buttons { get; private set; }

        /// <summary>
        /// The highlight's last parent. A change means the selection moved to another button.
        /// </summary>
        Transform lastChoice;
        /// <summary>
        /// -1 never matches a real viewport width, so the first valid LateUpdate always runs the
        /// layout pass.
        /// </summary>
        float lastWidth = -1f;
        bool ready;
        bool externalScroller;
        /// <summary>
        /// Number of LateUpdates that still re-run Reveal, so scrolling stays correct while layout
        /// settles over the next frames.
        /// </summary>
        int revealFrames;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so Reveal does not allocate on each call.
        /// </summary>
        readonly Vector3[] contentCorners = new Vector3[4];

        /// <summary>
        /// Creates a child object with a RectTransform. worldPositionStays is false, so the new
        /// child takes local values under the parent.
        /// </summary>
        static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Anchors to the full parent with fixed insets. For example, Stretch(frame, (130,0),
        /// (-6,0)) starts 130 units from the parent's left edge and ends 6 units before its right
        /// edge.
        /// </summary>
        static void Stretch(RectTransform r, Vector2 min, Vector2 max)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = min;
            r.offsetMax = max;
        }

        /// <summary>
        /// Wires the scroller for one skin row. If a suitable ScrollRect already exists it is
        /// reused and the method returns early. Otherwise it builds frame, viewport and scrollbar,
        /// moves the container inside, and sizes each button to 64×64.
        /// </summary>
        public void Initialize(RectTransform buttonContainer, RectTransform choice, RectTransform[] buttons)
        {
            content = buttonContainer; highlight = choice; Buttons = buttons;
            var panelRect = (RectTransform)transform;
            label = panelRect.GetComponentsInChildren<LanguageTextMeshController>(true).FirstOrDefault(c => c.token == "LOADOUT_SKIN") is { } skinLabel ? skinLabel.transform as RectTransform : null;

            // A parent ScrollRect counts only if its content is this exact container and it has a
            // viewport. Then nothing is moved.
            var existing = content.GetComponentInParent<ScrollRect>();
            if (existing && existing.content == content && existing.viewport)
            {
                externalScroller = true;
                Scroll = existing;
                viewport = existing.viewport;
                frame = existing.transform as RectTransform;
                // Even a reused scroller is forced to horizontal-only movement, clamped at the
                // ends.
                Scroll.horizontal = true; Scroll.vertical = false; Scroll.movementType = ScrollRect.MovementType.Clamped;
                foreach (var entry in Buttons)
                {
                    var selection = entry.GetComponent<KaisaSkinScrollSelection>();
                    if (!selection) selection = entry.gameObject.AddComponent<KaisaSkinScrollSelection>();
                    selection.View = this;
                    // A click asks for three frames of Reveal, and also reveals the button at
                    // once.
                    entry.GetComponent<Button>().onClick.AddListener(() => { revealFrames = 3; Reveal(entry); });
                }
                // Turns off overrideSorting on the highlight's canvases, so the highlight sorts
                // with its place in the hierarchy and not in a separate canvas order.
                if (highlight) foreach (var canvas in highlight.GetComponentsInChildren<Canvas>(true)) canvas.overrideSorting = false;
                LayoutRebuilder.MarkLayoutForRebuild(panelRect);
                return;
            }

            frame = Rect("KaisaSkinScroller", panelRect);
            // Puts the new frame at the container's sibling index, so the panel's layout order
            // stays the same.
            frame.SetSiblingIndex(content.GetSiblingIndex());
            Stretch(frame, new Vector2(130f, 0f), new Vector2(-6f, 0f));
            var frameLayout = frame.gameObject.AddComponent<LayoutElement>();
            // Zero preferred width and flexible width 1 make the frame take whatever width is left
            // in the row.
            frameLayout.minWidth = 0f; frameLayout.preferredWidth = 0f; frameLayout.flexibleWidth = 1f;
            frameLayout.minHeight = 100f; frameLayout.preferredHeight = 100f;

            viewport = Rect("Viewport", frame);
            // The bottom 14 units are left free for the scrollbar, which sits between 1 and 10
            // units up.
            Stretch(viewport, new Vector2(0f, 14f), Vector2.zero);
            // RectMask2D clips buttons outside the viewport. The clear Image gives drags and wheel
            // events a raycast target on empty space.
            viewport.gameObject.AddComponent<RectMask2D>();
            var viewportArea = viewport.gameObject.AddComponent<Image>();
            viewportArea.color = Color.clear;

            content.SetParent(viewport, false);
            var oldSpacer = content.Find("Spacer");
            // The container's Spacer child is disabled so it adds no width to the scrolled
            // content.
            if (oldSpacer) oldSpacer.gameObject.SetActive(false);
            // A left-middle anchor and pivot make width grow to the right. Position zero puts the
            // first button at the viewport's left edge.
            content.anchorMin = new Vector2(0f, .5f);
            content.anchorMax = content.anchorMin;
            content.pivot = new Vector2(0f, .5f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 86f);

            // The ContentSizeFitter is disabled so it does not overwrite the width that LateUpdate
            // sets.
            var fitter = content.GetComponent<ContentSizeFitter>();
            if (fitter) fitter.enabled = false;
            var layout = content.GetComponent<HorizontalLayoutGroup>();
            // The layout group sizes children from their LayoutElements (64 units), aligns them
            // middle-left and adds padding of 16/16/8/14.
            if (layout)
            {
                layout.childForceExpandWidth = false;
                layout.childForceExpandHeight = false;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childAlignment = TextAnchor.MiddleLeft;
                layout.padding = new RectOffset(16, 16, 8, 14);
            }

            // The subclass is used so a vertical mouse wheel scrolls the row sideways.
            Scroll = frame.gameObject.AddComponent<KaisaHorizontalSkinScroll>();
            Scroll.viewport = viewport; Scroll.content = content;
            Scroll.horizontal = true; Scroll.vertical = false; Scroll.movementType = ScrollRect.MovementType.Clamped;
            Scroll.scrollSensitivity = 45f; Scroll.inertia = true; Scroll.decelerationRate = .12f;

            // The scrollbar strip runs along the frame's bottom edge, inset 4 units on each side,
            // from 1 to 10 units high.
            var bar = Rect("Scrollbar", frame);
            bar.anchorMin = Vector2.zero; bar.anchorMax = new Vector2(1f, 0f);
            bar.offsetMin = new Vector2(4f, 1f); bar.offsetMax = new Vector2(-4f, 10f);
            var track = bar.gameObject.AddComponent<Image>();
            track.color = new Color(.18f, .10f, .23f, .9f);
            var handle = Rect("Handle", bar);
            Stretch(handle, Vector2.zero, Vector2.zero);
            var knob = handle.gameObject.AddComponent<Image>();
            knob.color = new Color(.65f, .30f, .85f, .95f);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle; scrollbar.targetGraphic = knob;
            scrollbar.direction = Scrollbar.Direction.LeftToRight;
            // Navigation is turned off so gamepad or keyboard movement never stops on the
            // scrollbar.
            var navigation = scrollbar.navigation; navigation.mode = Navigation.Mode.None; scrollbar.navigation = navigation;
            Scroll.horizontalScrollbar = scrollbar;

            // Each button is fixed at 64×64 through its LayoutElement and also sized directly, so
            // it is right before the next layout pass.
            foreach (var entry in Buttons)
            {
                var layoutEntry = entry.GetComponent<LayoutElement>();
                if (!layoutEntry) layoutEntry = entry.gameObject.AddComponent<LayoutElement>();
                layoutEntry.preferredWidth = layoutEntry.minWidth = 64f;
                layoutEntry.preferredHeight = layoutEntry.minHeight = 64f;
                layoutEntry.flexibleWidth = layoutEntry.flexibleHeight = 0f;
                entry.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 64f);
                entry.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 64f);
                var selection = entry.gameObject.AddComponent<KaisaSkinScrollSelection>();
                selection.View = this;
                entry.GetComponent<Button>().onClick.AddListener(() => { revealFrames = 3; Reveal(entry); });
            }

            if (highlight) foreach (var canvas in highlight.GetComponentsInChildren<Canvas>(true)) canvas.overrideSorting = false;

            // A fixed panel height of 100 fits the 86-unit content plus the scrollbar strip.
            var panelLayout = panelRect.GetComponent<LayoutElement>();
            if (!panelLayout) panelLayout = panelRect.gameObject.AddComponent<LayoutElement>();
            panelLayout.minHeight = 100f; panelLayout.preferredHeight = 100f;
            LayoutRebuilder.MarkLayoutForRebuild(panelRect);
        }

        /// <summary>
        /// Runs every frame. It places the frame after the label, recomputes the content width,
        /// redoes layout when the viewport width changes, and keeps the current choice in view.
        /// </summary>
        void LateUpdate()
        {
            if (!Scroll || !content || !viewport) return;
            if (label && !externalScroller)
            {
                var area = (RectTransform)transform;
                var textBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    transform,
                    label);
                // Puts the frame's left edge 6 units past the label's right edge, in panel space.
                // For example, if the label ends at x=40 and the panel's xMin is -200, offsetMin.x
                // is 40+200+6 = 246.
                frame.offsetMin = new Vector2(
                    textBounds.max.x - area.rect.xMin + 6f,
                    0f);
            }
            var layout = content.GetComponent<HorizontalLayoutGroup>();
            // Width is the horizontal padding (12 when there is no layout group), plus each
            // button's width, plus spacing between neighbours. Five 64-unit buttons with padding
            // 16+16 and spacing 4 give 32+320+16 = 368.
            float width = layout ? layout.padding.horizontal : 12;
            foreach (var entry in Buttons) if (entry) width += entry.rect.width;
            if (layout) width += Mathf.Max(0, Buttons.Length - 1) * layout.spacing;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            // The viewport has not been laid out yet, so visibility cannot be measured.
            if (viewport.rect.width <= 1f) return;

            // Runs on the first measurable frame, or when the viewport width moves by more than
            // 0.5. It forces layout and scrolls to the highlighted button.
            if (!ready || Mathf.Abs(lastWidth - viewport.rect.width) > .5f)
            {
                ready = true;
                lastWidth = viewport.rect.width;
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                if (highlight && highlight.parent) Reveal(highlight.parent as RectTransform);
            }

            // The highlight moved to another button, so three frames of Reveal are queued.
            if (highlight && highlight.parent != lastChoice)
            {
                lastChoice = highlight.parent;
                revealFrames = 3;
            }
            if (revealFrames > 0 && highlight)
            {
                revealFrames--;
                Reveal(highlight.parent as RectTransform);
            }
        }

        /// <summary>
        /// Works out how far the button lies outside the viewport, with a 5-unit margin, and turns
        /// that distance into a normalized scroll step. For example, with 200 scrollable units and
        /// the button 30 units too far right, delta is -30 and the position rises by 0.15.
        /// </summary>
        public void Reveal(RectTransform button)
        {
            if (!button || !viewport || !content || !Scroll) return;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, button);
            const float margin = 5f;
            float delta = 0f;
            if (bounds.min.x < viewport.rect.xMin + margin) delta = viewport.rect.xMin + margin - bounds.min.x;
            else if (bounds.max.x > viewport.rect.xMax - margin) delta = viewport.rect.xMax - margin - bounds.max.x;

            // Content extent is measured in viewport space from world corners, so any scale
            // between the two is included.
            content.GetWorldCorners(contentCorners);
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            foreach (var world in contentCorners)
            {
                float x = viewport.InverseTransformPoint(world).x;
                min = Mathf.Min(min, x);
                max = Mathf.Max(max, x);
            }
            // Scrollable distance is content width minus viewport width, never below zero.
            float scrollable = Mathf.Max(0f, max - min - viewport.rect.width);
            // Stops inertia first, so leftover velocity does not move the position set below.
            Scroll.StopMovement();
            // When the content fits inside the viewport, the position is set to the start.
            Scroll.horizontalNormalizedPosition = scrollable > 0f ? Mathf.Clamp01(Scroll.horizontalNormalizedPosition - delta / scrollable) : 0f;
        }
    }
    /// <summary>
    /// Scrolls the row when a skin button is selected, for example by gamepad or keyboard
    /// navigation.
    /// </summary>
    public class KaisaSkinScrollSelection : MonoBehaviour, ISelectHandler
    {
        public KaisaSkinScrollView View;

        public void OnSelect(BaseEventData data)
        {
            if (View) View.Reveal(transform as RectTransform);
        }
    }
    /// <summary>
    /// Uses the larger of the wheel's two axes as horizontal input. The original delta is restored
    /// afterwards, so later handlers see the event unchanged.
    /// </summary>
    public class KaisaHorizontalSkinScroll : ScrollRect
    {
        public override void OnScroll(PointerEventData data)
        {
            var original = data.scrollDelta;
            data.scrollDelta = new Vector2(Mathf.Abs(original.x) > Mathf.Abs(original.y) ? original.x : original.y, 0f);
            base.OnScroll(data);
            data.scrollDelta = original;
        }
    }
}
