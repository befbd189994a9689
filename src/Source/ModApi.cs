using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Automatics {
  /// <summary>
  /// Raised when an AttachComponents call cannot safely replace an existing instance.
  /// The module can retry when Unity has finished destroying the stale component.
  /// </summary>
  internal sealed class ScopeAttachDeferredException : Exception {
    public ScopeAttachDeferredException(string message) : base(message) { }
  }

  internal static class HarmonyCapabilities {
    private const string Unknown = "unknown";
    private static bool _probed;

    public static string HarmonyVersion { get; private set; } = Unknown;

    public static string BepInExVersion { get; private set; } = Unknown;

    public static string ValheimVersion { get; private set; } = Unknown;

    public static bool CanUnpatch { get; private set; }

    /// <summary>
    /// Runtime toggling needs the instance method Harmony.UnpatchSelf and the static
    /// Harmony.HasAnyPatches(string). Without both, modules only honor their setting at startup.
    /// </summary>
    public static void Probe() {
      if (_probed) return;
      try {
        CanUnpatch = ProbeUnpatchSupport();
        HarmonyVersion = ReadAssemblyVersion(typeof(Harmony).Assembly);
        BepInExVersion = ReadAssemblyVersion(typeof(BaseUnityPlugin).Assembly);
        ValheimVersion = ReadValheimVersion();
        // This is set last. Any failure before it leaves _probed false, so a later Probe call
        // retries, and CanUnpatch stays false in the meantime.
        _probed = true;
      } catch (Exception e) {
        CanUnpatch = false;
        LogDebug("The Harmony capability probe did not complete", e);
      }
    }

    public static string DescribeEnvironment() {
      return "Environment: Valheim " + ValheimVersion + ", BepInEx " + BepInExVersion
        + ", HarmonyX " + HarmonyVersion + ", runtime patch removal: "
        + (CanUnpatch ? "available" : "unavailable");
    }

    private static bool ProbeUnpatchSupport() {
      try {
        // AccessTools also searches the inheritance hierarchy.
        var unpatchSelf = AccessTools.Method(typeof(Harmony), "UnpatchSelf", Type.EmptyTypes);
        // UnpatchSelf has to be an instance method, because each scope calls it on its own Harmony
        // instance.
        if (unpatchSelf == null || unpatchSelf.IsStatic) return false;

        var hasAnyPatches = AccessTools.Method(typeof(Harmony), "HasAnyPatches", new[] { typeof(string) });
        // TeardownIsClean calls Harmony.HasAnyPatches statically with a string id, so only a
        // static overload returning bool is accepted.
        if (hasAnyPatches == null || !hasAnyPatches.IsStatic) return false;

        return hasAnyPatches.ReturnType == typeof(bool);
      } catch (Exception e) {
        LogDebug("Harmony capability probe failed", e);
        return false;
      }
    }

    private static string ReadValheimVersion() {
      try {
        // throwOnError is false so a miss returns null and falls back to AccessTools' search
        // across the loaded assemblies.
        var type = typeof(Player).Assembly.GetType("Version", false) ?? AccessTools.TypeByName("Version");
        if (type == null) return Unknown;

        object value = null;
        var property = AccessTools.Property(type, "CurrentVersion");
        var getter = property == null ? null : property.GetGetMethod(true);
        // A static property is preferred. A static field of the same name is the fallback, and
        // anything else reads as unknown.
        if (getter != null && getter.IsStatic) {
          value = getter.Invoke(null, Array.Empty<object>());
        } else {
          var field = AccessTools.Field(type, "CurrentVersion");
          if (field != null && field.IsStatic) value = field.GetValue(null);
        }

        var text = value == null ? null : value.ToString();
        return string.IsNullOrEmpty(text) ? Unknown : text;
      } catch (Exception e) {
        LogDebug("Failed to read the Valheim version", e);
        return Unknown;
      }
    }

    private static string ReadAssemblyVersion(System.Reflection.Assembly assembly) {
      if (assembly == null) return Unknown;
      try {
        // Attribute order is not guaranteed, so ask for the informational version explicitly.
        var attributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
        if (attributes.Length > 0) {
          // The as-cast and the empty check make both an unexpected attribute and an empty version
          // fall through to the assembly version.
          var attribute = attributes[0] as System.Reflection.AssemblyInformationalVersionAttribute;
          if (attribute != null && !string.IsNullOrEmpty(attribute.InformationalVersion)) {
            return attribute.InformationalVersion;
          }
        }

        var name = assembly.GetName().Version;
        return name == null ? Unknown : name.ToString();
      } catch (Exception e) {
        LogDebug("Failed to read an assembly version", e);
        return Unknown;
      }
    }

    private static void LogDebug(string message, Exception e) {
      // A failing logger is swallowed, so a logging error cannot turn into a throw from the probe.
      try { Automatics.Logger?.Debug(message + "\n" + e); } catch { }
    }
  }

  /// <summary>
  /// Owns the transition state of every registered module.
  ///
  /// Every public method must be called from the main thread. A failure of one module's
  /// Enable/Disable/recovery or of its scope teardown is contained in that module; other
  /// modules' states and scopes are never affected, and the user's toggle setting is never
  /// written back.
  /// </summary>
  internal static class ModuleRegistry {
    /// <summary>
    /// Whether the environment supports runtime patch toggling (UnpatchSelf and the static
    /// Harmony.HasAnyPatches).
    /// </summary>
    public static bool RuntimeToggleSupported { get { return HarmonyCapabilities.CanUnpatch; } }

    /// <summary>
    /// Binds a module's settings and activation toggle. Modules that support runtime toggling
    /// follow later changes of that toggle.
    /// </summary>
    public static void Register(IAutomaticsModule module) {
      if (module == null) throw new ArgumentNullException("module");

      var name = module.Name;
      if (string.IsNullOrEmpty(name)) throw new ArgumentException("A module name is required.", "module");
      // A duplicate name is ignored, and BindConfig is not run a second time for it.
      if (EntriesByName.ContainsKey(name)) {
        LogWarning("Module " + name + " is already registered.");
        return;
      }

      module.BindConfig();

      // The Entry reads ConfigSection and ModuleToggle only after BindConfig, because the toggle
      // exists only once it is bound.
      var entry = new Entry(module, name, module.ConfigSection, module.ModuleToggle);
      // Both collections are always updated together. Entries fixes the pump order to registration
      // order.
      Entries.Add(entry);
      EntriesByName.Add(name, entry);

      if (!module.SupportsRuntimeToggle) return;

      if (entry.Toggle == null) {
        LogWarning("Module " + name + " claims runtime toggling but bound no toggle; "
          + "it will only follow its setting at startup.");
        return;
      }

      entry.Toggle.SettingChanged += (sender, args) => {
        try {
          // Recorded only; the caller's frame pump carries the transition out, so a change
          // made from the settings UI waits for the next frame instead of running inside
          // the settings callback.
          RequestTransition(entry, entry.Toggle.Value == AutomaticsModule.Enabled);
        } catch (Exception e) {
          Contain("the setting handler of " + entry.Name + " threw", e);
        }
      };
    }

    public static void RequestInitialStates() {
      for (var i = 0; i < Entries.Count; i++) {
        var entry = Entries[i];
        // A module without a toggle never gets a request, so Pump skips it and it stays Disabled.
        if (entry.Toggle == null) continue;

        try {
          RequestTransition(entry, entry.Toggle.Value == AutomaticsModule.Enabled);
        } catch (Exception e) {
          Contain("could not request the initial state of " + entry.Name, e);
        }
      }
    }

    private static long _tick;

    /// <summary>
    /// Called on the main thread from a module's Update(). Advances the transition of every
    /// module that has a requested state.
    /// </summary>
    public static void Pump() {
      // No tick is consumed while nothing is registered.
      if (Entries.Count == 0) return;

      _tick++;

      for (var i = 0; i < Entries.Count; i++) {
        // This is set before the entry is read, so the catch can log something even if reading the
        // entry throws.
        var name = "<unknown>";
        try {
          var entry = Entries[i];
          name = entry.Name;
          // Entries that never received a request are skipped.
          if (entry.Machine.Desired == null) continue;

          // State is published only when the machine's Pump returns true.
          if (!entry.Machine.Pump(_tick)) continue;

          PublishState(entry);
        } catch (Exception e) {
          Contain("the module pump threw for " + name, e);
        }
      }
    }

    /// <summary>
    /// The readable state of a registered module for the settings UI. An unknown module reads
    /// as disabled.
    /// </summary>
    public static ModuleState GetState(string moduleName) {
      // A null key would make the dictionary lookup throw, so null and empty names read as
      // disabled up front.
      if (string.IsNullOrEmpty(moduleName)) return ModuleState.Disabled;

      Entry entry;
      return EntriesByName.TryGetValue(moduleName, out entry) ? entry.Machine.State : ModuleState.Disabled;
    }

    private static readonly List<Entry> Entries = new List<Entry>();
    private static readonly Dictionary<string, Entry> EntriesByName = new Dictionary<string, Entry>(StringComparer.Ordinal);

    private static void RequestTransition(Entry entry, bool enable) {
      // The version is bumped before anything else. An EnableTransition running when this happens
      // sees the change and leaves the stop request in place.
      entry.RequestVersion++;

      try {
        // The stop request and the machine request are in separate try blocks, so a failure in one
        // still lets the other be recorded.
        entry.Module.SetStopRequested(!enable);
      } catch (Exception e) {
        Contain("could not set the stop request of " + entry.Name, e);
      }

      try {
        entry.Machine.Request(enable);
      } catch (Exception e) {
        Contain("could not record a transition request for " + entry.Name, e);
      }
    }

    /// <summary>
    /// A teardown is clean when no failure was recorded and, where runtime removal is
    /// supported, no patch of the scope's Harmony id is left.
    /// </summary>
    private static bool TeardownIsClean(ModuleScope scope) {
      if (scope.TeardownFailures.Count != 0) return false;
      // Without runtime removal, patches are applied permanently by design, so leftover patches do
      // not count against a teardown. HasAnyPatches is also only known to exist when
      // RuntimeToggleSupported is true.
      return !RuntimeToggleSupported || !Harmony.HasAnyPatches(scope.HarmonyId);
    }

    /// <summary>
    /// One step of an activation. A deferred activation whose rollback was clean can be
    /// retried; one that left something behind keeps its scope as the residual.
    /// </summary>
    private static TransitionOutcome EnableTransition(Entry entry) {
      var module = entry.Module;
      // Captured before Enable runs, so a setting change made from inside Enable can be detected
      // afterwards.
      var requestAtStart = entry.RequestVersion;

      // Every attempt gets a fresh generation, so components of an older attempt can be
      // told apart. Generation 0 is never used for a scope.
      entry.Generation++;
      var scope = new ModuleScope(entry.Name, Automatics.GetHarmonyId(entry.Name), entry.Generation);

      try {
        module.Enable(scope);
        // Current is set only after Enable returns. A scope whose Enable threw is never treated as
        // active.
        entry.Current = scope;

        // A request recorded while Enable ran keeps its stop request.
        if (entry.RequestVersion == requestAtStart) ClearStopRequest(entry);

        return TransitionOutcome.Succeeded;
      } catch (ScopeAttachDeferredException e) {
        // Activation deferral is an ordinary, expected retry path, so it is not a fault message.
        LogDebug("Deferring the activation of " + entry.Name + ": " + Describe(e));
        // The scope is disposed before the forced Disable, and both failures end up in the scope
        // that TeardownIsClean inspects.
        scope.Dispose();
        ForceInactive(entry, scope);

        if (!TeardownIsClean(scope)) {
          entry.Residual = scope;
          ReportResidual(entry, scope, "rolling back a deferred activation");
          return TransitionOutcome.Failed;
        }

        // A clean deferral leaves neither Current nor Residual set, so a retry starts from a fresh
        // scope and a new generation.
        return TransitionOutcome.Deferred;
      } catch (Exception e) {
        LogError("Failed to enable " + entry.Name + ": " + Describe(e));
        // This is recorded so that ReportResidual lists Enable's own exception among the teardown
        // failures.
        scope.RecordFailure("Enable() threw: " + Describe(e));
        scope.Dispose();
        ForceInactive(entry, scope);

        entry.Residual = scope;
        ReportResidual(entry, scope, "rolling back a failed activation");
        return TransitionOutcome.Failed;
      }
    }

    /// <summary>
    /// One step of a teardown. A teardown that cannot be completed keeps its scope as the
    /// residual for a later recovery.
    /// </summary>
    private static TransitionOutcome DisableTransition(Entry entry) {
      var scope = entry.Current;
      if (scope == null) return TransitionOutcome.Succeeded;

      try {
        entry.Module.Disable(scope);
      } catch (Exception e) {
        LogError("Failed to disable " + entry.Name + ": " + Describe(e));
        scope.RecordFailure("Disable() threw: " + Describe(e));
      }
      // Dispose runs even when Disable threw, so the ledger still unwinds.
      scope.Dispose();

      if (!TeardownIsClean(scope)) {
        // Current is cleared in both branches. A scope that was not fully torn down moves to
        // Residual for RecoverTransition.
        entry.Current = null;
        entry.Residual = scope;
        ReportResidual(entry, scope, "a teardown that did not complete");
        return TransitionOutcome.Failed;
      }

      entry.Current = null;
      entry.Residual = null;
      return TransitionOutcome.Succeeded;
    }

    /// <summary>
    /// One step of a recovery: retries only the residual teardown. No activation attempt is
    /// ever made from here.
    /// </summary>
    private static TransitionOutcome RecoverTransition(Entry entry) {
      var scope = entry.Residual;
      if (scope == null) return TransitionOutcome.Succeeded;

      // The failure is kept in a local because ClearRecordedFailures below would erase it if it
      // were recorded now.
      string failure = null;
      try {
        entry.Module.Disable(scope);
      } catch (Exception e) {
        failure = "Disable() threw during recovery: " + Describe(e);
        LogError("Failed to disable " + entry.Name + " during recovery: " + Describe(e));
      }

      // Failures recorded by earlier attempts may no longer apply, so only this attempt's
      // failures are kept.
      scope.ClearRecordedFailures();
      if (failure != null) scope.RecordFailure(failure);

      try {
        scope.Dispose();
      } catch (Exception e) {
        scope.RecordFailure("recover() threw: " + Describe(e));
      }

      // Residual is kept on failure, so a later recovery retries the same scope.
      if (!TeardownIsClean(scope)) {
        ReportResidual(entry, scope, "a teardown that could not be retried");
        return TransitionOutcome.Failed;
      }

      entry.Residual = null;
      return TransitionOutcome.Succeeded;
    }

    /// <summary>
    /// Makes sure the module is inactive after a failed or deferred enable; a failure is
    /// recorded in the scope.
    /// </summary>
    private static void ForceInactive(Entry entry, ModuleScope scope) {
      try {
        entry.Module.Disable(scope);
      } catch (Exception e) {
        scope.RecordFailure("Disable() threw while rolling back: " + Describe(e));
      }
    }

    private static void ClearStopRequest(Entry entry) {
      try {
        entry.Module.SetStopRequested(false);
      } catch (Exception e) {
        Contain("could not clear the stop request of " + entry.Name, e);
      }
    }

    private static void ReportResidual(Entry entry, ModuleScope scope, string context) {
      var text = new StringBuilder();
      text.Append(entry.Name + " left something behind while " + context + ". ");
      text.Append("The module is faulted; changing its setting again asks for another attempt.");
      var failures = scope.TeardownFailures;
      for (var i = 0; i < failures.Count; i++) text.Append("\n  - " + failures[i]);

      LogError(text.ToString());
    }

    /// <summary>
    /// Carries a changed machine state into the log and the settings UI. Nothing is done
    /// when the state has not changed since it was last published.
    /// </summary>
    private static void PublishState(Entry entry) {
      var state = entry.Machine.State;
      // Repeated calls with an unchanged state add no log line and no UI refresh.
      if (state == entry.PublishedState) return;
      entry.PublishedState = state;

      var reason = entry.Machine.LastFault;
      var message = state == ModuleState.Faulted && !string.IsNullOrEmpty(reason)
        ? "Module " + entry.Name + " is now " + state + ": " + reason
        : "Module " + entry.Name + " is now " + state;
      if (state == ModuleState.Faulted) LogWarning(message);
      else LogInfo(message);

      UpdateToggleDescription(entry);

      ConfigurationManagerBridge.Refresh();
    }

    private static void UpdateToggleDescription(Entry entry) {
      var toggle = entry.Toggle;
      if (toggle == null) return;

      try {
        var current = toggle.Description;
        // The base description is captured on the first call only, so state lines are never
        // appended on top of earlier ones. A missing description becomes "".
        if (entry.BaseDescription == null) entry.BaseDescription = current == null ? "" : current.Description;

        var stateLine = DescribeState(entry);
        var description = string.IsNullOrEmpty(stateLine)
          ? entry.BaseDescription
          : entry.BaseDescription + "\n" + stateLine;

        // The existing tags and acceptable values are reused, so only the description text
        // changes.
        var existingTags = current == null ? Array.Empty<object>() : current.Tags ?? Array.Empty<object>();
        // ConfigurationManager attribute tags carry their own Description. They are updated so the
        // settings UI shows the same text as the descriptor.
        foreach (var tag in existingTags) {
          var attribute = tag as ModUtils.ConfigurationManagerAttributes;
          if (attribute != null) attribute.Description = description;
        }

        var readable = new ConfigDescription(description, current == null ? null : current.AcceptableValues, existingTags);
        if (!TrySetDescription(toggle, readable)) LogDebug("Could not replace the description of " + entry.ConfigSection + ":module");
      } catch (Exception e) {
        Contain("could not report the state of " + entry.Name + " in the settings UI", e);
      }
    }

    private static string DescribeState(Entry entry) {
      if (entry.Machine.State == ModuleState.Faulted) {
        return Automatics.L10N.Translate("@message_module_state_faulted");
      }

      if (!RuntimeToggleSupported) {
        return Automatics.L10N.Translate("@message_module_runtime_toggle_degraded");
      }

      return "";
    }

    private static bool TrySetDescription(ConfigEntryBase entry, ConfigDescription description) {
      // The runtime type is searched first, then ConfigEntryBase, where BepInEx declares the
      // property.
      var property = AccessTools.PropertySetter(entry.GetType(), "Description")
        ?? AccessTools.PropertySetter(typeof(ConfigEntryBase), "Description");
      if (property != null) {
        property.Invoke(entry, new object[] { description });
        return true;
      }

      // BepInEx stores the descriptor in this automatically implemented field.
      var field = AccessTools.Field(entry.GetType(), "<Description>k__BackingField")
        ?? AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
      // The type is checked before SetValue, because SetValue would throw for an incompatible
      // field type.
      if (field == null || !typeof(ConfigDescription).IsAssignableFrom(field.FieldType)) return false;

      field.SetValue(entry, description);
      return true;
    }

    private static void Contain(string what, Exception e) {
      LogDebug(what + ": " + Describe(e));
    }

    private static string Describe(Exception e) {
      try { return e.ToString(); } catch { return "<the failure could not describe itself>"; }
    }

    private static void LogError(string message) { try { Automatics.Logger?.Error(message); } catch { } }
    private static void LogWarning(string message) { try { Automatics.Logger?.Warning(message); } catch { } }
    private static void LogInfo(string message) { try { Automatics.Logger?.Info(message); } catch { } }
    private static void LogDebug(string message) { try { Automatics.Logger?.Debug(message); } catch { } }

    private sealed class Entry {
      public Entry(IAutomaticsModule module, string name, string configSection,
          ConfigEntry<AutomaticsModule> toggle) {
        Module = module;
        Name = name;
        ConfigSection = configSection;
        Toggle = toggle;
        Machine = new ModuleTransitionMachine(name,
            () => ModuleRegistry.EnableTransition(this),
            () => ModuleRegistry.DisableTransition(this),
            () => ModuleRegistry.RecoverTransition(this),
            4);
        // This starts as Disabled, so the first publish of Disabled is silent.
        PublishedState = ModuleState.Disabled;
      }

      public IAutomaticsModule Module { get; }

      public string Name { get; }

      public string ConfigSection { get; }

      public ConfigEntry<AutomaticsModule> Toggle { get; }

      public ModuleTransitionMachine Machine { get; }

      public ModuleScope Current { get; set; }

      public ModuleScope Residual { get; set; }

      /// <summary>
      /// The generation stamped into the scope of the latest enable attempt. Incremented once
      /// per enable attempt, including one that fails.
      /// </summary>
      public int Generation { get; set; }

      /// <summary>
      /// Incremented on every setting change, so an enable can tell whether a newer request
      /// arrived while it ran.
      /// </summary>
      public int RequestVersion { get; set; }

      /// <summary>
      /// The state last carried into the settings UI.
      /// </summary>
      public ModuleState PublishedState { get; set; }

      /// <summary>The settings description before any state line was appended.</summary>
      public string BaseDescription { get; set; }
    }
  }

  /// <summary>
  /// Groups one activation's Harmony patches, events and object-bound components so disable can
  /// remove all of them.
  ///
  /// Undo work is recorded in a ledger and unwinds in reverse registration order. Undo work that
  /// fails is kept and retried by a later teardown attempt. Attach refuses a stale component of
  /// another generation through ScopeAttachDeferredException.
  /// </summary>
  internal sealed class ModuleScope : IDisposable {
    public ModuleScope(string moduleName, string harmonyId, int generation) {
      if (string.IsNullOrEmpty(moduleName)) throw new ArgumentException("A module name is required.", "moduleName");
      if (string.IsNullOrEmpty(harmonyId)) throw new ArgumentException("A Harmony id is required.", "harmonyId");
      // Generation must be positive; 0 is kept for components that are not attached.
      if (generation <= 0) throw new ArgumentOutOfRangeException("generation", "Generation 0 is reserved for components that are not attached.");

      ModuleName = moduleName;
      HarmonyId = harmonyId;
      Generation = generation;
    }

    public string ModuleName { get; }

    public string HarmonyId { get; }

    public int Generation { get; }

    private bool _disposing;
    private HarmonyLib.Harmony _harmony;
    /// <summary>
    /// Reference identity keeps a component findable after Unity destroys it. Unity's own equality
    /// makes a destroyed object compare equal to null, and PruneDestroyed and the undo actions
    /// still need to look those objects up.
    /// </summary>
    private readonly Dictionary<Component, TrackedEntries> _components
        = new Dictionary<Component, TrackedEntries>(IdentityComparer.Instance);

    private sealed class TrackedEntries {
      public object Destroy;
      public object Detach;
    }
    private readonly TeardownLedger _ledger = new TeardownLedger();
    private const int MinimumPruneAt = 64;
    private int _pruneAt = MinimumPruneAt;

    /// <summary>
    /// This set is static, so it is shared by every scope and generation for the process lifetime.
    /// </summary>
    private static readonly HashSet<string> PermanentPatches = new HashSet<string>();

    /// <summary>
    /// Undo actions that failed when run inline because the ledger refused them. They are
    /// retried on every Dispose.
    /// </summary>
    private readonly List<Orphan> _orphans = new List<Orphan>();

    private sealed class Orphan {
      public Orphan(string label, Action undo, string failure) {
        Label = label;
        Undo = undo;
        Failure = failure;
      }

      public string Label { get; }
      public Action Undo { get; }
      public string Failure { get; set; }

      /// <summary>Set while the current orphan recovery pass has already attempted this item.</summary>
      public bool Attempted { get; set; }
    }

    /// <summary>
    /// True once no orphan is left and the ledger has been disposed.
    /// </summary>
    public bool IsDisposed { get { return _orphans.Count == 0 && _ledger.IsDisposed; } }

    /// <summary>
    /// Orphan failures, most recent first, followed by the ledger's failures.
    /// </summary>
    public IReadOnlyList<string> TeardownFailures {
      get {
        var failures = new List<string>();
        for (var i = _orphans.Count - 1; i >= 0; i--) {
          if (_orphans[i].Failure != null) failures.Add(_orphans[i].Failure);
        }

        failures.AddRange(_ledger.Failures);
        return failures;
      }
    }

    /// <summary>
    /// Releases everything the scope owns: retries orphaned undo actions, disposes the ledger
    /// (destroying tracked components, removing subscriptions and unpatching this scope's
    /// Harmony instance), then retries orphans once more.
    /// </summary>
    public void Dispose() {
      // A reentrant call returns at once.
      if (_disposing) return;

      _disposing = true;
      try {
        // Orphans get one pass before the ledger unwinds and one after. An orphan that failed in
        // the first pass is tried once more in the second.
        DisposeOrphans();
        _ledger.Dispose();
        DisposeOrphans();
      } finally {
        // The flag is reset in finally, so a later Dispose can retry after a throw.
        _disposing = false;
      }
    }

    /// <summary>
    /// Undoes one pass of orphaned items, each attempted at most once. Items that fail stay
    /// orphaned for the next pass.
    /// </summary>
    private void DisposeOrphans() {
      // Flags are reset at the start, so every orphan gets exactly one attempt in each pass.
      for (var i = 0; i < _orphans.Count; i++) _orphans[i].Attempted = false;

      while (true) {
        // The list is rescanned for each item instead of indexed, because a successful undo
        // removes the orphan and shifts indices. Scanning from the end undoes the most recently
        // parked item first.
        var orphan = NextUnattemptedOrphan();
        if (orphan == null) break;

        // Mark before invocation, so the item is not retried within this pass.
        orphan.Attempted = true;
        try {
          orphan.Undo();
          RemoveOrphan(orphan);
        } catch (Exception e) {
          orphan.Failure = orphan.Label + ": " + Describe(e);
        }
      }
    }

    private Orphan NextUnattemptedOrphan() {
      for (var i = _orphans.Count - 1; i >= 0; i--) {
        if (!_orphans[i].Attempted) return _orphans[i];
      }

      return null;
    }

    private void RemoveOrphan(Orphan orphan) {
      for (var i = _orphans.Count - 1; i >= 0; i--) {
        if (ReferenceEquals(_orphans[i], orphan)) {
          _orphans.RemoveAt(i);
          return;
        }
      }
    }

    private void DetachTracked(Component component) {
      // Scope ownership is determined by the tracking set, never by the object's type.
      if (!IsTracked(component)) return;

      // A component Unity has already destroyed compares equal to null.
      if (component == null) return;

      var scopeComponent = component as IScopedComponent;
      if (scopeComponent != null) scopeComponent.OnScopeDetaching();
    }

    /// <summary>
    /// Detaches and destroys a component inline. The component is destroyed even when the
    /// detach throws; the detach failure is rethrown afterwards.
    /// </summary>
    private void DetachThenDestroy(Component component) {
      Exception detachFailure = null;
      try {
        DetachTracked(component);
      } catch (Exception e) {
        detachFailure = e;
      }

      DestroyTracked(component);

      if (detachFailure != null) throw detachFailure;
    }

    private void DestroyTracked(Component component) {
      // A component removed from the tracking set is no longer owned by this scope.
      if (!IsTracked(component)) return;

      // A stale component may already have been destroyed by Unity.
      if (component == null) return;

      UnityEngine.Object.Destroy(component);
    }

    private bool IsTracked(Component component) {
      // The object cast compares the reference, not Unity's overloaded null check, so a tracked
      // component that Unity has already destroyed still counts as tracked.
      return (object)component != null && _components.ContainsKey(component);
    }

    public void PatchAll(Type patchType) {
      if (patchType == null) throw new ArgumentNullException("patchType");

      if (!HarmonyCapabilities.CanUnpatch) {
        // Modules can be disabled independently of the loader, so each module and patch type
        // still gets its static Harmony patches applied exactly once for the process lifetime.
        var key = HarmonyId + "\n" + patchType.FullName;
        // The newline separator keeps the Harmony id and the type name from running together into
        // an ambiguous key.
        if (PermanentPatches.Contains(key)) return;

        new Harmony(HarmonyId).PatchAll(patchType);
        // The key is added only after PatchAll returns, so a PatchAll that throws is attempted
        // again on the next call.
        PermanentPatches.Add(key);
        return;
      }

      if (_harmony == null) {
        var harmony = new Harmony(HarmonyId);
        // The undo is registered before anything is patched, so every applied patch is covered. If
        // the ledger refuses, UnpatchSelf runs inline while nothing is patched yet, the refusal is
        // rethrown, and _harmony stays null so the next call tries again.
        RegisterOrRelease("patches of " + ModuleName, () => harmony.UnpatchSelf());
        _harmony = harmony;
      }

      _harmony.PatchAll(patchType);
    }

    public IDisposable Subscribe<T>(Action<T> add, Action<T> remove, T handler) where T : Delegate {
      if (add == null) throw new ArgumentNullException("add");

      var token = new SubscriptionToken<T>(remove, handler);
      // The removal is registered before add runs. If the ledger refuses, the handler is never
      // added, and the inline removal targets a handler that was never subscribed.
      RegisterOrRelease("subscription of " + DescribeHandler(handler), token.Dispose);

      add(handler);
      return token;
    }

    /// <summary>
    /// Adds a component owned by this module, or adopts an existing one of the same
    /// generation. A live component with another ScopeGeneration is never adopted and never
    /// destroyed here: the call throws ScopeAttachDeferredException, and callers can retry
    /// once Unity has destroyed the stale object.
    /// </summary>
    public TComponent Attach<TComponent>(GameObject target) where TComponent : Component, IScopedComponent {
      if (target == null) throw new ArgumentNullException("target");

      var existing = target.GetComponent<TComponent>();
      // Unity destroys objects at the end of the frame, so a component passed to Destroy can still
      // be returned here, and it compares non-null until then.
      if (existing != null) {
        // A same-generation component is adopted. Track has no extra effect if the component is
        // already tracked.
        if (existing.ScopeGeneration == Generation) {
          Track(existing);
          return existing;
        }

        throw new ScopeAttachDeferredException(target.name + " still carries a " + typeof(TComponent).Name
          + " from generation " + existing.ScopeGeneration + "; generation " + Generation + " has to wait for it to "
          + "be destroyed.");
      }

      var added = target.AddComponent<TComponent>();
      Track(added);
      // The generation is stamped only after Track returns. A component whose tracking was refused
      // keeps generation 0, the value reserved for components that are not attached.
      added.ScopeGeneration = Generation;
      return added;
    }

    /// <summary>
    /// Best-effort attach. A deferred attach only logs at debug level; any other failure is
    /// also recorded in the scope.
    /// </summary>
    public bool TryAttach<TComponent>(GameObject target, out TComponent component) where TComponent : Component, IScopedComponent {
      try {
        component = Attach<TComponent>(target);
        return true;
      } catch (ScopeAttachDeferredException e) {
        component = null;
        LogDebug("[" + ModuleName + "] deferred attaching " + typeof(TComponent).Name, e);
        return false;
      } catch (Exception e) {
        component = null;
        RecordFailureSafely("TryAttach<" + typeof(TComponent).Name + "> failed", e);
        LogDebug("[" + ModuleName + "] could not attach " + typeof(TComponent).Name, e);
        return false;
      }
    }

    /// <summary>
    /// Registers an existing component under this scope so teardown detaches and destroys it.
    /// Calling Track more than once with the same component has no extra effect. A null
    /// component is ignored.
    /// </summary>
    public void Track(Component component) {
      if (component == null) return;

      if (IsTracked(component)) return;
      var entries = new TrackedEntries();
      // The component enters the tracking map before its ledger entries exist, so the IsTracked
      // checks inside the undo actions pass even when a refused registration runs its release
      // inline.
      _components.Add(component, entries);
      var name = component.GetType().Name;
      // Destroy is registered before detach, and the ledger unwinds in reverse order, so teardown
      // detaches a component before destroying it. If this registration is refused, no detach
      // entry exists yet, so the inline release has to detach as well as destroy.
      entries.Destroy = RegisterOrRelease("destroy " + name, () => DestroyTracked(component), () => DetachThenDestroy(component));
      entries.Detach = RegisterOrRelease("detach " + name, () => DetachTracked(component));

      if (_components.Count >= _pruneAt) PruneDestroyed();
    }

    /// <summary>
    /// Removes the tracking and ledger entries of components Unity has already destroyed, so
    /// repeated attach/destroy cycles do not grow the ledger without bound.
    /// </summary>
    private void PruneDestroyed() {
      var dead = new List<Component>();
      foreach (var pair in _components) {
        // A destroyed component compares equal to null under Unity's operator, even though the
        // reference itself is live.
        if (pair.Key == null) dead.Add(pair.Key);
      }

      foreach (var component in dead) {
        var entries = _components[component];
        _components.Remove(component);
        _ledger.Withdraw(entries.Destroy);
        _ledger.Withdraw(entries.Detach);
      }

      // The next prune triggers at twice the surviving count, with a floor of 64. For example, 40
      // survivors move the threshold to 80, while 10 survivors give max(64, 20) = 64.
      _pruneAt = Math.Max(MinimumPruneAt, _components.Count * 2);
    }

    /// <summary>
    /// Removes one component from this scope, so teardown no longer detaches or destroys it.
    /// </summary>
    public void Forget(Component component) {
      if (component == null) return;

      TrackedEntries entries;
      if (!_components.TryGetValue(component, out entries)) return;

      _components.Remove(component);
      _ledger.Withdraw(entries.Destroy);
      _ledger.Withdraw(entries.Detach);
    }

    /// <summary>
    /// Records a failure against this scope, so the settings descriptor and the log show it.
    /// </summary>
    public void RecordFailure(string description) {
      _ledger.RecordFailure(description);
    }

    /// <summary>Clears failures a later transition attempt no longer believes in.</summary>
    public void ClearRecordedFailures() {
      _ledger.ClearRecordedFailures();
    }

    /// <summary>
    /// Records pending work. If the ledger cannot accept it, the release action is invoked
    /// inline once before the refusal is rethrown.
    /// </summary>
    private object RegisterOrRelease(string label, Action undo, Action releaseOnRefusal = null) {
      try {
        return _ledger.Add(label, undo);
      } catch {
        // releaseOnRefusal is used when the undo alone would not release everything the refused
        // registration was meant to cover.
        var inline = releaseOnRefusal ?? undo;
        try {
          inline();
        } catch (Exception e) {
          // An undo that fails inline is parked and retried by later passes of DisposeOrphans.
          _orphans.Add(new Orphan(label, inline, label + ": " + Describe(e)));
        }

        // The original refusal is rethrown even when the inline release succeeded, so the caller
        // does not proceed as if the work were recorded.
        throw;
      }
    }

    /// <summary>
    /// Records a failure without letting the recording itself throw.
    /// </summary>
    private void RecordFailureSafely(string what, Exception e) {
      // The recording itself must not throw, because TryAttach promises a bool.
      try { _ledger.RecordFailure(what + ": " + Describe(e)); } catch { }
    }

    private static string DescribeHandler(Delegate handler) {
      return handler?.Method == null ? "<unnamed>" : handler.Method.Name;
    }

    private static string Describe(Exception e) {
      // Only the message is kept here, so teardown failure lines stay short. The registry logs
      // full ToString output.
      try { return e.Message; } catch { return "<the failure could not describe itself>"; }
    }

    private static void LogDebug(string message, Exception e) {
      try { Automatics.Logger?.Debug(message + ": " + Describe(e)); } catch { }
    }

    private sealed class IdentityComparer : IEqualityComparer<Component> {
      public static readonly IdentityComparer Instance = new IdentityComparer();

      public bool Equals(Component x, Component y) => ReferenceEquals(x, y);
      /// <summary>
      /// The hash matches the reference equality above rather than Unity's own hashing.
      /// </summary>
      public int GetHashCode(Component obj) => RuntimeHelpers.GetHashCode(obj);
    }
  }
}
