// Stand-in for the game's input framework (LazyBearTechnology in the game's assembly): game keys bound to gamepad
// buttons, LazyInput reading each frame's pressed and held keys and the walk direction, and the icon library.
// Stand-in additions: the host presses and holds pad buttons through LazyInput.PressPad/HoldPad/ReleasePad, and clears
// them for a fresh session with ResetPad.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LazyBearTechnology
{
    public sealed class GameKey
    {
        static int count;
        public readonly int value;
        readonly string name;

        GameKey(string name)
        {
            value = count++;
            this.name = name;
        }

        public override string ToString() => name;

        public static readonly GameKey Up = new("Up"), Down = new("Down"), Left = new("Left"), Right = new("Right"),
            Select = new("Select"), Back = new("Back"), Action = new("Action"), Inventory = new("Inventory"),
            PrevTab = new("PrevTab"), NextTab = new("NextTab"), LeftTrigger = new("LeftTrigger"), RightTrigger = new("RightTrigger"),
            Map = new("Map"), Pause = new("Pause"), Run = new("Run"), Camera = new("Camera"),
            DpadUp = new("DpadUp"), DpadDown = new("DpadDown"), DpadLeft = new("DpadLeft"), DpadRight = new("DpadRight");
    }

    public sealed class GamepadButton
    {
        static int count;
        public readonly int value;
        public readonly string name;

        GamepadButton(string name)
        {
            value = count++;
            this.name = name;
        }

        public static readonly GamepadButton A = new("A"), B = new("B"), X = new("X"), Y = new("Y"),
            LB = new("LB"), RB = new("RB"), LT = new("LT"), RT = new("RT"), Back = new("Back"), Start = new("Start"),
            DUp = new("DUp"), DDown = new("DDown"), DLeft = new("DLeft"), DRight = new("DRight"),
            LStick = new("LStick"), RStick = new("RStick"),
            LStickUp = new("LStickUp"), LStickDown = new("LStickDown"), LStickLeft = new("LStickLeft"), LStickRight = new("LStickRight");
    }

    public class GamepadBindingData
    {
        public GameKey gameKey;
        public GamepadButton gamepadButton;
    }

    public class GameBindingsData
    {
        public List<GamepadBindingData> gamepadBindings = new();
    }

    public enum GameKeyIconType { Default }

    public static class ControllerIconLibrary
    {
        // The TMP sprite of the first button bound to the key.
        public static string GetIconId(GameKey key, GameKeyIconType type, bool flag)
        {
            var button = LazyInput.GameBindings?.gamepadBindings.FirstOrDefault(b => b.gameKey == key)?.gamepadButton
                         ?? throw new ArgumentException("no button bound to " + key);
            return "<sprite name=\"pad_" + button.name + "\">";
        }
    }

    [DefaultExecutionOrder(-1000)]
    public class LazyInput : MonoBehaviour
    {
        public static LazyInput Instance;
        public static GameBindingsData GameBindings { get; set; }
        public static bool IsInitialized => Instance != null && GameBindings != null;
        public static bool IsGamepadActive { get; private set; }

        // The host's pad: buttons pressed for the next frame, buttons held down.
        static readonly HashSet<GamepadButton> queued = new(), heldPads = new();
        static readonly HashSet<GameKey> waiting = new();

        List<GameKey> holdedKeys = new(), pressedKeys = new();
        Vector2 direction, direction2;

        internal Vector2 Direction => direction;

        public static void PressPad(GamepadButton b) => queued.Add(b);
        // A button held down was pressed on the frame it went down.
        public static void HoldPad(GamepadButton b)
        {
            if (heldPads.Add(b)) queued.Add(b);
        }

        public static void ReleasePad(GamepadButton b) => heldPads.Remove(b);

        // Held keys stay away from the game until all their buttons are let go.
        public static void WaitForRelease(GameKey key) => waiting.Add(key);

        // A fresh session: no pad state carried over.
        public static void ResetPad()
        {
            queued.Clear();
            heldPads.Clear();
            waiting.Clear();
            IsGamepadActive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            var down = new HashSet<GamepadButton>(queued);
            queued.Clear();
            var held = new HashSet<GamepadButton>(heldPads.Concat(down));
            if (down.Count > 0) IsGamepadActive = true;
            else if (Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Any(Input.GetKeyDown)) IsGamepadActive = false;

            var bindings = GameBindings?.gamepadBindings ?? new List<GamepadBindingData>();
            var heldKeys = bindings.Where(b => held.Contains(b.gamepadButton)).Select(b => b.gameKey).Distinct().ToList();
            waiting.IntersectWith(heldKeys);
            pressedKeys.Clear();
            pressedKeys.AddRange(bindings.Where(b => down.Contains(b.gamepadButton)).Select(b => b.gameKey).Distinct());
            holdedKeys.Clear();
            holdedKeys.AddRange(heldKeys.Where(k => !waiting.Contains(k)));

            // The keyboard walks with W/A/S/D, else the d-pad or the left stick.
            Vector2 Axis(Func<int, bool> on) => new Vector2((on(3) ? 1f : 0f) - (on(2) ? 1f : 0f), (on(0) ? 1f : 0f) - (on(1) ? 1f : 0f));
            KeyCode[] keys = { KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D };
            GamepadButton[] pad = { GamepadButton.DUp, GamepadButton.DDown, GamepadButton.DLeft, GamepadButton.DRight };
            GamepadButton[] stick = { GamepadButton.LStickUp, GamepadButton.LStickDown, GamepadButton.LStickLeft, GamepadButton.LStickRight };
            direction = Axis(i => Input.GetKey(keys[i]));
            if (direction.x == 0f && direction.y == 0f) direction = Axis(i => held.Contains(pad[i]) || held.Contains(stick[i]));
            direction2 = Vector2.zero;
        }
    }
}
