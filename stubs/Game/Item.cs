// Stand-in for the game's Item (an item's definition data) so the plug-in runs outside the game.
using System;
using System.Collections.Generic;

[Serializable]
public class Item
{
    public string prefabName;
    public string itemName;
    public string itemTag;
    public List<string> itemTags;
    /// <summary>The model held in the hand, if any.</summary>
    public HandItem handItemAsset;
    public List<ItemExecutionModule> executionModules;
    /// <summary>The pickable world object of this item, if any.</summary>
    public Item_Object itemAsset;
}
