// Stand-in for the two HarmonyX members (BepInEx's Harmony) that Lib.Harmony lacks: both hand on
// to Lib.Harmony. UnpatchSelf is an extension here, not an instance method, so the plug-in's
// capability probe reports runtime patch removal as unavailable.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
