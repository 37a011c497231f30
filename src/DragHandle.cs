/*
 * Moves Target inside its parent while the pointer drags it. OnBeginDrag records the pointer and
 * the start position, each OnDrag places the rect at that start plus the pointer's offset, and
 * OnEndDrag clears Dragging and runs OnDragEnd.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CraftTodo
{
    /// <summary>Drags the target rect around inside its parent, kept fully within the parent's bounds.</summary>
    internal sealed class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform Target;
        public Action OnDragEnd;
        private Vector2 startMouse;
        private Vector2 startPos;

        public bool Dragging { get; private set; }

        public void OnBeginDrag(PointerEventData e)
        {
            if (Target == null)
            {
                return;
            }
            // Target's parent must be a RectTransform, or this cast throws.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)Target.parent, e.position, e.pressEventCamera, out startMouse);
            startPos = Target.anchoredPosition;
            Dragging = true;
        }

        public void OnDrag(PointerEventData e)
        {
            if (Target == null)
            {
                return;
            }
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)Target.parent, e.position, e.pressEventCamera, out Vector2 mouse);
            // Offsetting from the start position rather than adding per-frame deltas keeps Clamp's
            // rounding from building up over a drag.
            Target.anchoredPosition = Clamp(Target, startPos + (mouse - startMouse));
        }

        public void OnEndDrag(PointerEventData e)
        {
            Dragging = false;
            OnDragEnd?.Invoke();
        }

        /// <summary>Keeps a top-left anchored rect inside its parent, rounded to whole pixels.</summary>
        public static Vector2 Clamp(RectTransform target, Vector2 pos)
        {
            var parent = (RectTransform)target.parent;
            var size = target.rect.size;
            // Example: a parent 800 wide and a target 200 wide give x in 0..600, and a wider
            // target pins x to 0.
            float maxX = Mathf.Max(0f, parent.rect.width - size.x);
            float maxY = Mathf.Max(0f, parent.rect.height - size.y);
            // Y runs from -maxY to 0 because moving down a top-left anchored rect makes y
            // negative.
            return new Vector2(Mathf.Round(Mathf.Clamp(pos.x, 0f, maxX)), Mathf.Round(Mathf.Clamp(pos.y, -maxY, 0f)));
        }
    }
}
