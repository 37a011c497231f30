using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CraftTodo
{
    /// <summary>One focusable widget. Actions are left null where they do not apply.</summary>
    internal sealed class PadTarget
    {
        public string Key;
        public RectTransform Rect;
        public Action Press;
        public Action<int> Adjust;

        /// <summary>Face-button label overrides for this target's hints; null = the screen defaults.</summary>
        public Str? PressLabel;
        public Str? AdjustLabel;

        /// <summary>Second action handler. Null = the button does nothing here.</summary>
        public Action Alt;
        public Str? AltLabel;

        /// <summary>Scroll container holding this target: focusing it scrolls it into view
        /// because a gamepad-driven screen has no wheel or dragging.</summary>
        public ScrollRect Scroll;

        /// <summary>Inline control shown below the focused widget. Included in the
        /// scroll span, because it hangs below its own row and must stay visible with it.</summary>
        public RectTransform Reveal;
    }

    /// <summary>
    /// Single focus model for gamepad-driven UI: focus moves spatially between visible widgets
    /// (optionally wrapping horizontally) and is shown by a frame drawn around the focused widget.
    /// </summary>
    internal sealed class PadNav
    {
        private static readonly Color FrameColor = new Color(1f, 0.82f, 0.4f, 1f);
        private const float Thickness = 2f;
        /// <summary>
        /// Outset scales Thickness in Place: the frame is 2 px larger in each dimension, so its
        /// inward 2 px stroke covers 1 px on each side of the widget border.
        /// </summary>
        private const float Outset = 1f;

        private readonly RectTransform host;
        private readonly RectTransform frame;
        private readonly Vector3[] corners = new Vector3[4];
        private string key;
        private Vector2 lastCenter;
        private bool hasCenter;

        public PadTarget Current { get; private set; }

        public bool WrapHorizontal;

        public PadNav(GameUi ui, RectTransform host)
        {
            this.host = host;
            frame = ui.NewRect("PadFocus", host);
            frame.pivot = frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
            // Each edge is stretched along one side, with its pivot on that side so its thickness
            // grows inward.
            Edge(ui, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, Thickness));
            Edge(ui, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0), new Vector2(0, Thickness));
            Edge(ui, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(Thickness, 0));
            Edge(ui, new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, 0.5f), new Vector2(Thickness, 0));
            frame.gameObject.SetActive(false);
        }

        private void Edge(GameUi ui, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            var edge = ui.NewRect("Edge", frame);
            edge.anchorMin = anchorMin;
            edge.anchorMax = anchorMax;
            edge.pivot = pivot;
            edge.sizeDelta = size;
            edge.anchoredPosition = Vector2.zero;
            var img = edge.gameObject.AddComponent<Image>();
            img.color = FrameColor;
            img.raycastTarget = false;
        }

        public void Focus(PadTarget target)
        {
            Current = target;
            key = target != null ? target.Key : null;
            // Reset so the old target's centre is not reused; Place records the new one.
            hasCenter = false;
            Place();
        }

        public void Clear()
        {
            Current = null;
            key = null;
            hasCenter = false;
            Hide();
        }

        public void Hide()
        {
            frame.gameObject.SetActive(false);
        }

        /// <summary>
        /// Re-resolve the focused widget after the target list is rebuilt.
        /// Vanished widget, nearest shown in its place.
        /// </summary>
        public void Sync(List<PadTarget> targets)
        {
            // Nothing was focused, so Sync never picks a widget on its own.
            if (key == null)
            {
                Current = null;
                Hide();
                return;
            }
            // Matching by Key rather than by reference keeps focus when rebuilding creates fresh
            // PadTarget objects; with duplicate keys, the first one wins.
            Current = targets.Find(t => t.Key == key);
            if (Current == null && hasCenter)
            {
                // The fallback uses the last drawn centre, so it applies only if the lost target
                // had been placed at least once.
                Current = Nearest(targets, lastCenter);
            }
            // Takes over the substitute's key, or null when none was found, which leaves focus
            // cleared on later syncs.
            key = Current != null ? Current.Key : null;
            Place();
        }

        /// <summary>
        /// Spatial move in the given direction: best widget that lies mostly ahead of the focused one,
        /// preferring rows/columns with overlapping extent. Returns false when nothing is that way.
        /// </summary>
        public bool Move(List<PadTarget> targets, Vector2Int dir)
        {
            if (Current == null || !Usable(Current))
            {
                return false;
            }
            bool horizontal = dir.x != 0;
            var from = HostRect(Current.Rect);
            PadTarget best = null;
            float bestScore = float.MaxValue;
            foreach (var t in targets)
            {
                if (t == Current || !Usable(t))
                {
                    continue;
                }
                var r = HostRect(t.Rect);
                var delta = r.center - from.center;
                // Positive when the candidate lies in the direction of travel; e.g. moving right
                // toward a widget 40 px to the right gives 40.
                float along = horizontal ? delta.x * dir.x : delta.y * dir.y;
                float across = Mathf.Abs(horizontal ? delta.y : delta.x);
                // Widgets within half a pixel of the current one along the axis are not treated as
                // ahead.
                if (along < 0.5f)
                {
                    continue; // Not ahead of the focused widget.
                }
                // Only horizontal moves reject other rows; vertical moves accept any column and
                // only penalise the offset.
                if (horizontal && across > Mathf.Max(from.height, r.height) * 0.5f)
                {
                    continue; // Different row.
                }
                // Sideways offset costs more than distance ahead: along 100 and across 10 score
                // 140 horizontally and 120 vertically.
                float score = along + across * (horizontal ? 4f : 2f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = t;
                }
            }
            if (best == null && horizontal && WrapHorizontal)
            {
                // The list order may cross rows, so at a row end focus continues with the next or
                // previous widget.
                best = Neighbor(targets, dir.x); // Fall back to the ordered list.
            }
            if (best == null)
            {
                return false;
            }
            Focus(best);
            return true;
        }

        /// <summary>Next usable widget in the ordered list.</summary>
        public PadTarget Neighbor(List<PadTarget> targets, int delta)
        {
            // If Current is not in the list, from is -1 and the loop never runs, giving null.
            int from = targets.FindIndex(t => t == Current);
            for (int i = from + delta; from >= 0 && i >= 0 && i < targets.Count; i += delta)
            {
                if (Usable(targets[i]))
                {
                    return targets[i];
                }
            }
            return null;
        }

        private static bool Usable(PadTarget t)
        {
            return t != null && t.Rect != null && t.Rect.gameObject.activeInHierarchy;
        }

        private PadTarget Nearest(List<PadTarget> targets, Vector2 point)
        {
            PadTarget best = null;
            float bestDist = float.MaxValue;
            foreach (var t in targets)
            {
                if (!Usable(t))
                {
                    continue;
                }
                float d = (HostRect(t.Rect).center - point).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }
            return best;
        }

        private void Place()
        {
            if (!Usable(Current))
            {
                Hide();
                return;
            }
            if (Current.Scroll != null)
            {
                // Scroll first, so the rect measured below reflects the new content position.
                ScrollTo(Current.Scroll, Current.Rect, Current.Reveal);
            }
            var r = HostRect(Current.Rect);
            // The centre is stored before clipping, so Sync's fallback uses the widget's full
            // extent.
            lastCenter = r.center;
            hasCenter = true;
            if (Current.Scroll != null && Current.Scroll.viewport != null)
            {
                var view = HostRect(Current.Scroll.viewport);
                // Clips the frame to the viewport so it never spills past a partly visible widget.
                r = Rect.MinMaxRect(Mathf.Max(r.xMin, view.xMin), Mathf.Max(r.yMin, view.yMin),
                    Mathf.Min(r.xMax, view.xMax), Mathf.Min(r.yMax, view.yMax));
            }
            if (r.width <= 0 || r.height <= 0)
            {
                Hide(); // Currently scrolled out of view.
                return;
            }
            frame.gameObject.SetActive(true);
            // Last sibling, so the frame draws above the widgets it surrounds.
            frame.SetAsLastSibling();
            frame.sizeDelta = new Vector2(Mathf.Round(r.width + Thickness * Outset), Mathf.Round(r.height + Thickness * Outset));
            frame.anchoredPosition = new Vector2(Mathf.Round(r.center.x), Mathf.Round(r.center.y));
        }

        private Rect HostRect(RectTransform rt)
        {
            rt.GetWorldCorners(corners);
            // Corners 0 and 2 are bottom-left and top-right; min/max keep the rect valid under
            // rotation or mirroring.
            var a = host.InverseTransformPoint(corners[0]);
            var b = host.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>
        /// Scroll just enough to bring the widget into view, together with its revealed control
        /// below it when that is shown. A span taller than the viewport gets its top aligned,
        /// and the part that cannot fit stays cut off.
        /// </summary>
        private void ScrollTo(ScrollRect scroll, RectTransform target, RectTransform reveal)
        {
            var viewport = scroll.viewport;
            var content = scroll.content;
            if (viewport == null || content == null)
            {
                return;
            }
            // Inverted start values, so the first corner measured replaces both.
            float top = float.MinValue, bottom = float.MaxValue;
            Extend(viewport, target, ref top, ref bottom);
            if (reveal != null && reveal.gameObject.activeInHierarchy)
            {
                Extend(viewport, reveal, ref top, ref bottom);
            }
            var view = viewport.rect;
            float delta = 0;
            // Example: viewport -300..0 and span -340..-310 give delta +40, so the content rises
            // 40 and the span ends at -300..-270.
            if (top - bottom > view.height || top > view.yMax)
            {
                delta = view.yMax - top;
            }
            else if (bottom < view.yMin)
            {
                delta = view.yMin - bottom;
            }
            // Shifts under half a pixel would round away, so nothing is moved.
            if (Mathf.Abs(delta) < 0.5f)
            {
                return;
            }
            // Keeps content within its scroll range; e.g. content 1000 and viewport 300 allow
            // 0..700.
            float maxScroll = Mathf.Max(0f, content.rect.height - view.height);
            float y = Mathf.Clamp(content.anchoredPosition.y + delta, 0f, maxScroll);
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Round(y));
        }

        private void Extend(RectTransform viewport, RectTransform rt, ref float top, ref float bottom)
        {
            rt.GetWorldCorners(corners);
            for (int i = 0; i < 4; i++)
            {
                // Measured in viewport space, so top and bottom compare directly with
                // viewport.rect.
                float y = viewport.InverseTransformPoint(corners[i]).y;
                top = Mathf.Max(top, y);
                bottom = Mathf.Min(bottom, y);
            }
        }
    }
}
