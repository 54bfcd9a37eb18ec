// Stand-in for Steamworks' SteamId so the plug-in runs outside the game.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }
}
