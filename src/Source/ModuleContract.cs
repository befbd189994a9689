using System;
using BepInEx.Configuration;

namespace Automatics
{
    /// <summary>
    /// The value of a module's "module" setting.
    /// </summary>
    public enum AutomaticsModule
    {
        Enabled,
        Disabled,
    }

    public enum ModuleState
    {
        Disabled,
        Enabling,
        Enabled,
        Disabling,
        Faulted,
    }

    public enum TransitionOutcome
    {
        Succeeded,
        Deferred,
        Failed,
    }

    /// <summary>
    /// A module the registry turns on and off.
    /// </summary>
    internal interface IAutomaticsModule
    {
        string Name { get; }

        string ConfigSection { get; }

        bool SupportsRuntimeToggle { get; }

        ConfigEntry<AutomaticsModule> ModuleToggle { get; }

        void SetStopRequested(bool value);

        void BindConfig();

        void Enable(ModuleScope scope);

        void Disable(ModuleScope scope);
    }

    /// <summary>
    /// A component a ModuleScope attaches; the generation tells which activation added it.
    /// </summary>
    internal interface IScopedComponent
    {
        int ScopeGeneration { get; set; }

        void OnScopeDetaching();
    }

    /// <summary>
    /// Marks a static method the plug-in runs at start, in ascending order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class AutomaticsInitializerAttribute : Attribute
    {
        public AutomaticsInitializerAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }
}
