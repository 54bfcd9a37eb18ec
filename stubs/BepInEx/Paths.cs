// Stand-in for BepInEx's Paths so the plug-in runs outside the game.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files; the host sets it (default ./config).</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }
}
