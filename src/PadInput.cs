using System;
using System.Collections.Generic;
using LazyBearTechnology;
using TMPro;
using UnityEngine;

namespace CraftTodo
{
    /// <summary>
    /// Gamepad input for the Todo plugin. Instead of reading controller state, the physical button
    /// behind a pressed game key is discovered from LazyInput.GameBindings (the framework's own
    /// game key to gamepad button bindings). A button only counts when it is the single binding of
    /// a key, which keeps the mapping unambiguous.
    /// Remapped players keep working: the owner is resolved by button identity (GameKeys). Actions
    /// that need a concrete button use <see cref="Held" />/<see cref="Down" />, while moving around
    /// follows the directional game keys as well as the d-pad buttons.
    /// </summary>
    internal static class PadInput
    {
        /// <summary>Every button the framework reports. Only the ones the player has bound resolve to an
        /// owner.</summary>
        private static readonly Pad[] AllPads = (Pad[])Enum.GetValues(typeof(Pad));

        // Frame accumulation, filled by Capture and published once per frame by Poll.
        private static readonly HashSet<Pad> pendingDown = new HashSet<Pad>();
        private static readonly List<Vector2Int> pendingSteps = new List<Vector2Int>();
        /// <summary>
        /// Unlike pendingDown, this is rebuilt from scratch every round, so held reflects only the
        /// latest captured round.
        /// </summary>
        private static readonly HashSet<Pad> nowHeld = new HashSet<Pad>();
        private static readonly List<GameKey> lastHeldKeys = new List<GameKey>();

        private static readonly HashSet<Pad> down = new HashSet<Pad>();
        private static readonly HashSet<Pad> held = new HashSet<Pad>();
        private static readonly List<Vector2Int> steps = new List<Vector2Int>();

        /// <summary>Buttons that make up the chord checked by <see cref="ChordDown" />.</summary>
        private static readonly Pad[] chord = { Pad.LB, Pad.RB };

        /// <summary>The config switch, set at load; a failed read turns it off, and every frame checks it.</summary>
        public static bool Enabled = true;

        /// <summary>Game key value -> the single button that IS that key (resolved from bindings).</summary>
        private static Dictionary<int, Pad> padOfKey;
        /// <summary>
        /// Once true, padOfKey is never rebuilt.
        /// </summary>
        private static bool resolved;

        /// <summary>The button was pressed this frame.</summary>
        public static bool Down(Pad pad) { return down.Contains(pad); }

        /// <summary>The button is currently held.</summary>
        public static bool Held(Pad pad) { return held.Contains(pad); }

        /// <summary>Directional steps pressed this frame, from directional game keys and from d-pad
        /// buttons.</summary>
        public static IReadOnlyList<Vector2Int> Steps { get { return steps; } }

        /// <summary>Anything maps to the focus model this frame.</summary>
        public static bool Any { get { return down.Count > 0 || steps.Count > 0; } }

        /// <summary>Enabled in the config, and the framework is up with a gamepad in use.</summary>
        public static bool Active
        {
            get { return Enabled && LazyInput.IsInitialized && LazyInput.IsGamepadActive; }
        }

        /// <summary>Gameplay shortcuts must not steal buttons from an open game window.</summary>
        public static bool GameWindowOpen
        {
            get { return LazyWindowsStackController.ActiveWindow != null; }
        }

        /// <summary>
        /// Classify this round's pressed and held game keys into buttons and steps, so the bindings
        /// lookups happen once per round.
        /// </summary>
        public static void Capture(List<GameKey> pressedKeys, List<GameKey> holdedKeys)
        {
            // Held state is cleared even when inactive, so no button stays held after the gamepad
            // goes idle or the plugin is disabled.
            nowHeld.Clear();
            lastHeldKeys.Clear();
            if (!Active || !Resolve())
            {
                // Presses captured while inactive or unresolved are dropped, so they cannot fire
                // later once input becomes active.
                pendingDown.Clear();
                pendingSteps.Clear();
                return;
            }
            foreach (var pressed in pressedKeys)
            {
                if (pressed is null)
                {
                    continue;
                }
                // A directional game key steps whether or not a single button owns it, unless that
                // button is a d-pad direction, which steps below.
                var direct = StepOf(pressed);
                if (direct != Vector2Int.zero
                    && !(padOfKey.TryGetValue(pressed.value, out var owner) && StepOf(owner) != Vector2Int.zero))
                {
                    pendingSteps.Add(direct);
                }
                // Only a key with exactly one bound button maps to a pad; other keys contribute at
                // most a step.
                if (padOfKey.TryGetValue(pressed.value, out var pad))
                {
                    // A set, so a button reached through several keys in one frame counts once, and
                    // so does its step.
                    var viaPad = StepOf(pad);
                    if (pendingDown.Add(pad) && viaPad != Vector2Int.zero)
                    {
                        pendingSteps.Add(viaPad);
                    }
                }
            }
            foreach (var h in holdedKeys)
            {
                if (h is null)
                {
                    continue;
                }
                // Every held key is recorded, even one with no owning button, so ReleaseHeld can
                // hold all of them back from the game.
                lastHeldKeys.Add(h);
                if (padOfKey.TryGetValue(h.value, out var pad))
                {
                    nowHeld.Add(pad);
                }
            }
        }

