using System;
using BepInEx.Configuration;

namespace Automatics.AutomaticSupply
{

/// <summary>
/// The automatic supply module.
/// </summary>
internal sealed class Module : IAutomaticsModule
{
    /// <summary>
    /// Whether the module is enabled.
    /// </summary>
    internal static bool Active;

    /// <summary>
    /// Whether the module has been asked to stop.
    /// </summary>
    internal static bool StopRequested;

    /// <summary>
    /// The single instance that Initialize registers; the private constructor keeps it the only
    /// one.
    /// </summary>
    public static readonly Module Instance = new Module();

    /// <summary>
    /// Whether the supply patches do anything.
    /// </summary>
    internal static bool Running => Active && !StopRequested;

    private Module() { }

    public string Name => "automatic-supply";
    public string ConfigSection => "automatic_supply";
    public bool SupportsRuntimeToggle => true;
    public ConfigEntry<AutomaticsModule> ModuleToggle => Config.ModuleEntry;

    public void SetStopRequested(bool value)
    {
        StopRequested = value;
    }

    public void BindConfig()
    {
        Config.Initialize();
    }

    /// <summary>
    /// Registers the supply module with the module registry.
    /// </summary>
    [AutomaticsInitializerAttribute(10)]
    private static void Initialize()
    {
        ModuleRegistry.Register(Instance);
    }

    public void Enable(ModuleScope scope)
    {
        // Clears anything left from an earlier enable before the patches go in, so they never see
        // a stale session.
        ResetSession();

        scope.PatchAll(typeof(Patches));
        scope.Subscribe<Action<Player, ZNetView>>(
            h => Hooks.OnPlayerAwake += h,
            h => Hooks.OnPlayerAwake -= h,
            OnPlayerAwake
        );

        // Set last, after the patches and the hook are in place: until then Running stays false
        // and the patches do nothing.
        Active = true;
    }

    public void Disable(ModuleScope scope)
    {
        // Cleared before the reset, so the patches stop acting before their state is emptied.
        Active = false;
        ResetSession();
    }

    private static void OnPlayerAwake(Player player, ZNetView zNetView)
    {
        // A player waking up starts a new session, so the supply state of the last one is dropped.
        ResetSession();
    }

    /// <summary>
    /// Everything a session carries that has to be cleared when it ends.
    /// </summary>
    private static void ResetSession()
    {
        SupplyContainers.Clear();
        SupplyScope.Reset();
        SupplyTransfer.Abandon();
        Patches.ResetSession();
    }
}

/// <summary>
/// The request the supply is performing right now.
///
/// The depth nests; the suppression is a counter of its own.
/// </summary>
internal static class SupplyScope
{
    private static int _depth;
    private static int _suppression;
    private static object _context;

    /// <summary>
    /// Whether the pass in flight counts what it materializes.
    /// </summary>
    internal static bool Counting => _depth > 0 && _suppression == 0 && Module.Running;

    internal static bool Suppressed => _suppression > 0;

    internal static object Context => _context;

    /// <summary>
    /// Lower the returned frame in reverse order of raising. Raise(A) then Raise(B) gives depth 2
    /// and context B; Lower(frame of B) gives depth 1 and context A.
    /// </summary>
    internal static Frame Raise(object context)
    {
        var frame = new Frame(raised: true, _context);
        _depth++;
        _context = context;
        return frame;
    }

    /// <summary>
    /// Withdraws a raised frame and restores the context it replaced.
    /// </summary>
    internal static void Lower(Frame frame)
    {
        // A default Frame was never raised, so lowering it changes nothing.
        if (!frame.Raised)
            return;
        // Depth stops at zero, so a Lower after Reset cannot make it negative; the context is
        // still restored.
        if (_depth > 0)
            _depth--;
        _context = frame.PreviousContext;
    }

    internal static void Suppress()
    {
        _suppression++;
    }

    internal static void Unsuppress()
    {
        // Like the depth, the counter never goes below zero when calls are unbalanced.
        if (_suppression > 0)
            _suppression--;
    }

    internal static void Reset()
    {
        _depth = 0;
        _suppression = 0;
        _context = null;
    }

    /// <summary>
    /// Whether the recipe or piece in the current context requires a material by this name.
    /// </summary>
    internal static bool IsRequirement(string name)
    {
        Piece.Requirement[] resources;
        // Only a Recipe or a Piece context has requirements; null and every other context answer
        // false.
        switch (_context)
        {
            case Recipe recipe:
                resources = recipe.m_resources;
                break;
            case Piece piece:
                resources = piece.m_resources;
                break;
            default:
                return false;
        }
        if (resources == null)
            return false;
        foreach (var requirement in resources)
        {
            // Entries with no requirement or no item are skipped rather than failing the lookup.
            if (requirement == null || !requirement.m_resItem)
                continue;
            if (requirement.m_resItem.m_itemData.m_shared.m_name == name)
                return true;
        }
        return false;
    }

    internal readonly struct Frame
    {
        public Frame(bool raised, object previousContext)
        {
            Raised = raised;
            PreviousContext = previousContext;
        }

        public bool Raised { get; }
        public object PreviousContext { get; }
    }
}

}
