/*
 * Tests the plug-in's module core: the start log and config file, settings that persist across two
 * runs of the example program, the order, retries and faults of module enables, scoped
 * subscriptions, the teardown ledger, deferred component attaches, the fire piece table and the
 * checks that find locals for the transpilers. Modules of the tests' own are TestModule instances.
 * Each one registers itself when built, and its Switch changes its setting and runs two frames so
 * the registry can act. Every test starts from a cleared scene and log, since xUnit builds a new
 * CoreTests for each test and its constructor calls Game.NewScene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Automatics.AutomaticProcessing;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using RepairLocals = Automatics.AutomaticRepair.TranspilerLocals;
using SmelterLocals = Automatics.AutomaticProcessing.TranspilerLocals;

namespace Automatics.Tests
{
    // A module of the tests' own, registered with the real registry and switched through its
    // own "module" setting in the plug-in's config file.
    internal sealed class TestModule : IAutomaticsModule
    {
        /// <summary>
        /// Runs as the module's enable; an exception it throws is what the registry sees, which the
        /// deferral and fault tests rely on.
        /// </summary>
        private readonly Action<ModuleScope> _enable;

        public TestModule(string name, Action<ModuleScope> enable)
        {
            Name = name;
            _enable = enable;
            // Switch needs ModuleToggle, which only BindConfig sets, and the tests never call
            // BindConfig themselves, so registering here is what gets the module its setting.
            ModuleRegistry.Register(this);
        }

        public string Name { get; }
        /// <summary>
        /// Hyphens become underscores, so "test-throwing" is kept under section test_throwing, as
        /// automatic-supply is kept under automatic_supply.
        /// </summary>
        public string ConfigSection => Name.Replace('-', '_');
        public bool SupportsRuntimeToggle => true;
        public BepInEx.Configuration.ConfigEntry<AutomaticsModule> ModuleToggle { get; private set; }

        public void SetStopRequested(bool value) { }

        public void BindConfig()
        {
            // Binds go to the section made current here, so the "module" key lands under this
            // module's own section.
            Config.Instance.ChangeSection(ConfigSection, 0);
            // Starts Disabled, so a test module enables only once a test calls Switch(true).
            ModuleToggle = Config.Instance.Bind("module", AutomaticsModule.Disabled);
        }

        public void Enable(ModuleScope scope) => _enable(scope);

        public void Disable(ModuleScope scope) { }

        public void Switch(bool enabled)
        {
            ModuleToggle.Value = enabled ? AutomaticsModule.Enabled : AutomaticsModule.Disabled;
            // Two frames let the registry see the new value and carry out the transition, as
            // Game.Switch does for the plug-in's own modules.
            Game.Frames(2);
        }
    }

    internal sealed class Marker : MonoBehaviour, IScopedComponent
    {
        /// <summary>
        /// Set to the generation of the scope that attached it; the attach test reads 2 from a
        /// scope made with generation 2.
        /// </summary>
        public int ScopeGeneration { get; set; }

        public void OnScopeDetaching() { }
    }

    public class CoreTests
    {
        /// <summary>
        /// The plug-in starts once per run, so its config values and loaded plug-ins carry over
        /// from test to test; only the scene and Log are fresh.
        /// </summary>
        public CoreTests() => Game.NewScene();

        [Fact]
        public void StartLogsTheEnvironmentAndWritesEachSetting()
        {
            // StartLog is the copy taken on the plug-in's first frame, so this holds even though
            // NewScene has cleared Log since.
            Assert.Contains(Game.StartLog, x => x.Contains("Environment: Valheim 0.218.21, BepInEx 5.4.23, HarmonyX 2.4.3")
                && x.EndsWith("runtime patch removal: unavailable"));

            var text = File.ReadAllText(Game.Plugin.Config.ConfigFilePath);
            // Each bound key's section must appear as a [section] header, and supply_range must be
            // written with the value 10.
            foreach (var key in Game.Plugin.Config.Keys)
                Assert.Contains($"[{key.Section}]", text);
            Assert.Contains("supply_range = 10", text);
        }

        // Each run of the example is a start of the game: the second reads what the first saved.
        [Fact]
        public void SecondStartReadsTheSavedSettingsBack()
        {
            // A new folder for each run of this test means the first start finds no saved settings
            // and the second finds only what the first wrote.
            var folder = Path.Combine(Path.GetTempPath(), "automatics-example-" + Guid.NewGuid().ToString("N"));
            string Start()
            {
                var example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
                using var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{example}\" \"{folder}\"") { RedirectStandardOutput = true });
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
            const string switching = "--- Switching the modules on", enabled = "Module automatic-supply is now Enabled";

            var first = Start();
            // In the first run automatic-supply is enabled only by the switching step, so its
            // message comes after the heading; a missing message gives -1 and also fails.
            Assert.InRange(first.IndexOf(enabled), first.IndexOf(switching), int.MaxValue);
            var second = Start();
            // In the second run the saved setting enables the module before any switching, so the
            // message lies between 0 and the heading; -1 for a missing message fails the lower
            // bound.
            Assert.InRange(second.IndexOf(enabled), 0, second.IndexOf(switching));
        }

        [Fact]
        public void InitializersRunInAscendingOrder()
        {
            string[] sections = { "automatic_storage", "automatic_supply", "automatic_mapping" };
            foreach (var section in sections)
                Game.Setting<AutomaticsModule>(section, "module").Value = AutomaticsModule.Enabled;
            Game.Frames(1);
            // Lines end in "Module <name> is now Enabled", so the fourth word from the end is the
            // module name, such as automatic-supply.
            var enabled = Game.Log.Where(x => x.EndsWith(" is now Enabled")).Select(x => x.Split(' ')[^4]).ToArray();
            // The settings outlive the scene, so the modules are switched back off for the tests
            // that follow.
            foreach (var section in sections)
                Game.Switch(section, false);

            // Registered by initializers of order 10, 20 and 30; the registry pumps them in that order.
            Assert.Equal(new[] { "automatic-supply", "automatic-mapping", "automatic-storage" }, enabled);
        }

        [Fact]
        public void DeferredEnableIsRetriedAndFaultsPastTheDeferralLimit()
        {
            int attempts = 0;
            var retried = new TestModule("test-retried", scope => {
                // Defers twice, then succeeds on the third attempt, so attempts ends at 3 only if
                // each deferral is retried.
                if (++attempts < 3) throw new ScopeAttachDeferredException("a stale component is still alive");
            });
            var stuck = new TestModule("test-stuck", scope => throw new ScopeAttachDeferredException("a stale component is still alive"));
            retried.Switch(true);
            stuck.Switch(true);
            // Six frames give room for the retried module's three attempts and for the stuck one
            // to pass its limit of 4 deferrals.
            Game.Frames(6);

            Assert.Equal(ModuleState.Enabled, ModuleRegistry.GetState("test-retried"));
            Assert.Equal(3, attempts);
            Assert.Equal(ModuleState.Faulted, ModuleRegistry.GetState("test-stuck"));
            Assert.Contains(Game.Log, x => x.Contains("Module test-stuck is now Faulted: test-stuck could not be enabled within 4 deferrals."));

            retried.Switch(false);
            stuck.Switch(false);
            // Turning the setting off takes a faulted module back to Disabled.
            Assert.Equal(ModuleState.Disabled, ModuleRegistry.GetState("test-stuck"));

            // A recovery that defers once after the deferral limit faulted the module gets its own count.
            int recoveries = 0;
            var machine = new ModuleTransitionMachine("test-machine", () => TransitionOutcome.Deferred, () => TransitionOutcome.Succeeded,
                () => ++recoveries == 1 ? TransitionOutcome.Deferred : TransitionOutcome.Succeeded, 1);
            // The enable defers on every pump and passes the limit of 1, so the machine faults;
            // Request(false) then starts the recovery, which defers once and then succeeds, so the
            // machine ends Disabled rather than faulting again.
            machine.Request(true);
            machine.Pump(1);
            machine.Pump(2);
            machine.Request(false);
            machine.Pump(3);
            machine.Pump(4);
            Assert.Equal(ModuleState.Disabled, machine.State);
        }

        [Fact]
        public void EnableThatThrowsFaultsTheModuleUntilItsSettingChangesAgain()
        {
            // The configuration manager is loaded only if an earlier test has not already loaded
            // it, since the chainloader's plugin list lasts for the whole run.
            if (!Chainloader.PluginInfos.ContainsKey("com.bepis.bepinex.configurationmanager"))
                Chainloader.LoadPlugin<ConfigurationManager.ConfigurationManager>();
            var window = (ConfigurationManager.ConfigurationManager)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
            var module = new TestModule("test-throwing", scope => throw new InvalidOperationException("no world yet"));

            // The enable throws an exception other than a deferral, so the module faults at once
            // instead of being retried.
            module.Switch(true);
            Assert.Equal(ModuleState.Faulted, ModuleRegistry.GetState("test-throwing"));
            Assert.Contains(Game.Log, x => x.Contains("Failed to enable test-throwing") && x.Contains("no world yet"));
            // The fault shows as the translated note, appended on a new line to the toggle's
            // description, and the configuration manager's listed setting carries the same ending.
            var faulted = ModUtils.L10N.Translate("@message_module_state_faulted");
            Assert.EndsWith("\n" + faulted, module.ModuleToggle.Description.Description);
            Assert.Contains(window.Settings, x => x.Description.EndsWith(faulted));

            module.Switch(false);
            Assert.Equal(ModuleState.Disabled, ModuleRegistry.GetState("test-throwing"));
            Assert.Contains(Game.Log, x => x.EndsWith("Module test-throwing is now Disabled"));
            // Clearing the fault replaces the note, so the description then ends with the degraded
            // runtime-toggle note.
            Assert.EndsWith("\n" + ModUtils.L10N.Translate("@message_module_runtime_toggle_degraded"), module.ModuleToggle.Description.Description);
        }

        [Fact]
        public void SubscriptionIsRemovedOnDisable()
        {
            int calls = 0;
            Action<Player, bool> handler = (player, takeInput) => calls++;
            var module = new TestModule("test-subscriber", scope =>
                scope.Subscribe<Action<Player, bool>>(h => Hooks.OnPlayerUpdate += h, h => Hooks.OnPlayerUpdate -= h, handler));
            // Player.Update calls into placement only when the player owns its ZNetView, so the
            // player is built with one.
            new GameObject("Player", typeof(ZNetView), typeof(Player));

            module.Switch(true);
            Assert.True(calls > 0);
            module.Switch(false);
            // Counting starts after Switch(false), so any call in the two frames that follow would
            // mean the handler was still subscribed.
            int before = calls;
            Game.Frames(2);
            Assert.Equal(before, calls);
        }

        [Fact]
        public void TeardownUndoesInReverseOrderAndRetriesAFailedUndo()
        {
            var undone = new List<int>();
            bool fail = true;
            var ledger = new TeardownLedger();
            ledger.Add("first", () => undone.Add(1));
            ledger.Add("second", () => {
                if (fail) throw new InvalidOperationException("busy");
                undone.Add(2);
            });
            ledger.Add("third", () => undone.Add(3));

            // Undos run from the last added back: third, then second, which throws and is recorded
            // as "second: busy", then first; the failure keeps the ledger undisposed.
            ledger.Dispose();
            Assert.Equal(new[] { 3, 1 }, undone);
            Assert.Equal(new[] { "second: busy" }, ledger.Failures);
            Assert.False(ledger.IsDisposed);

            fail = false;
            // The second Dispose retries only the failed undo, so 2 is appended after 3 and 1, and
            // neither of those runs again.
            ledger.Dispose();
            Assert.Equal(new[] { 3, 1, 2 }, undone);
            Assert.Empty(ledger.Failures);
            Assert.True(ledger.IsDisposed);
        }

        [Fact]
        public void AttachDefersUntilTheStaleComponentIsDestroyedAtTheEndOfTheFrame()
        {
            var target = new GameObject("Target");
            var first = new ModuleScope("test-attach", "test.attach", 1);
            var stale = first.Attach<Marker>(target);
            // The first scope's Marker is still on the target after Dispose, so an attach by the
            // next generation in the same frame defers.
            first.Dispose();

            var second = new ModuleScope("test-attach", "test.attach", 2);
            Assert.Throws<ScopeAttachDeferredException>(() => second.Attach<Marker>(target));
            // After one frame the stale Marker has been destroyed, so it compares equal to null,
            // and the attach succeeds.
            Game.Frames(1);
            var fresh = second.Attach<Marker>(target);

            Assert.True(stale == null);
            Assert.Equal(2, fresh.ScopeGeneration);
        }

        [Fact]
        public void FirePiecesMapEachFireProcessorByItsName()
        {
            // Eleven fire processors are keyed by their name; the Campfire is found under
            // $piece_firepit.
            Assert.Equal(11, FirePieces.ByProcessor.Count);
            Assert.Equal(FirePiece.Campfire, FirePieces.ByProcessor["$piece_firepit"]);
            Assert.Equal(FirePiece.StandingWoodTorch, FirePieces.ByProcessor[Processor.StandingWoodTorch.name]);
        }

        // Method bodies of the shape the transpilers expect, and ones that break it.
        private sealed class Shapes
        {
            private float _fuel = 2f;

            private float GetFuel() => _fuel;
            private string GetQueuedOre() => "$item_copperore";

            public void Smelt()
            {
                float accumulator = 3f;
                while (accumulator >= 1f)
                {
                    accumulator -= 1f;
                    float fuel = GetFuel();
                    string queuedOre = GetQueuedOre();
                    _fuel = fuel - queuedOre.Length;
                }
            }

            /// <summary>
            /// Adds a second string local, previous, so the smelter finder must refuse this shape.
            /// </summary>
            public void SmeltWithTwoStrings()
            {
                float accumulator = 3f;
                string previous = "";
                while (accumulator >= 1f)
                {
                    accumulator -= 1f;
                    float fuel = GetFuel();
                    string queuedOre = GetQueuedOre();
                    _fuel = fuel - queuedOre.Length - previous.Length;
                    previous = queuedOre;
                }
            }

            public void Interact(Player user)
            {
                Player player = Player.m_localPlayer;
                _fuel = player == user ? 1f : 0f;
            }

            /// <summary>
            /// Keeps two Player locals, player and other, so RequireUniqueLocal must refuse this
            /// method.
            /// </summary>
            public void InteractWithTwoPlayers()
            {
                Player player = Player.m_localPlayer;
                Player other = player;
                _fuel = player == other ? 1f : 0f;
            }
        }

        /// <summary>
        /// Reads the method's IL through Harmony, turns each instruction into an opcode and operand
        /// pair, and passes it to the smelter finder with GetFuel and GetQueuedOre as the calls to
        /// look for.
        /// </summary>
        private static SmelterLocals.SmelterLoopLocals DeriveSmelterLoop(string method)
        {
            var original = AccessTools.Method(typeof(Shapes), method);
            var code = PatchProcessor.GetOriginalInstructions(original)
                .Select(x => new SmelterLocals.IlInstruction(x.opcode, x.operand)).ToList();
            return SmelterLocals.DeriveSmelterLoop(original, code,
                AccessTools.Method(typeof(Shapes), "GetFuel"), AccessTools.Method(typeof(Shapes), "GetQueuedOre"));
        }

        [Fact]
        public void SmelterLoopLocalsAcceptTheExpectedShapeAndRefuseABrokenOne()
        {
            var locals = DeriveSmelterLoop(nameof(Shapes.Smelt));
            var declared = AccessTools.Method(typeof(Shapes), nameof(Shapes.Smelt)).GetMethodBody().LocalVariables;
            // Each index found must point at a declared local of the right type: the two floats
            // and the one string.
            Assert.Equal(typeof(float), declared[locals.Accumulator].LocalType);
            Assert.Equal(typeof(float), declared[locals.Fuel].LocalType);
            Assert.Equal(typeof(string), declared[locals.QueuedOre].LocalType);
            // In this shape the two positions the finder reports are 3 apart.
            Assert.Equal(locals.QuickRefuelAt + 3, locals.QuickCraftAt);

            // With two string locals the finder throws rather than pick one.
            var refused = Assert.Throws<InvalidOperationException>(() => DeriveSmelterLoop(nameof(Shapes.SmeltWithTwoStrings)));
            Assert.Contains("expected exactly one String local, found 2", refused.Message);
        }

        [Fact]
        public void CraftingStationLocalsAcceptAUniquePlayerLocalAndRefuseTwo()
        {
            var interact = AccessTools.Method(typeof(Shapes), nameof(Shapes.Interact));
            // The index returned must point at the method's only Player local.
            var index = RepairLocals.RequireUniqueLocal(interact, typeof(Player));
            Assert.Equal(typeof(Player), interact.GetMethodBody().LocalVariables[index].LocalType);

            var refused = Assert.Throws<InvalidOperationException>(() =>
                RepairLocals.RequireUniqueLocal(AccessTools.Method(typeof(Shapes), nameof(Shapes.InteractWithTwoPlayers)), typeof(Player)));
            Assert.Contains("multiple Player locals", refused.Message);
            // RequireUniqueShow gives the index of the single true entry, so [false, true, false]
            // gives 1.
            Assert.Equal(1, RepairLocals.RequireUniqueShow(new[] { false, true, false }));
        }
    }
}
