// Stand-in for the game's ENV_RationVendor so the plug-in runs outside the game.
using UnityEngine;

public class ENV_RationVendor : MonoBehaviour
{
}
