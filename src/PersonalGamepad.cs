using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace PersonalGamepad {
    /// <summary>
    /// The pad's buttons by native name; None disables the binding. L1 is the left shoulder (LB).
    /// </summary>
    internal enum PadButton { None, L1, R1, L2, R2, L3, R3, South, East, West, North, Start, Select }

    internal sealed class GamepadControls {
        // Control names of the pad, in PadButton order after None.
        private static readonly string[] Controls = { null, "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger", "leftStickButton", "rightStickButton", "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "startButton", "selectButton" };
        /// <summary>
        /// Asked whether a native action bound to the pad button should read as not pressed.
        /// </summary>
        internal static Func<InputKey, PadButton, bool> Reservation;
        private readonly Func<bool> ready;
        private bool active;
        internal GamepadControls(Func<bool> ready) { this.ready = ready; }
        // The readiness is sampled once a frame, so the input patches do not ask for it on every read.
        internal void Tick() { active = ready(); }
        internal bool PadHeld(PadButton button) {
            if (!active || button == PadButton.None) return false;
            var control = Gamepad.current?[Controls[(int)button]];
            return control != null && control.isPressed;
        }
        internal bool Held(KeyboardShortcut key, PadButton pad) { return key.IsPressed() || PadHeld(pad); }
        internal static void Install(Harmony harmony) {
            var prefix = new HarmonyMethod(typeof(GamepadControls).GetMethod(nameof(NativeRead), BindingFlags.NonPublic | BindingFlags.Static));
            harmony.Patch(AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyDown)), prefix);
            harmony.Patch(AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyHold)), prefix);
        }
        // A native action bound to a reserved pad button reads as not pressed; the saved bindings stay as they are.
        private static bool NativeRead(InputManager __instance, InputKey __0, ref bool __result) {
            var action = Reservation == null ? null : __instance.GetAction(__0);
            if (action == null) return true;
            foreach (var binding in action.bindings) {
                string path = binding.effectivePath ?? "";
                int index = path.StartsWith("<Gamepad>/") ? Array.IndexOf(Controls, path.Substring("<Gamepad>/".Length)) : -1;
                if (index <= 0 || !Reservation(__0, (PadButton)index)) continue;
                __result = false; return false;
            }
            return true;
        }
    }
}
