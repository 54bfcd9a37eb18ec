// Stand-in for the game's GameEntity (base of its creatures and the player) so the plug-in runs outside the game.
using UnityEngine;

public class GameEntity : MonoBehaviour
{
}
