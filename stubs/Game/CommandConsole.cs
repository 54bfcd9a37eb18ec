// Stand-in for the game's CommandConsole (the developer console) so the plug-in runs outside the game.
public static class CommandConsole
{
    /// <summary>Whether the console is open; the host sets it.</summary>
    public static bool consoleVisible;

    public static bool IsConsoleVisible()
    {
        return consoleVisible;
    }
}
