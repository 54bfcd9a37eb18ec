// Stand-in for the game's HandholdModule (an add-on behaviour of a handhold) so the plug-in runs outside the game.
public class HandholdModule
{
}
