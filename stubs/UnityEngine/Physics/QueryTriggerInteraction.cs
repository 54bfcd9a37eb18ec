// Stand-in for the Unity engine's QueryTriggerInteraction so the plug-in runs outside the game.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }
}
