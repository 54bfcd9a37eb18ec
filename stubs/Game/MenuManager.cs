// Stand-in for the game's MenuManager (present while the main menu is loaded) so the plug-in runs outside the game.
using UnityEngine;

public class MenuManager : MonoBehaviour
{
}
