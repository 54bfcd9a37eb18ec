// Stand-in for BepInEx's BepInPlugin attribute so the plug-in runs outside the game.
using System;

namespace BepInEx
{
    /// <summary>The plug-in's identity: GUID (config file name), display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}
