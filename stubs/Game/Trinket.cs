// Stand-in for the game's trinket asset so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;

public class Trinket : ScriptableObject
{
    /// <summary>Items the trinket gives the player; may be null or empty.</summary>
    public List<Item_Object> itemsToGrant;
    public Sprite icon;
    public string title;
}
