// Stand-in for the Input System's button, key and vector controls so the plug-in runs outside the game.
namespace UnityEngine.InputSystem.Controls
{
    // A button's state: held now, and whether it went down during this frame.
    public class ButtonControl
    {
        bool down;
        bool pressed;

        public bool isPressed
        {
            get { return down; }
        }

        public bool wasPressedThisFrame
        {
            get { return pressed; }
        }

        // A press is counted once, in the frame it happens, even if released in the same frame.
        internal void Set(bool value)
        {
            if (value && !down)
            {
                pressed = true;
            }
            down = value;
        }

        internal void EndFrame()
        {
            pressed = false;
        }

        internal void Clear()
        {
            down = false;
            pressed = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue()
        {
            return value;
        }
    }

    public class DeltaControl : Vector2Control
    {
    }
}
