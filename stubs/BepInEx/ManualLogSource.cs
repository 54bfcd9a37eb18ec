// Stand-in for BepInEx's ManualLogSource so the plug-in runs outside the game.
using System;

namespace BepInEx.Logging
{
    /// <summary>Writes BepInEx-style lines, e.g. "[Info   :CustomSafeZone] text", to standard output.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
