// Stand-in for the game's ENV_VendingMachine so the plug-in runs outside the game.
using UnityEngine;

public class ENV_VendingMachine : MonoBehaviour
{
    /// <summary>Where the machine puts what it sells; may be null.</summary>
    public Transform spawnSpot;
}
