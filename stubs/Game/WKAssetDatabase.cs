// Stand-in for the game's WKAssetDatabase (its item and trinket database) so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    /// <summary>Item prefabs, each with an Item_Object.</summary>
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<Trinket> trinketAssets = new List<Trinket>();
}
