using System;
using System.Collections.Generic;
using UnityEngine;

namespace Safehouse
{
    /// <summary>
    /// The safe-zone levels a player can visit: level prefabs marked as safe areas that the game's
    /// asset manager serves under their own name.
    /// </summary>
    internal static class ZoneCatalog
    {
        internal static List<M_Level.LevelAssetHolder> All()
        {
            var zones = new List<M_Level.LevelAssetHolder>();
            foreach (var level in Resources.FindObjectsOfTypeAll<M_Level>())
            {
                // Prefabs have no scene; loaded copies of them are listed by the world loader.
                if (!level.safeArea || level.gameObject.scene.IsValid()) continue;
                var asset = CL_AssetManager.GetLevelAsset(level.name, "");
                if (asset != null && asset.level == level && !string.IsNullOrWhiteSpace(asset.id)) zones.Add(asset);
            }
            return zones;
        }

        internal static bool Named(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Replace("(Clone)", "").Trim();
            foreach (var zone in All())
                if (string.Equals(zone.level.name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(zone.level.levelName, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
