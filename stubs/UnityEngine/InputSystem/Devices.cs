// Stand-in for the Unity engine (Input System): the keyboard and the mouse.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        internal readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        Keyboard()
        {
            // Only these keys and the ten digits exist here, while Unity's Keyboard has a control
            // for every key.
            foreach (string name in new[] { "w", "a", "s", "d", "q", "e", "r", "l", "upArrow", "downArrow", "leftArrow", "rightArrow",
                "leftShift", "rightShift", "home", "backspace", "escape", "f9" })
                keys[name] = new KeyControl();
            for (int digit = 0; digit <= 9; digit++)
                keys["digit" + digit] = new KeyControl();
        }

        /// <summary>
        /// This is always present here, while Unity's Keyboard.current is null when no keyboard is
        /// connected. The same holds for Mouse.current.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl wKey => keys["w"];
        public KeyControl aKey => keys["a"];
        public KeyControl sKey => keys["s"];
        public KeyControl dKey => keys["d"];
        public KeyControl qKey => keys["q"];
        public KeyControl eKey => keys["e"];
        public KeyControl rKey => keys["r"];
        public KeyControl lKey => keys["l"];
        public KeyControl upArrowKey => keys["upArrow"];
        public KeyControl downArrowKey => keys["downArrow"];
        public KeyControl leftArrowKey => keys["leftArrow"];
        public KeyControl rightArrowKey => keys["rightArrow"];
        public KeyControl leftShiftKey => keys["leftShift"];
        public KeyControl rightShiftKey => keys["rightShift"];
        public KeyControl homeKey => keys["home"];
        public KeyControl backspaceKey => keys["backspace"];
        public KeyControl escapeKey => keys["escape"];
        public KeyControl f9Key => keys["f9"];
        public KeyControl digit0Key => keys["digit0"];
        public KeyControl digit1Key => keys["digit1"];
        public KeyControl digit2Key => keys["digit2"];
        public KeyControl digit3Key => keys["digit3"];
        public KeyControl digit4Key => keys["digit4"];
        public KeyControl digit5Key => keys["digit5"];
        public KeyControl digit6Key => keys["digit6"];
        public KeyControl digit7Key => keys["digit7"];
        public KeyControl digit8Key => keys["digit8"];
        public KeyControl digit9Key => keys["digit9"];
    }

    /// <summary>
    /// Only the left and right buttons exist here, while Unity's Mouse also has middle, forward and
    /// back buttons.
    /// </summary>
    public sealed class Mouse
    {
        internal Vector2 wantedPosition, pendingScroll;
        Vector2 lastPosition;

        Mouse() { }

        public static Mouse current { get; } = new Mouse();

        /// <summary>Pixels, origin at the bottom left of the screen.</summary>
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        internal void NextFrame()
        {
            lastPosition = position.value;
            position.value = wantedPosition;
            delta.value = position.value - lastPosition;
            scroll.value = pendingScroll;
            pendingScroll = Vector2.zero;
            leftButton.NextFrame();
            rightButton.NextFrame();
        }

        internal void Reset()
        {
            wantedPosition = pendingScroll = lastPosition = position.value = delta.value = scroll.value = Vector2.zero;
            leftButton.Reset();
            rightButton.Reset();
        }
    }
}
