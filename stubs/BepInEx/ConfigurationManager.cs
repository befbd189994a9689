// Stand-in for the ConfigurationManager plug-in (another BepInEx plug-in): its settings window
// lists every loaded plug-in's settings, and BuildSettingList re-reads them.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
    public sealed class ConfigurationManager : BaseUnityPlugin
    {
        // What the window shows for each setting: its display name and description.
        public List<(string Name, string Description)> Settings { get; } = new List<(string, string)>();

        public void BuildSettingList()
        {
            Settings.Clear();
            foreach (var info in Chainloader.PluginInfos.Values)
                foreach (var key in info.Instance.Config.Keys)
                {
                    var entry = info.Instance.Config[key];
                    string name = key.Key, description = entry.Description.Description;
                    foreach (var tag in entry.Description.Tags)
                        if (tag.GetType().Name == "ConfigurationManagerAttributes")
                        {
                            name = tag.GetType().GetField("DispName")?.GetValue(tag) as string ?? name;
                            description = tag.GetType().GetField("Description")?.GetValue(tag) as string ?? description;
                        }
                    Settings.Add((name, description));
                }
        }
    }
}