        /// <summary>
        /// Once per frame: publish the captured frame and clear the accumulator now that it has been read.
        /// </summary>
        public static void Poll()
        {
            down.Clear();
            // Presses from several Capture rounds since the last Poll are all published together,
            // then cleared.
            down.UnionWith(pendingDown);
            pendingDown.Clear();
            steps.Clear();
            steps.AddRange(pendingSteps);
            pendingSteps.Clear();
            held.Clear();
            // nowHeld is left as is, because Capture replaces it on the next round anyway.
            held.UnionWith(nowHeld);
        }

        /// <summary>Drop the accumulated frame (and the published one): called when input is absorbed
        /// or the plugin yields the frame, so that nothing leaks into the next one.</summary>
        public static void Flush()
        {
            // held is kept, since it mirrors buttons still down; a chord still needs a fresh press
            // to fire.
            pendingDown.Clear();
            pendingSteps.Clear();
            down.Clear();
            steps.Clear();
        }

        /// <summary>
        /// Make the game wait for the release of every key held in the last captured round, so the
        /// held buttons do not act in the game as well.
        /// </summary>
        public static void ReleaseHeld()
        {
            foreach (var key in lastHeldKeys)
            {
                if (key != null)
                {
                    LazyInput.WaitForRelease(key);
                }
            }
        }

        /// <summary>Chord: at least one of them went down while all are held (order independent).</summary>
        public static bool ChordDown()
        {
            // Example: LB held from earlier and RB pressed this frame gives true; both merely held
            // gives false, so a held chord fires once.
            bool any = false;
            foreach (var pad in chord)
            {
                // A button pressed this frame counts as held too, so pressing both in the same
                // frame works.
                if (!held.Contains(pad) && !down.Contains(pad))
                {
                    return false;
                }
                if (down.Contains(pad))
                {
                    any = true;
                }
            }
            return any;
        }

        private static Vector2Int StepOf(GameKey key)
        {
            // Keys are compared by value, not by reference, so separate instances of the same key
            // match.
            if (key.value == GameKey.Up.value)
            {
                return Vector2Int.up;
            }
            if (key.value == GameKey.Down.value)
            {
                return Vector2Int.down;
            }
            if (key.value == GameKey.Left.value)
            {
                return Vector2Int.left;
            }
            if (key.value == GameKey.Right.value)
            {
                return Vector2Int.right;
            }
            return Vector2Int.zero;
        }

        private static Vector2Int StepOf(Pad pad)
        {
            switch (pad)
            {
                case Pad.DUp: return Vector2Int.up;
                case Pad.DDown: return Vector2Int.down;
                case Pad.DLeft: return Vector2Int.left;
                case Pad.DRight: return Vector2Int.right;
                default: return Vector2Int.zero;
            }
        }

        /// <summary>
        /// Any Pad not listed here, RStick included, maps to GamepadButton.RStick.
        /// </summary>
        private static GamepadButton ButtonOf(Pad pad)
        {
            switch (pad)
            {
                case Pad.A: return GamepadButton.A;
                case Pad.B: return GamepadButton.B;
                case Pad.X: return GamepadButton.X;
                case Pad.Y: return GamepadButton.Y;
                case Pad.LB: return GamepadButton.LB;
                case Pad.RB: return GamepadButton.RB;
                case Pad.LT: return GamepadButton.LT;
                case Pad.RT: return GamepadButton.RT;
                case Pad.Back: return GamepadButton.Back;
                case Pad.Start: return GamepadButton.Start;
                case Pad.DUp: return GamepadButton.DUp;
                case Pad.DDown: return GamepadButton.DDown;
                case Pad.DLeft: return GamepadButton.DLeft;
                case Pad.DRight: return GamepadButton.DRight;
                case Pad.LStick: return GamepadButton.LStick;
                default: return GamepadButton.RStick;
            }
        }

