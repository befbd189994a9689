using BepInEx.Bootstrap;
using HarmonyLib;

namespace Automatics
{
    /// <summary>
    /// Asks the ConfigurationManager plug-in, when it is loaded, to re-read the settings so its
    /// window shows a changed module state.
    /// </summary>
    internal static class ConfigurationManagerBridge
    {
        private const string Guid = "com.bepis.bepinex.configurationmanager";

        public static void Refresh()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || !info.Instance) return;

            AccessTools.Method(info.Instance.GetType(), "BuildSettingList")?.Invoke(info.Instance, null);
        }
    }
}
