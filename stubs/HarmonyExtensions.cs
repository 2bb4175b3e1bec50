// Stand-in for the one member of the loader's Harmony fork that the Harmony package on NuGet
// lacks: Harmony.UnpatchSelf(). See README.md.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch applied under this instance's id, and no other.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
