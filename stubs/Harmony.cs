// Stand-in for the member that only the loader's fork of Harmony has: it hands on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyFork
{
    public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
}
