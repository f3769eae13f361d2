// Stand-in for HarmonyX's UnpatchSelf (the Harmony that MelonLoader ships), handed on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
