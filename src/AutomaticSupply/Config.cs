/*
 * Binds the supply module's two settings into a section of the shared configuration: a runtime
 * module toggle that defaults to Disabled and has a translated name and description, and an
 * integer supply range. Initialize must run first, because both accessors dereference fields that
 * stay null until then.
 */
using Automatics.ModUtils;
using BepInEx.Configuration;

namespace Automatics.AutomaticSupply
{

/// <summary>
/// The supply module's configuration section.
/// </summary>
internal static class Config
{
    private const string Section = "automatic_supply";

    private static ConfigEntry<AutomaticsModule> _module;
    private static ConfigEntry<int> _supplyRange;

    /// <summary>
    /// Exposed as the entry rather than its value; Module hands it out as its ModuleToggle.
    /// </summary>
    public static ConfigEntry<AutomaticsModule> ModuleEntry => _module;

    public static int SupplyRange => _supplyRange.Value;

    public static void Initialize()
    {
        var configuration = global::Automatics.Config.Instance;

        configuration.ChangeSection(Section, 4096);

        _module = configuration.Bind("module", AutomaticsModule.Disabled, null, x =>
        {
            x.DispName = L10N.Translate("@config_common_disable_module_runtime_name");
            x.Description = L10N.Translate("@config_common_disable_module_runtime_description");
        });
        _supplyRange = configuration.Bind("supply_range", 10, (1, 64));
    }
}

}
