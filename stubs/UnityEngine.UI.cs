// Stand-in for Unity's UI package (UnityEngine.UI): graphics and selectables as holders, the scroll rect, and one plain
// layout pass (LayoutRebuilder): sizes measured bottom-up from layout elements, layout groups, text and rects, then rects
// set top-down by the groups and content size fitters. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        static Material shared;
        Material mat;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Material defaultMaterial => shared ??= new Material("Default UI Material");
        public virtual Material material { get => mat != null ? mat : defaultMaterial; set => mat = value; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { ColorTint }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white,
            colorMultiplier = 1f, fadeDuration = 0.1f,
        };
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        // No event system here to hand the selection to.
        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        Vector3 seen;

        RectTransform View => viewport != null ? viewport : rectTransform;
        RectTransform rectTransform => transform as RectTransform;
        // How far the content overruns the view; content.anchoredPosition.y runs from 0 (top) to this (bottom).
        float Hidden => content.rect.height - View.rect.height;

        public float verticalNormalizedPosition
        {
            get => content == null || Hidden <= 0f ? 1f : 1f - content.anchoredPosition.y / Hidden;
            set
            {
                if (content == null) return;
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Mathf.Max(0f, Hidden));
                Check();
            }
        }

        void Update() => Check();

        // What Unity's scroll rect does each frame: a clamped content kept in range, an auto-hiding bar shown only while the
        // content overruns, and listeners told when the position or the sizes changed.
        void Check()
        {
            if (content == null) return;
            float hidden = Hidden, y = content.anchoredPosition.y;
            if (movementType == MovementType.Clamped && vertical)
            {
                float c = Mathf.Clamp(y, 0f, Mathf.Max(0f, hidden));
                if (c != y) content.anchoredPosition = new Vector2(content.anchoredPosition.x, y = c);
            }
            if (verticalScrollbar != null && verticalScrollbarVisibility != ScrollbarVisibility.Permanent)
                verticalScrollbar.gameObject.SetActive(hidden > 0.01f);
            var now = new Vector3(y, content.rect.height, View.rect.height);
            if (now == seen) return;
            seen = now;
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }
    }

    public class RectMask2D : MonoBehaviour { }
    public class GraphicRaycaster : MonoBehaviour { }

    // Values below 0 are unset: the size then comes from the object's layout group, text or rect.
    public class LayoutElement : MonoBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        internal FitMode Fit(int axis) => axis == 0 ? horizontalFit : verticalFit;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        internal float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        internal float Start(int axis) => axis == 0 ? padding.left : padding.top;
        // Where leftover room goes: 0 = left/top, 0.5 = centre, 1 = right/bottom.
        internal float Align(int axis) => (axis == 0 ? (int)childAlignment % 3 : (int)childAlignment / 3) * 0.5f;
        // Sets rt's layout sizes from its children's.
        internal abstract void Measure(RectTransform rt, List<RectTransform> kids);
        internal abstract void Arrange(RectTransform rt, List<RectTransform> kids);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        // The axis children are stacked along: 0 = x, 1 = y.
        internal abstract int Main { get; }
        bool Control(int a) => a == 0 ? childControlWidth : childControlHeight;

        // A child's min, preferred and flexible size on an axis as this group sees it: its own when the group sets that
        // size, else its sizeDelta (no group here leaves the size to its children); force-expand makes it at least 1 flexible.
        (float min, float pref, float flex) Child(RectTransform k, int a)
        {
            float mn, pf, fx = 0f;
            if (Control(a)) { mn = k.lmin[a]; pf = k.lpref[a]; fx = k.lflex[a]; }
            else mn = pf = k.sizeDelta[a];
            bool expand = a == 0 ? childForceExpandWidth : childForceExpandHeight;
            return (mn, pf, expand ? Math.Max(fx, 1f) : fx);
        }

        internal override void Measure(RectTransform rt, List<RectTransform> kids)
        {
            Vector2 mn = default, pf = default, fx = default;
            for (int a = 0; a < 2; a++)
            {
                foreach (RectTransform k in kids)
                {
                    var c = Child(k, a);
                    if (a == Main) { mn[a] += c.min; pf[a] += c.pref; fx[a] += c.flex; }
                    else { mn[a] = Math.Max(mn[a], c.min); pf[a] = Math.Max(pf[a], c.pref); fx[a] = Math.Max(fx[a], c.flex); }
                }
                float gaps = a == Main ? spacing * Math.Max(0, kids.Count - 1) : 0f;
                mn[a] += gaps + Pad(a);
                pf[a] += gaps + Pad(a);
            }
            rt.lmin = mn;
            rt.lpref = pf;
            rt.lflex = fx;
        }

        // Along the main axis: each child between its min and preferred size when room is short, preferred plus a
        // flexible share of what is left otherwise; leftover room goes by the alignment. Across: the full inner size for a
        // flexible child, else its preferred size, aligned.
        internal override void Arrange(RectTransform rt, List<RectTransform> kids)
        {
            Vector2 size = rt.rect.size;
            for (int a = 0; a < 2; a++)
            {
                float inner = size[a] - Pad(a);
                var c = kids.Select(k => Child(k, a)).ToList();
                if (a != Main)
                {
                    for (int i = 0; i < kids.Count; i++)
                    {
                        float s = Control(a) ? Mathf.Clamp(inner, c[i].min, c[i].flex > 0f ? inner : c[i].pref) : c[i].pref;
                        Layout.Place(kids[i], a, Start(a) + (inner - s) * Align(a), s, Control(a));
                    }
                    continue;
                }
                float gaps = spacing * Math.Max(0, kids.Count - 1), room = inner - gaps;
                float mn = c.Sum(x => x.min), pf = c.Sum(x => x.pref), fx = c.Sum(x => x.flex);
                float t = room >= pf ? 1f : pf > mn ? Mathf.Clamp01((room - mn) / (pf - mn)) : 0f;
                float extra = Control(a) && fx > 0f ? Math.Max(0f, room - pf) : 0f;
                float[] sizes = c.Select(x => Control(a) ? x.min + (x.pref - x.min) * t + (fx > 0f ? extra * x.flex / fx : 0f) : x.pref).ToArray();
                float pos = Start(a) + (inner - sizes.Sum() - gaps) * Align(a);
                for (int i = 0; i < kids.Count; i++)
                {
                    Layout.Place(kids[i], a, pos, sizes[i], Control(a));
                    pos += sizes[i] + spacing;
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Main => 0; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Main => 1; }

    // Cells of cellSize in rows from the top left, constraintCount columns (every grid here fixes the column count).
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        int Columns => Math.Max(1, constraintCount);

        Vector2 Span(int cols, int rows)
            => new Vector2(cols * cellSize.x + Math.Max(0, cols - 1) * spacing.x, rows * cellSize.y + Math.Max(0, rows - 1) * spacing.y);

        internal override void Measure(RectTransform rt, List<RectTransform> kids)
        {
            int cols = Columns;
            rt.lmin = rt.lpref = Span(cols, (kids.Count + cols - 1) / cols) + new Vector2(padding.horizontal, padding.vertical);
            rt.lflex = Vector2.zero;
        }

        internal override void Arrange(RectTransform rt, List<RectTransform> kids)
        {
            int n = kids.Count, cols = Columns;
            if (n == 0) return;
            Vector2 span = Span(Math.Min(cols, n), (n + cols - 1) / cols), size = rt.rect.size;
            float x0 = Start(0) + (size.x - Pad(0) - span.x) * Align(0), y0 = Start(1) + (size.y - Pad(1) - span.y) * Align(1);
            for (int i = 0; i < n; i++)
            {
                Layout.Place(kids[i], 0, x0 + i % cols * (cellSize.x + spacing.x), cellSize.x, true);
                Layout.Place(kids[i], 1, y0 + i / cols * (cellSize.y + spacing.y), cellSize.y, true);
            }
        }
    }

    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy) return;
            Layout.Measure(layoutRoot);
            Layout.Apply(layoutRoot);
        }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect)
        {
            Layout.Measure(rect);
            return rect.lpref.y;
        }
    }

    static class Layout
    {
        static T On<T>(RectTransform rt) where T : Behaviour
        {
            T c = rt.GetComponent<T>();
            return c != null && c.enabled ? c : null;
        }

        // The children a layout group places: active ones not opted out with ignoreLayout.
        static List<RectTransform> Kids(RectTransform rt)
            => rt.kids.OfType<RectTransform>().Where(k => k.go.activeSelf && !(On<LayoutElement>(k)?.ignoreLayout ?? false)).ToList();

        // Bottom-up: min, preferred and flexible sizes from the layout group, else the text, else the rect (preferred
        // only); a layout element's values that are set (>= 0) win.
        internal static void Measure(RectTransform rt)
        {
            foreach (RectTransform k in rt.kids.OfType<RectTransform>())
                if (k.go.activeSelf) Measure(k);
            LayoutGroup group = On<LayoutGroup>(rt);
            TMP_Text text = group == null ? On<TMP_Text>(rt) : null;
            if (group != null) group.Measure(rt, Kids(rt));
            else if (text != null)
            {
                rt.lpref = text.GetPreferredValues(text.text);
                rt.lmin = new Vector2(0f, rt.lpref.y);
                rt.lflex = Vector2.zero;
            }
            else
            {
                // Nothing else to go by: it prefers the size it has, and may be squeezed to nothing (as one without
                // layout elements is in Unity), so an unset minimum never forces a stale size on the group.
                rt.lpref = rt.rect.size;
                rt.lmin = rt.lflex = Vector2.zero;
            }
            LayoutElement le = On<LayoutElement>(rt);
            if (le != null)
            {
                rt.lmin = Pick(rt.lmin, le.minWidth, le.minHeight);
                rt.lpref = Pick(rt.lpref, le.preferredWidth, le.preferredHeight);
                rt.lflex = Pick(rt.lflex, le.flexibleWidth, le.flexibleHeight);
            }
            rt.lpref = new Vector2(Math.Max(rt.lpref.x, rt.lmin.x), Math.Max(rt.lpref.y, rt.lmin.y));
        }

        static Vector2 Pick(Vector2 v, float x, float y) => new Vector2(x >= 0f ? x : v.x, y >= 0f ? y : v.y);

        // Top-down: the rect's own fitter, then its group places the children, then each child in turn.
        internal static void Apply(RectTransform rt)
        {
            ContentSizeFitter fit = On<ContentSizeFitter>(rt);
            if (fit != null)
                for (int a = 0; a < 2; a++)
                    if (fit.Fit(a) != ContentSizeFitter.FitMode.Unconstrained)
                        rt.SetSize(a, fit.Fit(a) == ContentSizeFitter.FitMode.MinSize ? rt.lmin[a] : rt.lpref[a]);
            On<LayoutGroup>(rt)?.Arrange(rt, Kids(rt));
            foreach (RectTransform k in rt.kids.OfType<RectTransform>().ToList())
                if (k.go.activeSelf) Apply(k);
        }

        // A child placed on one axis pos from the parent's left (or top) edge: anchored there, its size set when the group
        // controls it.
        internal static void Place(RectTransform k, int a, float pos, float size, bool control)
        {
            Vector2 mn = k.anchorMin, mx = k.anchorMax, ap = k.anchoredPosition, sd = k.sizeDelta;
            mn[a] = mx[a] = a == 0 ? 0f : 1f;
            if (control) sd[a] = size;
            ap[a] = a == 0 ? pos + size * k.pivot.x : -pos - size * (1f - k.pivot.y);
            k.anchorMin = mn;
            k.anchorMax = mx;
            k.anchoredPosition = ap;
            k.sizeDelta = sd;
        }
    }
}
