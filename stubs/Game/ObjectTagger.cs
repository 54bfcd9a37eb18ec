// Stand-in for the game's ObjectTagger (gameplay tags on an object) so the plug-in runs outside the game.
using System.Collections.Generic;
using UnityEngine;

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public void AddTag(string tag)
    {
        if (!tags.Contains(tag)) tags.Add(tag);
    }
}
