// Stand-in for two members of HarmonyX (the Harmony that BepInEx ships), which Lib.Harmony 2.4.3 lacks;
// both hand on to Lib.Harmony, which does the real work.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static HarmonyMethod GetMergedFromType(this Type type) => HarmonyMethodExtensions.GetMergedFromType(type);

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
