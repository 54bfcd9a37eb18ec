// Stand-in for the game's CL_Handhold (a grippable surface) so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class CL_Handhold : MonoBehaviour
{
    public bool secure;
    public bool useSharedHandholdMaterial;
    public List<HandholdModule> modules;
    public UnityEvent activeEvent;
    public UnityEvent stopEvent;
    public UnityEvent hammerEvent;
    /// <summary>True while a hand holds this surface; the host sets it when the player grabs.</summary>
    public bool held;

    /// <summary>Lets go of every hand on the surface and fires stopEvent if one was holding.</summary>
    public void ForceDropHands()
    {
        if (!held) return;
        held = false;
        stopEvent?.Invoke();
    }
}
