using UnityEngine;

namespace CraftTodo
{
    /// <summary>Forces its canvas to draw at a fixed sorting order whenever it is enabled.</summary>
    internal sealed class CanvasSorting : MonoBehaviour
    {
        public int Order;

        private void OnEnable()
        {
            Apply();
        }

        public void Apply()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            // overrideSorting must be on, otherwise a nested canvas ignores its own sortingOrder
            // and draws with its parent.
            canvas.overrideSorting = true;
            canvas.sortingOrder = Order;
        }
    }
}
