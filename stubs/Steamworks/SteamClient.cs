// Stand-in for Steamworks' SteamClient so the plug-in runs outside the game.
namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>No Steam client runs here, so this is false. Tests may switch it on to model one.</summary>
        public static bool IsValid { get; internal set; }

        /// <summary>The signed-in account; 0 without a Steam client.</summary>
        public static SteamId SteamId { get; internal set; }
    }
}
