// Stand-in for the Unity engine: the host's side of input (not part of Unity).
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Holds a key down (or lets it go) from the next frame; names as the controls, e.g. "w", "escape", "digit1".</summary>
        public static void SetKey(string key, bool down)
        {
            if (!Keyboard.current.keys.TryGetValue(key, out KeyControl control))
                throw new ArgumentException("Unknown key: " + key + ".", nameof(key));
            control.wanted = down;
        }

        /// <summary>"left" or "right".</summary>
        public static void SetMouseButton(string button, bool down)
        {
            ButtonControl control = button == "left" ? Mouse.current.leftButton : button == "right" ? Mouse.current.rightButton
                : throw new ArgumentException("Unknown mouse button: " + button + ".", nameof(button));
            control.wanted = down;
        }

        /// <summary>The pointer in pixels, origin at the bottom left.</summary>
        public static void SetPointer(Vector2 pixels) => Mouse.current.wantedPosition = pixels;

        /// <summary>Wheel movement delivered in the next frame.</summary>
        public static void Scroll(float dy) => Mouse.current.pendingScroll += new Vector2(0f, dy);

        static void NextInputFrame()
        {
            foreach (KeyControl key in Keyboard.current.keys.Values)
                key.NextFrame();
            Mouse.current.NextFrame();
        }

        static void ResetInput()
        {
            foreach (KeyControl key in Keyboard.current.keys.Values)
                key.Reset();
            Mouse.current.Reset();
        }
    }
}
