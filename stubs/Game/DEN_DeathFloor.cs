// Stand-in for the game's DEN_DeathFloor (the kill plane under the world) so the plug-in runs outside the game.
using UnityEngine;

public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Moves the kill plane to pos.</summary>
    public void Teleport(Vector3 pos)
    {
        transform.position = pos;
    }
}
