// Stand-in for the game's M_Gamemode (a gamemode asset) so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;

public class M_Gamemode : ScriptableObject
{
    public enum GameType
    {
        STANDARD,
        CALM
    }

    public GameType modeType;
    /// <summary>Levels a run of this mode plays, in order; with a workshop mode the first is loaded.</summary>
    public List<M_Level.LevelAssetHolder> playlistLevelAssets = new List<M_Level.LevelAssetHolder>();
    public bool allowAchievements;
    public bool allowHeightAchievements;
    public bool allowLeaderboardScoring;
    public bool saveRoaches;
    public float gooSpeedMult;
    public float gooSpeedIncreaseMult;
}
