// Stand-in for the game's FXManager (the effects manager) so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;

public class FXManager : MonoBehaviour
{
    public static FXManager fxMan;
    /// <summary>Lamps registered with AddLamp, each once.</summary>
    public List<CL_Lamp> lamps = new List<CL_Lamp>();

    private void Awake()
    {
        fxMan = this;
    }

    public void AddLamp(CL_Lamp lamp)
    {
        if (lamp && !lamps.Contains(lamp)) lamps.Add(lamp);
    }
}
