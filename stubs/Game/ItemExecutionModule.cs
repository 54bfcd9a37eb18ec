// Stand-in for the game's item execution modules (what using an item does) so the plug-in runs outside the game.
public class ItemExecutionModule
{
}

public class ItemExecutionModule_Grenade : ItemExecutionModule
{
}
