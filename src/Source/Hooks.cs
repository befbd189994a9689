using System;
using HarmonyLib;

namespace Automatics
{
    /// <summary>
    /// Game events the modules subscribe to, raised by the plug-in's own permanent patches.
    /// </summary>
    [HarmonyPatch]
    internal static class Hooks
    {
        private static readonly Func<Player, bool> TakeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        public static event Action<Player, ZNetView> OnPlayerAwake;

        /// <summary>Every frame of a player, with whether it takes input.</summary>
        public static event Action<Player, bool> OnPlayerUpdate;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Awake")]
        private static void Player_Awake_Postfix(Player __instance, ZNetView ___m_nview)
        {
            OnPlayerAwake?.Invoke(__instance, ___m_nview);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Player_Update_Postfix(Player __instance)
        {
            OnPlayerUpdate?.Invoke(__instance, TakeInput(__instance));
        }
    }
}
