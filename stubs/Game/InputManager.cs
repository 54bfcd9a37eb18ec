// Stand-in for the game's InputManager (named game buttons and look input) so the plug-in runs outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Reports the game's buttons and look input from the state the host sets each frame.</summary>
public static class InputManager
{
    /// <summary>Buttons held this frame.</summary>
    public static HashSet<string> hostDown = new HashSet<string>();
    /// <summary>Buttons pressed this frame; the host clears it after the frame.</summary>
    public static HashSet<string> hostPressed = new HashSet<string>();
    /// <summary>Buttons released this frame; the host clears it after the frame.</summary>
    public static HashSet<string> hostReleased = new HashSet<string>();
    /// <summary>This frame's look (mouse or stick) input.</summary>
    public static Vector2 hostLook;

    // One state object per button, updated on each read, as the game keeps its buttons.
    private static readonly Dictionary<string, ButtonInput> buttons = new Dictionary<string, ButtonInput>();

    /// <summary>The state of a game button: Pressed while held, Down the frame it went down, Up the frame it was let go.</summary>
    public class ButtonInput
    {
        public string name;
        public string action;
        public string altAction;
        public bool Pressed;
        public bool Down;
        public bool Up;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ButtonInput GetButton(string name)
    {
        if (name == null) return null;
        if (!buttons.TryGetValue(name, out var button)) buttons[name] = button = new ButtonInput { name = name, action = name };
        // As in the engine's default input axes, the hands' Fire1 and Fire2 are also the left and right mouse buttons.
        var mouse = name == "Fire1" ? Mouse.current.leftButton : name == "Fire2" ? Mouse.current.rightButton : null;
        button.Down = hostPressed.Contains(name) || (mouse != null && mouse.wasPressedThisFrame);
        button.Pressed = button.Down || hostDown.Contains(name) || (mouse != null && mouse.isPressed);
        button.Up = hostReleased.Contains(name);
        return button;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetLookVector()
    {
        return hostLook;
    }
}
