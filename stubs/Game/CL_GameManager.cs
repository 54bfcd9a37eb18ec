// Stand-in for the game's CL_GameManager so the plug-in runs outside the game.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game manager of a running scene. Its Awake initialises the globals, as in a game start.</summary>
public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    /// <summary>The current gamemode; kept across scene loads.</summary>
    public static M_Gamemode gamemode;
    public static bool showCursor;
    /// <summary>Host-set states read by isDead, IsLoading and IsHardmode.</summary>
    public static bool playerDead;
    public static bool loading;
    public static bool hardmode;

    public ENT_Player localPlayer;
    public bool isPaused;
    public bool lockPlayerInput;

    private void Awake()
    {
        InitializeGlobals();
    }

    /// <summary>Makes this the game manager and takes the scene's player if none is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeGlobals()
    {
        gMan = this;
        if (!localPlayer) localPlayer = ENT_Player.playerObject;
    }

    public static bool isDead()
    {
        return playerDead;
    }

    public static bool IsLoading()
    {
        return loading;
    }

    public static bool IsHardmode()
    {
        return hardmode;
    }

    /// <summary>
    /// The current gamemode's name, "" without one. The two flags pick name variants the game
    /// has; this stand-in has one name per mode.
    /// </summary>
    public static string GetGamemodeName(bool a, bool b)
    {
        return gamemode ? gamemode.name : "";
    }
}
