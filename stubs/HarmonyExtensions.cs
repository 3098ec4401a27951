// Stand-in for the one member of the plugin loader's Harmony fork that Lib.Harmony lacks.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Removes every patch this instance's id owns.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
