// Stand-in for the game's CL_AssetManager so the plug-in runs outside the game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Serves the level, gamemode and item assets the host puts in its lists.</summary>
public class CL_AssetManager : MonoBehaviour
{
    /// <summary>The item and trinket database; the host sets it.</summary>
    public static WKAssetDatabase baseDatabase;
    /// <summary>The asset manager; set by Awake (or the host), null while the game is loading.</summary>
    public static CL_AssetManager instance;

    public List<M_Level.LevelAssetHolder> levelAssets = new List<M_Level.LevelAssetHolder>();
    public List<M_Gamemode> gamemodeAssets = new List<M_Gamemode>();

    private void Awake()
    {
        instance = this;
    }

    public static CL_AssetManager GetAssetManager()
    {
        return instance ? instance : null;
    }

    /// <summary>The level asset with this id (any case), or null. The second argument is not used here.</summary>
    public static M_Level.LevelAssetHolder GetLevelAsset(string id, string group)
    {
        var manager = GetAssetManager();
        if (manager == null || id == null) return null;
        return manager.levelAssets.Find(a => a != null && string.Equals(a.id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The gamemode asset with this name (any case), or null. The second argument is not used here.</summary>
    public static M_Gamemode GetGamemodeAsset(string name, string group)
    {
        var manager = GetAssetManager();
        if (manager == null || name == null) return null;
        return manager.gamemodeAssets.Find(g => g && string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase));
    }
}
