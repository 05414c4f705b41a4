// Stand-in for the Unity engine (UnityEngine): legacy Input and a small part of the Input System (keyboard, mouse, one gamepad).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine {
    public enum KeyCode {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => down.Contains(key);
        // Not Unity API: press (true) or release (false) a key.
        public static void SetKey(KeyCode key, bool held) { if (held) down.Add(key); else down.Remove(key); }
        internal static bool Held(KeyCode key, bool lastFrame) => (lastFrame ? before : down).Contains(key);
        internal static void EndFrame() { before.Clear(); before.UnionWith(down); Gamepad.current.EndFrame(); }
        internal static void Reset() { down.Clear(); before.Clear(); Gamepad.current.Release(); }
    }
}

namespace UnityEngine.InputSystem {
    public class ButtonControl {
        internal bool now, was;
        public bool isPressed => now;
    }

    public class Gamepad {
        readonly Dictionary<string, ButtonControl> buttons = new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "leftStickButton", "rightStickButton", "startButton", "selectButton" }
            .ToDictionary(n => n, n => new ButtonControl(), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A gamepad is always present here, so this is never null, whereas in the Input System it
        /// is null when no gamepad is connected.
        /// </summary>
        public static Gamepad current { get; } = new Gamepad();
        public ButtonControl this[string controlName] => controlName != null && buttons.TryGetValue(controlName, out var button) ? button : null;
        // Not Unity API: press (true) or release (false) a button.
        public void SetButton(string controlName, bool pressed) => (this[controlName] ?? throw new ArgumentException("Unknown gamepad control: " + controlName)).now = pressed;
        internal void EndFrame() { foreach (var button in buttons.Values) button.was = button.now; }
        internal void Release() { foreach (var button in buttons.Values) button.now = button.was = false; }
    }

    public struct InputBinding { public string effectivePath; }

    // Bindings are read straight from the devices: "<Keyboard>/e", "<Mouse>/leftButton", "<Gamepad>/leftShoulder".
    public class InputAction {
        readonly List<InputBinding> list = new List<InputBinding>();
        public IReadOnlyList<InputBinding> bindings => list;
        public void AddBinding(string path) => list.Add(new InputBinding { effectivePath = path });
        /// <summary>
        /// No Enable call is needed here, whereas in the Input System a disabled action never
        /// reports a press.
        /// </summary>
        public bool IsPressed() => Held(false);
        public bool WasPressedThisFrame() => Held(false) && !Held(true);
        bool Held(bool lastFrame) => list.Any(b => Held(b.effectivePath, lastFrame));
        static bool Held(string path, bool lastFrame) {
            int slash = path.IndexOf('/');
            string device = path.Substring(0, slash), control = path.Substring(slash + 1);
            if (device == "<Gamepad>") { var button = Gamepad.current[control]; return button != null && (lastFrame ? button.was : button.now); }
            var key = device == "<Mouse>" ? KeyCode.Mouse0 + Array.IndexOf(new[] { "leftButton", "rightButton", "middleButton" }, control)
                : control == "leftCtrl" ? KeyCode.LeftControl : Enum.Parse<KeyCode>(control, true);
            return Input.Held(key, lastFrame);
        }
    }
}
