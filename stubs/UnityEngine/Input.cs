// Stand-in for the Unity engine: the Input System's keyboard and mouse. The host queues presses,
// releases and mouse movement; each frame takes what was queued. Own code written from what the scripts call.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        /// <summary>
        /// Only these keys exist here; Unity's Key enum also has digits, punctuation, function keys
        /// and more, so other names fail to parse.
        /// </summary>
        None, Space, Enter, Tab, Escape, LeftShift, RightShift, LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public class ButtonControl
    {
        bool pressed, queuedDown, queuedUp;
        int pressedFrame = -1, releasedFrame = -1;

        /// <summary>Held now; a press is queued by the host and taken at the start of the next frame.</summary>
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;

        internal void Queue(bool down)
        {
            if (down) queuedDown = true;
            else queuedUp = true;
        }

        internal void Update()
        {
            if (queuedDown && !pressed) { pressed = true; pressedFrame = Time.frameCount; }
            if (queuedUp && pressed) { pressed = false; releasedFrame = Time.frameCount; }
            queuedDown = queuedUp = false;
        }

        internal void ResetState()
        {
            pressed = queuedDown = queuedUp = false;
            pressedFrame = releasedFrame = -1;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        Vector2 value, queued;

        public Vector2 ReadValue() => value;
        internal void Queue(Vector2 delta) => queued += delta;
        internal void Update() { value = queued; queued = Vector2.zero; }
        internal void ResetState() => value = queued = Vector2.zero;
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key))) keys[key] = new KeyControl();
        }

        /// <summary>
        /// Never null here; Unity's Keyboard.current is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => keys[key];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl eKey => keys[Key.E];
        public KeyControl fKey => keys[Key.F];
        public KeyControl gKey => keys[Key.G];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];

        internal void Update() { foreach (KeyControl key in keys.Values) key.Update(); }
        internal void ResetState() { foreach (KeyControl key in keys.Values) key.ResetState(); }
    }

    public sealed class Mouse
    {
        Mouse() { }

        /// <summary>
        /// Never null here, unlike Unity's Mouse.current; Unity's mouse also has position, scroll,
        /// and right and middle buttons.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();

        internal void Update() { leftButton.Update(); delta.Update(); }
        internal void ResetState() { leftButton.ResetState(); delta.ResetState(); }
    }
}
