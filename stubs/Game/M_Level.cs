// Stand-in for the game's M_Level (a level/room) so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A level of the world. The host builds it and fills the fields.</summary>
public class M_Level : MonoBehaviour
{
    public bool safeArea;
    public string levelName;
    public string saveName;
    public Transform spawnPosition;
    /// <summary>The level's entrance point, returned by GetLevelEntrance.</summary>
    public Transform levelEntrance;
    /// <summary>The level's volume in its own local space, returned by GetLocalBounds.</summary>
    public Bounds localBounds;

    public Transform GetLevelEntrance()
    {
        return levelEntrance;
    }

    public Bounds GetLocalBounds()
    {
        return localBounds;
    }

    /// <summary>Makes this level the current level of the world loader's branch.</summary>
    public void SetAsCurrentLevel()
    {
        var branch = WorldLoader.instance ? WorldLoader.instance.currentBranch : null;
        if (branch == null) return;
        if (branch.levelTracker == null) branch.levelTracker = new List<WorldLoader.LevelInfo>();
        var info = branch.levelTracker.Find(i => i != null && i.GetLevel() == this);
        if (info == null)
        {
            info = new WorldLoader.LevelInfo { level = this };
            branch.levelTracker.Add(info);
        }
        branch.currentLevel = info;
    }

    /// <summary>A level asset: its id and the level prefab, plus the data a playlist carries.</summary>
    public class LevelAssetHolder
    {
        public string id;
        public M_Level level;
        public float length;
        public bool setCustomRegionInfo;
        public string region;
        public string subregion;
        public string levelAssetReference;
        public string spawnSettings;
        public List<string> tags;
        public bool pauseGeneration;
    }
}
