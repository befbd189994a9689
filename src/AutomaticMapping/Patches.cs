/*
 * Hooks the module into the game's Minimap through Harmony. Start registers the icon pack, Update
 * drives the filter, tooltip and navigation each frame, and UpdatePins re-applies pin visibility
 * after the game's own pin pass. A left click may be taken over by navigation, and pin removals
 * are passed to the module's bookkeeping. Most patches check Module.Running; the SetMapMode and
 * InTextInput postfixes run either way.
 */
using HarmonyLib;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// Joins the module to the game's map.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Start")]
        private static void Minimap_Start_Postfix(Minimap __instance)
        {
            if (Module.Running)
                IconPack.Register(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void Minimap_Update_Postfix(Minimap __instance)
        {
            if (!Module.Running)
                return;

            MapFilter.Update(__instance);
            MapFilter.UpdateInput();
            PinTooltip.Update(__instance);
            Navigation.Update(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static bool Minimap_OnMapLeftClick_Prefix(Minimap __instance)
        {
            // Returning false skips the game's OnMapLeftClick, and that happens only when the
            // module runs and navigation has used the click.
            return !Module.Running || !Navigation.OnMapClick(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static void Minimap_UpdatePins_Postfix()
        {
            // Runs after the game's own pin pass, so the filter's show/hide state is applied last.
            if (Module.Running)
                Map.RefreshPins();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        private static void Minimap_SetMapMode_Postfix()
        {
            MapFilter.RefreshSearchPins();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.InTextInput))]
        private static void Minimap_InTextInput_Postfix(ref bool __result)
        {
            // An OR, so a true result from the game stays true and the filter's text input also
            // counts as text input.
            __result |= MapFilter.InTextInput;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), typeof(Minimap.PinData))]
        private static void Minimap_RemovePin_Postfix(Minimap.PinData pin)
        {
            // Runs after the pin is gone, so the handlers only drop their references to it.
            if (Module.Running)
                Map.OnRemovePin(pin);
        }
    }
}
