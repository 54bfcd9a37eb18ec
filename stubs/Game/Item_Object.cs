// Stand-in for the game's Item_Object (an item in the world or as a prefab) so the plug-in runs outside the game.
using UnityEngine;

public class Item_Object : MonoBehaviour
{
    public Item itemData;
}
