using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftTodo
{
    /// <summary>
    /// A bar at the bottom centre of its host that shows gamepad button hints.
    /// </summary>
    internal sealed class PadHintBar
    {
        private readonly RectTransform root;
        private readonly TextMeshProUGUI label;

        public PadHintBar(GameUi ui, RectTransform host)
        {
            root = ui.NewRect("PadHints", host);
            // Anchored at the host's bottom centre with a bottom pivot, 8 px above the edge.
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f);
            root.pivot = new Vector2(0.5f, 0f);
            root.anchoredPosition = new Vector2(0f, 8f);
            var img = root.gameObject.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.6f);
            img.raycastTarget = false;
            GameUi.HLayout(root, 0f, TextAnchor.MiddleCenter, new RectOffset(8, 8, 3, 3));
            var fit = root.gameObject.AddComponent<ContentSizeFitter>();
            // Preferred-size fitting makes the bar wrap the label plus its 8/3 px padding.
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            label = ui.MakeLabel(root, "", TextKind.Small, TextAlignmentOptions.Center, false);
            root.gameObject.SetActive(false);
        }

        public void Show(string text)
        {
            // Repeated calls are cheap: the object is activated only once, and unchanged text
            // returns before the forced layout rebuild.
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            if (label.text == text) return;
            label.text = text;
            // Resize the bar to the new text right away.
            LayoutRebuilder.ForceRebuildLayoutImmediate(root);
        }

        public void Hide()
        {
            if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
        }

        /// <summary>Joins hint tips with a wider gap between them (single-space gaps are reserved for a glyph and its label).</summary>
        public static string Line(params string[] tips)
        {
            var sb = new StringBuilder();
            foreach (var tip in tips)
            {
                // Null or empty tips leave no double gap; e.g. Line("a", null, "b") gives "a   b".
                if (string.IsNullOrEmpty(tip)) continue;
                if (sb.Length > 0) sb.Append("   ");
                sb.Append(tip);
            }
            return sb.ToString();
        }

        /// <summary>One hint tip: the icons of its buttons, a space, then the label.</summary>
        public static string Tip(Str label, params Pad[] pads)
        {
            var sb = new StringBuilder();
            // Several pads put their glyphs side by side with no gap, e.g. an LB+RB chord.
            foreach (var pad in pads) sb.Append(PadInput.Glyph(pad));
            return sb.Append(' ').Append(Loc.T(label)).ToString();
        }
    }
}
