// Stand-in for TextMeshPro (TMPro): text components that hold their settings and measure their text plainly, the input
// field, and the default sprite asset with the game's gamepad icons. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, MidlineLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object
    {
        // Stand-in: a font is its name.
        public TMP_FontAsset(string name) => this.name = name;
    }

    public class TMP_SpriteAsset : UnityEngine.Object
    {
        readonly List<string> names;

        // Stand-in: a sprite asset is its list of sprite names.
        public TMP_SpriteAsset(string name, params string[] spriteNames)
        {
            this.name = name;
            names = new List<string>(spriteNames);
        }

        public int GetSpriteIndexFromName(string name) => names.IndexOf(name);
    }

    public class TMP_Settings
    {
        // The game's pad icons, by the names its ControllerIconLibrary hands out ("pad_" + the button's name).
        public static TMP_SpriteAsset defaultSpriteAsset { get; } = new TMP_SpriteAsset("Default Sprite Asset",
            "pad_A", "pad_B", "pad_X", "pad_Y", "pad_LB", "pad_RB", "pad_LT", "pad_RT",
            "pad_DUp", "pad_DDown", "pad_DLeft", "pad_DRight", "pad_Back", "pad_Start");
    }

    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 12f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        // Left, top, right, bottom.
        public virtual Vector4 margin { get; set; }

        // Measured plainly: half the font size a character and 1.2 times it a line, lines split on '\n', plus the margins.
        // With rich text a tag counts nothing, except a sprite, which is one character. Empty text measures nothing.
        public Vector2 GetPreferredValues(string text)
        {
            if (string.IsNullOrEmpty(text)) return new Vector2(margin.x + margin.z, margin.y + margin.w);
            string[] lines = text.Split('\n');
            int widest = 0;
            foreach (string line in lines) widest = Math.Max(widest, Characters(line));
            return new Vector2(widest * fontSize * 0.5f + margin.x + margin.z, lines.Length * fontSize * 1.2f + margin.y + margin.w);
        }

        int Characters(string line)
        {
            int n = 0;
            for (int i = 0; i < line.Length; i++, n++)
            {
                int end = richText && line[i] == '<' ? line.IndexOf('>', i) : -1;
                // A tag: '<', then a letter, '/' or '#', up to the next '>' with no '<' between.
                if (end < i + 2 || line.IndexOf('<', i + 1, end - i - 1) >= 0 || !(char.IsLetter(line[i + 1]) || line[i + 1] == '/' || line[i + 1] == '#'))
                    continue;
                if (string.CompareOrdinal(line, i + 1, "sprite", 0, 6) != 0) n--;
                i = end;
            }
            return n;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }

        string value = "";

        // Setting a different text shows it in the text component, shows the placeholder only while empty, and tells
        // onValueChanged.
        public string text { get => value; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string v, bool notify)
        {
            v ??= "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == value) return;
            value = v;
            if (textComponent != null) textComponent.text = v;
            if (placeholder != null) placeholder.enabled = v.Length == 0;
            if (notify) onValueChanged.Invoke(v);
        }

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public int caretWidth { get; set; } = 1;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public Color selectionColor { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        // Focus: taken by an active, interactable field; lost when deactivated or switched off.
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = isActiveAndEnabled && interactable;
        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
        public override void Select() => ActivateInputField();
        void OnDisable() => isFocused = false;
    }
}
