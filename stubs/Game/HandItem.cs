// Stand-in for the game's held-item classes (the base and its melee, shoot and scissors kinds) so the plug-in runs outside the game.
using UnityEngine;

/// <summary>The model of an item held in the hand.</summary>
public class HandItem : MonoBehaviour
{
}

public class HandItem_Melee : HandItem
{
}

public class HandItem_Shoot : HandItem
{
}

public class HandItem_Scissors : HandItem
{
}
