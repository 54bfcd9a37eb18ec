// Stand-in for the game's WorldLoader so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Holds the world's current branch: the loaded levels and the current one.</summary>
public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public BranchInfo currentBranch = new BranchInfo();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The loaded level the player stands in becomes the current one, as the player walks between levels.</summary>
    private void Update()
    {
        var player = ENT_Player.playerObject;
        if (!player) return;
        foreach (var info in currentBranch.levelTracker)
        {
            var level = info?.GetLevel();
            if (level && level.gameObject.activeInHierarchy && level.GetLocalBounds().Contains(level.transform.InverseTransformPoint(player.transform.position)))
            {
                currentBranch.currentLevel = info;
                return;
            }
        }
    }

    public class BranchInfo
    {
        public LevelInfo currentLevel;
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
    }

    /// <summary>A loaded level and the asset it was made from.</summary>
    public class LevelInfo
    {
        public M_Level level;
        public M_Level.LevelAssetHolder levelAsset;

        public M_Level GetLevel()
        {
            return level;
        }

        public M_Level.LevelAssetHolder GetLevelAssetReference()
        {
            return levelAsset;
        }
    }
}
