// Stand-in for the Unity engine (Input System): button and value controls. A host says which are
// down; each frame of the engine loop turns that into the frame's state and edges.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool wanted;
        bool down, wasDown;

        public bool isPressed => down;
        public bool wasPressedThisFrame => down && !wasDown;
        public bool wasReleasedThisFrame => !down && wasDown;

        internal void NextFrame()
        {
            wasDown = down;
            down = wanted;
        }

        internal void Reset() => wanted = down = wasDown = false;
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}
