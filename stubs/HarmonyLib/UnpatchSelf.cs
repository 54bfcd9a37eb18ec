// Stand-in for HarmonyX's Harmony.UnpatchSelf, which BepInEx ships and the Lib.Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
