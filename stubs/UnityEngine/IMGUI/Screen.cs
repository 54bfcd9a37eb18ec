// Stand-in for the Unity engine's Screen, Cursor and CursorLockMode so the plug-in runs outside the game.
namespace UnityEngine
{
    // The game window's size in pixels; the host may change it.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // The mouse cursor's visibility and lock; only kept, nothing is drawn.
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }
}
