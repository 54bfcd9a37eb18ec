// Stand-in for the Input System's Keyboard and Mouse devices so the plug-in runs outside the game.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // The one keyboard; its keys are set by InputHost.
    public class Keyboard
    {
        // Keys 1..OEM5 have controls; IMESelected is not a key.
        internal const int KeyCount = (int)Key.OEM5;

        readonly KeyControl[] keys = new KeyControl[KeyCount];

        Keyboard()
        {
            for (int i = 0; i < KeyCount; i++)
            {
                keys[i] = new KeyControl((Key)(i + 1));
            }
            allKeys = new ReadOnlyArray<KeyControl>(keys);
        }

        public static Keyboard current { get; } = new Keyboard();

        public ReadOnlyArray<KeyControl> allKeys { get; }

        // Indexed by (int)key - 1 like the Input System, throwing outside the key list.
        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key - 1;
                if (index < 0 || index >= keys.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }
                return keys[index];
            }
        }

        public KeyControl numpadPlusKey
        {
            get { return this[Key.NumpadPlus]; }
        }

        public KeyControl numpadMinusKey
        {
            get { return this[Key.NumpadMinus]; }
        }

        // Either shift / either alt key held.
        public ButtonControl shiftKey { get; } = new ButtonControl();
        public ButtonControl altKey { get; } = new ButtonControl();
    }

    // The one mouse; its buttons, wheel and position are set by InputHost.
    public class Mouse
    {
        Mouse()
        {
        }

        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl backButton { get; } = new ButtonControl();
        public ButtonControl forwardButton { get; } = new ButtonControl();

        // This frame's wheel movement; 120 per notch, positive y away from the user.
        public DeltaControl scroll { get; } = new DeltaControl();

        // Pointer position in pixels, bottom-left origin.
        public Vector2Control position { get; } = new Vector2Control();
    }
}
