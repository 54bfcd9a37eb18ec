// Stand-in for Steamworks' SteamApps so the plug-in runs outside the game.
namespace Steamworks
{
    public static class SteamApps
    {
        /// <summary>The game's language as Steam names it ("english", "russian", ...); the host sets it.</summary>
        public static string GameLanguage { get; set; } = "english";
    }
}
