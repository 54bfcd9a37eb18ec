// Stand-in for BepInEx's BaseUnityPlugin so the plug-in runs outside the game.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Base of a plug-in component. Like BepInEx, the constructor reads the type's [BepInPlugin]
    /// and opens the plug-in's config file and log source.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
            Info = meta;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        /// <summary>The plug-in's [BepInPlugin] metadata.</summary>
        public BepInPlugin Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
