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
        public static bool GetKeyDown(KeyCode key) => down.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !down.Contains(key) && before.Contains(key);
        // Not Unity API: press (true) or release (false) a key.
        public static void SetKey(KeyCode key, bool held) { if (held) down.Add(key); else down.Remove(key); }
        internal static bool HeldLastFrame(KeyCode key) => before.Contains(key);
        internal static void EndFrame() { before.Clear(); before.UnionWith(down); Gamepad.current.EndFrame(); }
        internal static void Reset() { down.Clear(); before.Clear(); Gamepad.current.Release(); }
    }
}

namespace UnityEngine.InputSystem {
    public class ButtonControl {
        internal bool now, was;
        internal ButtonControl(string name) { this.name = name; }
        public string name { get; }
        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !was;
        public bool wasReleasedThisFrame => !now && was;
    }

    public class Gamepad {
        readonly Dictionary<string, ButtonControl> buttons = new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "leftStickButton", "rightStickButton", "startButton", "selectButton" }
            .ToDictionary(n => n, n => new ButtonControl(n), StringComparer.OrdinalIgnoreCase);
        public static Gamepad current { get; } = new Gamepad();
        public ButtonControl this[string controlName] => controlName != null && buttons.TryGetValue(controlName, out var b) ? b : null;
        public ButtonControl buttonSouth => buttons["buttonSouth"];
        public ButtonControl buttonEast => buttons["buttonEast"];
        public ButtonControl buttonWest => buttons["buttonWest"];
        public ButtonControl buttonNorth => buttons["buttonNorth"];
        public ButtonControl leftShoulder => buttons["leftShoulder"];
        public ButtonControl rightShoulder => buttons["rightShoulder"];
        public ButtonControl leftTrigger => buttons["leftTrigger"];
        public ButtonControl rightTrigger => buttons["rightTrigger"];
        public ButtonControl leftStickButton => buttons["leftStickButton"];
        public ButtonControl rightStickButton => buttons["rightStickButton"];
        public ButtonControl startButton => buttons["startButton"];
        public ButtonControl selectButton => buttons["selectButton"];
        // Not Unity API: press (true) or release (false) a button.
        public void SetButton(string controlName, bool pressed) => (this[controlName] ?? throw new ArgumentException("Unknown gamepad control: " + controlName)).now = pressed;
        internal void EndFrame() { foreach (var b in buttons.Values) b.was = b.now; }
        internal void Release() { foreach (var b in buttons.Values) b.now = b.was = false; }
    }

    public struct InputBinding {
        public InputBinding(string path) : this() { this.path = path; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public enum InputActionType { Value, Button, PassThrough }

    // Bindings are read straight from the devices: "<Keyboard>/e", "<Mouse>/leftButton", "<Gamepad>/leftShoulder".
    public class InputAction {
        readonly List<InputBinding> list = new List<InputBinding>();
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null) {
            this.name = name; this.type = type;
            if (binding != null) AddBinding(binding);
        }
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => list;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void AddBinding(string path) => list.Add(new InputBinding(path));
        public void ApplyBindingOverride(int bindingIndex, string path) { var b = list[bindingIndex]; b.overridePath = path; list[bindingIndex] = b; }
        public bool IsPressed() => Held(false);
        public bool WasPressedThisFrame() => Held(false) && !Held(true);
        public bool WasReleasedThisFrame() => !Held(false) && Held(true);
        bool Held(bool lastFrame) => list.Any(b => Held(b.effectivePath, lastFrame));
        static bool Held(string path, bool lastFrame) {
            int slash = path?.IndexOf('/') ?? -1;
            if (slash < 0) return false;
            string device = path.Substring(0, slash).Trim('<', '>', '*').ToLowerInvariant(), control = path.Substring(slash + 1);
            KeyCode key = KeyCode.None;
            if (device == "gamepad") { var b = Gamepad.current[control]; return b != null && (lastFrame ? b.was : b.now); }
            if (device == "mouse") key = control == "leftButton" ? KeyCode.Mouse0 : control == "rightButton" ? KeyCode.Mouse1 : control == "middleButton" ? KeyCode.Mouse2 : KeyCode.None;
            if (device == "keyboard") key = Key(control);
            return key != KeyCode.None && (lastFrame ? Input.HeldLastFrame(key) : Input.GetKey(key));
        }
        static KeyCode Key(string control) {
            if (control.Length == 1 && char.IsDigit(control[0])) return KeyCode.Alpha0 + (control[0] - '0');
            switch (control.ToLowerInvariant()) {
                case "enter": return KeyCode.Return;
                case "leftctrl": return KeyCode.LeftControl;
                case "rightctrl": return KeyCode.RightControl;
            }
            return !char.IsDigit(control[0]) && Enum.TryParse(control, true, out KeyCode k) ? k : KeyCode.None;
        }
    }
}