        /// <summary>
        /// Invert the framework's config into playing terms: button -> single-owner game key.
        /// A key bound to several buttons has no unambiguous button and is skipped; everything else
        /// keeps working under any remapping.
        /// </summary>
        private static bool Resolve()
        {
            if (resolved)
            {
                // The mapping is built once; if it came out empty, this stays false.
                return padOfKey.Count > 0;
            }
            var bindings = LazyInput.GameBindings?.gamepadBindings;
            if (bindings is null || bindings.Count == 0)
            {
                return false; // LazyInput not initialized yet; retry next frame.
            }
            resolved = true; // Fixed only once the bindings are filled, never from an empty list.
            // Keyed by game key value; each set holds the distinct button values bound to that
            // key.
            var buttonsOfKey = new Dictionary<int, HashSet<int>>();
            foreach (var b in bindings)
            {
                if (b is null || b.gameKey is null || b.gamepadButton is null)
                {
                    continue;
                }
                if (!buttonsOfKey.TryGetValue(b.gameKey.value, out var buttons))
                {
                    buttonsOfKey[b.gameKey.value] = buttons = new HashSet<int>();
                }
                buttons.Add(b.gamepadButton.value);
            }
            padOfKey = new Dictionary<int, Pad>();
            var unmapped = new List<Pad>();
            foreach (var pad in AllPads)
            {
                int button = ButtonOf(pad).value;
                int keys = 0;
                foreach (var kv in buttonsOfKey)
                {
                    // Example: if Select is bound only to A and Submit only to A, both map to A.
                    // If Back is bound to both B and Start, it maps to nothing.
                    if (kv.Value.Count == 1 && kv.Value.Contains(button))
                    {
                        padOfKey[kv.Key] = pad;
                        keys++;
                    }
                }
                if (keys == 0)
                {
                    unmapped.Add(pad);
                }
            }
            // Lists the buttons that no single-binding key reaches; those never produce Down or
            // Held.
            Plugin.Log.LogInfo(string.Format(
                "Gamepad: {0} game keys identify {1}/{2} buttons",
                padOfKey.Count,
                AllPads.Length - unmapped.Count,
                AllPads.Length) + (unmapped.Count > 0 ? " (not found: " + string.Join(", ", unmapped) + ")" : ""));
            return padOfKey.Count > 0;
        }

        /// <summary>The inline icon for this button, or its bracketed name when no icon is available.</summary>
        public static string Glyph(Pad pad)
        {
            var key = IconKey(pad);
            if (key != null)
            {
                try
                {
                    // Any failure of the icon lookup is logged at debug level and falls back to
                    // the bracketed name, so a hint is never lost.
                    string icon = ControllerIconLibrary.GetIconId(key, GameKeyIconType.Default, false);
                    // An id is used only when its sprite is in the default sprite asset; otherwise
                    // the text name is shown.
                    if (IconExists(icon))
                    {
                        return icon;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug(string.Format("No gamepad icon for {0}: {1}", pad, ex.Message));
                }
            }
            return "[" + Name(pad) + "]";
        }

        /// <summary>The game key whose icon stands for this pad button.</summary>
        private static GameKey IconKey(Pad pad)
        {
            // Back, Start and the stick clicks have no icon key here and always show as text.
            switch (pad)
            {
                case Pad.A: return GameKey.Select;
                case Pad.B: return GameKey.Back;
                case Pad.X: return GameKey.Action;
                case Pad.Y: return GameKey.Inventory;
                case Pad.LB: return GameKey.PrevTab;
                case Pad.RB: return GameKey.NextTab;
                case Pad.LT: return GameKey.LeftTrigger;
                case Pad.RT: return GameKey.RightTrigger;
                case Pad.DUp: return GameKey.DpadUp;
                case Pad.DDown: return GameKey.DpadDown;
                case Pad.DLeft: return GameKey.DpadLeft;
                case Pad.DRight: return GameKey.DpadRight;
                default: return null;
            }
        }

        private static string Name(Pad pad)
        {
            switch (pad)
            {
                case Pad.DUp: return "Up";
                case Pad.DDown: return "Down";
                case Pad.DLeft: return "Left";
                case Pad.DRight: return "Right";
                case Pad.LStick: return "L3";
                case Pad.RStick: return "R3";
                default: return pad.ToString();
            }
        }

        /// <summary>Is this inline sprite tag loaded in the current sprite asset?</summary>
        private static bool IconExists(string icon)
        {
            if (string.IsNullOrEmpty(icon) || !icon.StartsWith("<sprite"))
            {
                return false;
            }
            int start = icon.IndexOf("name=\"", StringComparison.Ordinal);
            if (start < 0)
            {
                return false;
            }
            // Skips the six characters of name=", e.g. <sprite name="x"> yields x.
            start += 6;
            int end = icon.IndexOf('"', start);
            if (end < 0)
            {
                return false;
            }
            var asset = TMP_Settings.defaultSpriteAsset;
            // GetSpriteIndexFromName returns -1 for a sprite name the asset does not contain.
            return asset != null && asset.GetSpriteIndexFromName(icon.Substring(start, end - start)) >= 0;
        }
    }
}
