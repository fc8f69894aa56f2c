// Stand-in for the Input System package (UnityEngine.InputSystem): keyboard and mouse state set by the player's commands.
// Keyboard.current and Mouse.current always exist. The frame loop calls Input.BeginFrame() once at the start of each
// frame; it turns the keys held or pressed by the commands into this frame's state (isPressed, wasPressedThisFrame)
// and sends the matching KeyDown/KeyUp events to IMGUI.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        A, B, D, E, F, G, M, Q, R, S, T, W, Y,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7,
        Space, Enter, NumpadEnter, Escape, Backspace, Delete, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow, LeftShift, RightShift,
        F1, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        internal bool held, pulse, now, before;

        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;

        internal void Step()
        {
            before = now && !(pulse && !held);   // a press right after a one-frame press is a new press
            now = held || pulse;
            pulse = false;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        internal readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key))) keys[k] = new KeyControl();
        }

        public KeyControl this[Key key] => keys[key];
        public ButtonControl anyKey { get; } = new ButtonControl();

        public KeyControl aKey => keys[Key.A];
        public KeyControl bKey => keys[Key.B];
        public KeyControl dKey => keys[Key.D];
        public KeyControl eKey => keys[Key.E];
        public KeyControl fKey => keys[Key.F];
        public KeyControl gKey => keys[Key.G];
        public KeyControl mKey => keys[Key.M];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S];
        public KeyControl tKey => keys[Key.T];
        public KeyControl wKey => keys[Key.W];
        public KeyControl yKey => keys[Key.Y];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl digit4Key => keys[Key.Digit4];
        public KeyControl digit5Key => keys[Key.Digit5];
        public KeyControl digit6Key => keys[Key.Digit6];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl deleteKey => keys[Key.Delete];
        public KeyControl homeKey => keys[Key.Home];
        public KeyControl endKey => keys[Key.End];
        public KeyControl pageUpKey => keys[Key.PageUp];
        public KeyControl pageDownKey => keys[Key.PageDown];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl f1Key => keys[Key.F1];
        public KeyControl f5Key => keys[Key.F5];
        public KeyControl f6Key => keys[Key.F6];
        public KeyControl f7Key => keys[Key.F7];
        public KeyControl f8Key => keys[Key.F8];
        public KeyControl f9Key => keys[Key.F9];
        public KeyControl f10Key => keys[Key.F10];
        public KeyControl f11Key => keys[Key.F11];
        public KeyControl f12Key => keys[Key.F12];
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        internal Vector2 pendingDelta, pendingScroll;

        private Mouse() { }

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    /// <summary>Actions of the other game's scripts; nothing binds them, so they read as idle.</summary>
    public class InputAction
    {
        public void Enable() { }
        public void Disable() { }
        public T ReadValue<T>() where T : struct => default;
        public bool WasPressedThisFrame() => false;
        public bool IsPressed() => false;
    }

    public class InputActionReference : Object
    {
        public InputAction action { get; } = new InputAction();
    }

    public class InputSettings
    {
        public enum BackgroundBehavior { IgnoreFocus }

        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; } = new InputSettings();
    }
}

namespace UnityEngine
{
    /// <summary>The stand-in's input state as the player's commands set it (not Unity's legacy Input class).
    /// Key names are the Key enum's, case-insensitive: W, E, Space, Enter, Escape, F1, LeftShift, Digit1...</summary>
    internal static class Input
    {
        /// <summary>Start of each frame: this frame's key and button states from the commands, the mouse delta and
        /// scroll set since the last frame, and IMGUI KeyDown/KeyUp events for keys that changed.</summary>
        internal static void BeginFrame()
        {
            var kb = Keyboard.current;
            bool any = false;
            foreach (var pair in kb.keys)
            {
                bool was = pair.Value.now;
                pair.Value.Step();
                any |= pair.Value.now;
                if ((pair.Value.now != was || pair.Value.wasPressedThisFrame) && Enum.TryParse(pair.Key.ToString(), out KeyCode code)) GUI.QueueKey(code, pair.Value.now);
            }
            kb.anyKey.held = any;
            kb.anyKey.Step();

            var m = Mouse.current;
            m.leftButton.Step();
            m.rightButton.Step();
            m.delta.value = m.pendingDelta;
            m.scroll.value = m.pendingScroll;
            m.pendingDelta = m.pendingScroll = new Vector2(0f, 0f);
        }

        /// <summary>`key NAME S`: holds (true) or releases (false) a key. False when the name is unknown.</summary>
        internal static bool SetKey(string name, bool down)
        {
            var k = Find(name);
            if (k != null) k.held = down;
            return k != null;
        }

        /// <summary>`press NAME`: the key is down for the next frame only.</summary>
        internal static bool PressKey(string name)
        {
            var k = Find(name);
            if (k != null) k.pulse = true;
            return k != null;
        }

        /// <summary>`mouse DX DY`: the mouse delta of the next frame (pixels; y up).</summary>
        internal static void MoveMouse(float dx, float dy)
        {
            var m = Mouse.current;
            m.pendingDelta = new Vector2(m.pendingDelta.x + dx, m.pendingDelta.y + dy);
        }

        /// <summary>The scroll wheel's value for the next frame.</summary>
        internal static void Scroll(float dy)
        {
            var m = Mouse.current;
            m.pendingScroll = new Vector2(0f, m.pendingScroll.y + dy);
        }

        private static KeyControl Find(string name) =>
            !string.IsNullOrEmpty(name) && char.IsLetter(name[0]) && Enum.TryParse(name, true, out Key key) ? Keyboard.current[key] : null;
    }
}
