using HarmonyLib;

namespace Automatics.AutomaticStorage
{
    /// <summary>
    /// Joins the slot locks to the game: the lock gesture on the player grid, the icons on its
    /// redraw and the lock sprite from the server list.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        // A click used as a lock gesture does not reach the game.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGrid), "OnLeftClick")]
        private static bool InventoryGrid_OnLeftClick_Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            // A Harmony prefix returning false skips the game's method, so the click is swallowed
            // exactly when ToggleFromClick returns true.
            return !SlotLocks.ToggleFromClick(__instance, clickHandler);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
        private static void InventoryGrid_UpdateInventory_Postfix(InventoryGrid __instance, Player player)
        {
            InventoryGui gui = InventoryGui.instance;
            // This fires for every grid, container grids included, and only the player's own grid
            // gets icons. A missing or destroyed InventoryGui fails the Unity bool check.
            if (gui && __instance == gui.m_playerGrid)
                SlotLocks.RefreshIcons(__instance, player);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ServerListGui), "Awake")]
        private static void ServerListGui_Awake_Postfix()
        {
            if (Module.Running)
                SlotLocks.CaptureSprite();
        }
    }
}
