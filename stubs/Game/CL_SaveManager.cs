// Stand-in for the game's CL_SaveManager (run saves) so the plug-in runs outside the game.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

/// <summary>
/// Saves the running session (player pose, current level, gamemode) as JSON in
/// &lt;saveFolder&gt;/&lt;slot&gt;.json, where the slot is the lowercased gamemode name plus
/// "-hardmode" in hard mode, and loads it back.
/// </summary>
public class CL_SaveManager : MonoBehaviour
{
    public static CL_SaveManager instance;
    /// <summary>When set, the game loads the saved session as Game-Main starts.</summary>
    public static bool loadSessionSaveOnLoad;
    /// <summary>Folder of the session files; the host sets it. Without one nothing is saved.</summary>
    public static string saveFolder;

    private static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    private void Awake()
    {
        instance = this;
    }

    /// <summary>What a session file holds.</summary>
    public class SessionSave
    {
        public string gamemode;
        public string level;
        public float[] position;
        public float[] rotation;
    }

    internal static string SlotName(string gamemodeName, bool hard)
    {
        return (gamemodeName ?? "").ToLowerInvariant() + (hard ? "-hardmode" : "");
    }

    private static string SlotPath(string file)
    {
        if (string.IsNullOrEmpty(saveFolder) || string.IsNullOrEmpty(file)) return null;
        return Path.Combine(saveFolder, file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? file : file + ".json");
    }

    private static string CurrentSlot()
    {
        return SlotName(CL_GameManager.GetGamemodeName(false, true), CL_GameManager.IsHardmode());
    }

    /// <summary>
    /// Writes the session to the file named by file, or to the current mode's slot when it is
    /// empty. Returns what was written, or null when there is no folder or no player. The flags
    /// choose game features this stand-in does not have.
    /// </summary>
    public SessionSave SaveSession(bool a, bool b, bool c, string file, bool d)
    {
        var path = SlotPath(string.IsNullOrEmpty(file) ? CurrentSlot() : file);
        var player = Player();
        if (path == null || !player) return null;
        var p = player.transform.position;
        var r = player.transform.rotation;
        var level = WorldLoader.instance ? WorldLoader.instance.currentBranch?.currentLevel?.GetLevel() : null;
        var save = new SessionSave
        {
            gamemode = CL_GameManager.gamemode ? CL_GameManager.gamemode.name : "",
            level = level ? LevelName(level) : "",
            position = new[] { p.x, p.y, p.z },
            rotation = new[] { r.x, r.y, r.z, r.w }
        };
        Directory.CreateDirectory(saveFolder);
        File.WriteAllText(path, JsonSerializer.Serialize(save, json));
        return save;
    }

    public static bool SessionFileExists(string gamemodeName, bool hard)
    {
        var path = SlotPath(SlotName(gamemodeName, hard));
        return path != null && File.Exists(path);
    }

    /// <summary>Loads the current mode's slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadSession()
    {
        return LoadSessionFromFile(CurrentSlot());
    }

    /// <summary>
    /// Reads a session file (a slot name, or a file name under the save folder) and applies it:
    /// the saved gamemode when the asset manager has it, the saved level as the current level
    /// when it is loaded, and the player's pose. False when the file is missing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadSessionFromFile(string file)
    {
        var path = SlotPath(file);
        if (path == null || !File.Exists(path)) return false;
        var save = JsonSerializer.Deserialize<SessionSave>(File.ReadAllText(path), json);
        if (save == null) return false;
        var mode = string.IsNullOrEmpty(save.gamemode) ? null : CL_AssetManager.GetGamemodeAsset(save.gamemode, "");
        if (mode) CL_GameManager.gamemode = mode;
        var branch = WorldLoader.instance ? WorldLoader.instance.currentBranch : null;
        if (branch?.levelTracker != null && !string.IsNullOrEmpty(save.level))
            foreach (var info in branch.levelTracker)
            {
                var level = info?.GetLevel();
                if (level && LevelName(level) == save.level) { level.SetAsCurrentLevel(); break; }
            }
        var player = Player();
        if (player && save.position?.Length == 3 && save.rotation?.Length == 4)
            player.Teleport(new Vector3(save.position[0], save.position[1], save.position[2]),
                new Quaternion(save.rotation[0], save.rotation[1], save.rotation[2], save.rotation[3]), false);
        return true;
    }

    private static ENT_Player Player()
    {
        return CL_GameManager.gMan && CL_GameManager.gMan.localPlayer ? CL_GameManager.gMan.localPlayer : ENT_Player.playerObject;
    }

    private static string LevelName(M_Level level)
    {
        return level.name.Replace("(Clone)", "").Trim();
    }
}
