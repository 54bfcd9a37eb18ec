// Host side of the Input System stand-in: the host sets keys, mouse buttons, wheel and pointer here each frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputHost
    {
        // A key going down counts as pressed this frame; it stays held until set up again.
        public static void SetKey(Key k, bool down)
        {
            Keyboard kb = Keyboard.current;
            kb[k].Set(down);
            kb.shiftKey.Set(kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed);
            kb.altKey.Set(kb[Key.LeftAlt].isPressed || kb[Key.RightAlt].isPressed);
        }

        // 0 left, 1 right, 2 middle, 3 back, 4 forward.
        public static void SetMouseButton(int b, bool down)
        {
            Button(b).Set(down);
        }

        static ButtonControl Button(int b)
        {
            Mouse m = Mouse.current;
            switch (b)
            {
                case 0: return m.leftButton;
                case 1: return m.rightButton;
                case 2: return m.middleButton;
                case 3: return m.backButton;
                default: return m.forwardButton;
            }
        }

        // Wheel movement for this frame only (120 per notch, positive y away from the user).
        public static void SetScroll(Vector2 s)
        {
            Mouse.current.scroll.value = s;
        }

        // Pointer position in Input System coordinates (bottom-left origin).
        public static void SetMousePosition(Vector2 p)
        {
            Mouse.current.position.value = p;
        }

        // Every key and mouse button the host drives.
        static IEnumerable<ButtonControl> Buttons()
        {
            foreach (KeyControl k in Keyboard.current.allKeys)
            {
                yield return k;
            }
            yield return Keyboard.current.shiftKey;
            yield return Keyboard.current.altKey;
            for (int b = 0; b < 5; b++)
            {
                yield return Button(b);
            }
        }

        // End of a frame: presses stop counting as new, the wheel stops.
        public static void EndFrame()
        {
            foreach (ButtonControl c in Buttons())
            {
                c.EndFrame();
            }
            Mouse.current.scroll.value = new Vector2(0f, 0f);
        }

        // Everything released and still (fresh worlds).
        public static void Reset()
        {
            foreach (ButtonControl c in Buttons())
            {
                c.Clear();
            }
            Mouse.current.scroll.value = new Vector2(0f, 0f);
            Mouse.current.position.value = new Vector2(0f, 0f);
        }
    }
}
