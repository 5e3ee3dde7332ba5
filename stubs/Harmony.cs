/*
 * Stand-in for the one member of BepInEx's Harmony build that Lib.Harmony lacks: UnpatchSelf,
 * handed on to Lib.Harmony's UnpatchAll for this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
