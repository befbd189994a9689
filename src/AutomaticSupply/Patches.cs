/*
 * Lets the local player use items stored in supply containers as if they were carried, for
 * crafting, building and feeding stations. The requirement checks (HaveRequirementItems,
 * HaveRequirements, SetupRequirementList, SetupPieceInfo) raise a SupplyScope frame for the recipe
 * or piece they test. While that frame counts, the CountItems and HaveItem postfixes add container
 * stock to the local inventory's totals. Crafting, placement and station interactions open a
 * SupplyTransfer action that pulls the missing items into the inventory, and a finalizer ends it.
 * RemoveItem overloads are wrapped so that each outermost removal is recorded as a debit. Static
 * counters track nesting, and the crafting panel is redrawn when SupplyContainers.Version changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Automatics.AutomaticSupply
{
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// Points at the GUI field that holds a wrapper around the selected recipe; SelectedRecipe
        /// reads the wrapper's Recipe property. If the field is not found, this stays null and
        /// SelectedRecipe returns null.
        /// </summary>
        private static readonly FieldInfo SelectedRecipeField =
            AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Resolved from the runtime type of the first non-null wrapper SelectedRecipe sees, then
        /// reused. While it is still null, each call tries the lookup again.
        /// </summary>
        private static PropertyInfo _selectedRecipeProperty;

        /// <summary>
        /// Delegates bound once to non-public game methods, each taking the station as its first
        /// argument; the station prefixes call them to read queue size, fuel, finished items, fire
        /// state and free slots without reflection on every interaction.
        /// </summary>
        private static readonly Func<Smelter, int> SmelterQueueSize =
            AccessTools.MethodDelegate<Func<Smelter, int>>(AccessTools.Method(typeof(Smelter), "GetQueueSize"));
        private static readonly Func<Smelter, float> SmelterFuel =
            AccessTools.MethodDelegate<Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetFuel"));
        private static readonly Func<CookingStation, float> CookingStationFuel =
            AccessTools.MethodDelegate<Func<CookingStation, float>>(AccessTools.Method(typeof(CookingStation), "GetFuel"));
        private static readonly Func<CookingStation, bool> CookingStationHasDoneItem =
            AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "HaveDoneItem"));
        private static readonly Func<CookingStation, bool> CookingStationFireLit =
            AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "IsFireLit"));
        private static readonly Func<CookingStation, int> CookingStationFreeSlot =
            AccessTools.MethodDelegate<Func<CookingStation, int>>(AccessTools.Method(typeof(CookingStation), "GetFreeSlot"));
        /// <summary>
        /// Called by RefreshCraftingPanel with false as its second argument to redraw the crafting
        /// panel.
        /// </summary>
        private static readonly Action<InventoryGui, bool> UpdateCraftingPanel =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));

        /// <summary>
        /// Goes up each time the TryPlacePiece prefix refuses a placement, whether the containers
        /// could not be read or the requirements could not be met. ResetSession leaves it
        /// unchanged.
        /// </summary>
        internal static int PlacementRejections { get; private set; }

        /// <summary>
        /// Depth of local-player UpdatePlacement calls currently running; the placement action is
        /// ended only when this drops back to zero.
        /// </summary>
        private static int _placementDepth;
        /// <summary>
        /// Action opened by the TryPlacePiece prefix inside the current outermost UpdatePlacement
        /// call; while it is set, later TryPlacePiece calls in that span open no second one.
        /// </summary>
        private static SupplyAction _placementAction;
        /// <summary>
        /// Number of wrapped RemoveItem or RemoveOneItem calls currently running, counted across
        /// every inventory; only the call that finds it at zero records a debit.
        /// </summary>
        private static int _removalDepth;

        // The stock version the crafting panel was last drawn against; -1 before the
        // first build after the panel is shown.
        private static int _panelStockVersion = -1;
        /// <summary>
        /// Set when UpdateRecipe first sees a version that differs from the one the panel was drawn
        /// against; cleared by a matching version, a rebuild, or Show.
        /// </summary>
        private static bool _panelRebuildPending;

        /// <summary>
        /// Returns every counter and flag to its starting value, so depths left over from an
        /// earlier session cannot stop later removals or placements from being handled as
        /// outermost.
        /// </summary>
        internal static void ResetSession()
        {
            _placementDepth = 0;
            _placementAction = null;
            _removalDepth = 0;
            _panelStockVersion = -1;
            _panelRebuildPending = false;
        }

        /// <summary>
        /// Compares by reference with the local player, so remote players and NPC humanoids never
        /// raise frames or pull stock.
        /// </summary>
        private static bool IsLocalPlayer(Humanoid character)
            => character != null && character == Player.m_localPlayer;

        /// <summary>
        /// True only for the local player's own inventory object; container inventories and other
        /// players' inventories fail this test, so their counts and removals are left as they are.
        /// </summary>
        private static bool IsLocalInventory(Inventory inventory)
        {
            var player = Player.m_localPlayer;
            return player != null && inventory != null && inventory == player.GetInventory();
        }

        /// <summary>
        /// Raises a frame for plain requirement checks of a recipe. It skips discovery checks,
        /// recipes that need only one of their ingredients, and calls made while suppressed, which
        /// covers the whole of DoCrafting.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static void Player_HaveRequirementItems_Prefix(Player __instance, Recipe piece, bool discover, out SupplyScope.Frame __state)
        {
            __state = default;
            if (!Module.Running)
                return;
            if (discover || !piece || piece.m_requireOnlyOneIngredient || SupplyScope.Suppressed)
                return;
            if (!IsLocalPlayer(__instance))
                return;
            __state = SupplyScope.Raise(piece);
        }

        /// <summary>
        /// Harmony runs a finalizer even when the original throws, so every Raise gets a matching
        /// Lower; when the prefix raised nothing, this passes the default frame.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static void Player_HaveRequirementItems_Finalizer(SupplyScope.Frame __state)
            => SupplyScope.Lower(__state);

        /// <summary>
        /// Only the CanBuild and CanAlmostBuild modes count container stock; in any other mode the
        /// inventory alone answers.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void Player_HaveRequirements_Prefix(Player __instance, Piece piece, Player.RequirementMode mode, out SupplyScope.Frame __state)
        {
            __state = default;
            if (!Module.Running)
                return;
            if (mode != Player.RequirementMode.CanBuild && mode != Player.RequirementMode.CanAlmostBuild)
                return;
            if (!piece || SupplyScope.Suppressed || !IsLocalPlayer(__instance))
                return;
            __state = SupplyScope.Raise(piece);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void Player_HaveRequirements_Finalizer(SupplyScope.Frame __state)
            => SupplyScope.Lower(__state);

        /// <summary>
        /// This method receives the player rather than the recipe, so the recipe is read from the
        /// GUI's selection; with no selection, or a one-ingredient recipe, no frame is raised.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
        private static void InventoryGui_SetupRequirementList_Prefix(InventoryGui __instance, Player player, out SupplyScope.Frame __state)
        {
            __state = default;
            if (!Module.Running)
                return;
            if (!IsLocalPlayer(player) || SupplyScope.Suppressed)
                return;

            var recipe = SelectedRecipe(__instance);
            if (!recipe || recipe.m_requireOnlyOneIngredient)
                return;
            __state = SupplyScope.Raise(recipe);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
        private static void InventoryGui_SetupRequirementList_Finalizer(SupplyScope.Frame __state)
            => SupplyScope.Lower(__state);

        /// <summary>
        /// No player is passed here, so the only check is that a local player exists before the
        /// piece's frame is raised.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static void Hud_SetupPieceInfo_Prefix(Piece piece, out SupplyScope.Frame __state)
        {
            __state = default;
            if (!Module.Running)
                return;
            if (!piece || Player.m_localPlayer == null || SupplyScope.Suppressed)
                return;
            __state = SupplyScope.Raise(piece);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static void Hud_SetupPieceInfo_Finalizer(SupplyScope.Frame __state)
            => SupplyScope.Lower(__state);

        /// <summary>
        /// Adds container stock to the count while a frame is counting, for the local inventory and
        /// a requirement of the raised recipe or piece only. For example, 3 wood carried plus 12
        /// wood in containers returns 15.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) })]
        private static void Inventory_CountItems_Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (!SupplyScope.Counting || name == null)
                return;
            if (!IsLocalInventory(__instance) || !SupplyScope.IsRequirement(name))
                return;

            __result += SupplyContainers.Count(Player.m_localPlayer, name, quality, matchWorldLevel);
        }

        /// <summary>
        /// Can only turn false into true; when the inventory already holds the item, the containers
        /// are not queried. It passes quality -1, as the other whole-stock counts in this class do.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
        private static void Inventory_HaveItem_Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            if (__result || !SupplyScope.Counting || name == null)
                return;
            if (!IsLocalInventory(__instance) || !SupplyScope.IsRequirement(name))
                return;

            __result = SupplyContainers.Count(Player.m_localPlayer, name, -1, matchWorldLevel) > 0;
        }

        /// <summary>
        /// Returns null when the field is missing, the wrapper is null, or the Recipe property
        /// cannot be found or does not hold a Recipe.
        /// </summary>
        private static Recipe SelectedRecipe(InventoryGui gui)
        {
            if (SelectedRecipeField == null)
                return null;

            var holder = SelectedRecipeField.GetValue(gui);
            if (holder == null)
                return null;

            if (_selectedRecipeProperty == null)
                _selectedRecipeProperty = AccessTools.Property(holder.GetType(), "Recipe");
            return _selectedRecipeProperty?.GetValue(holder) as Recipe;
        }

        // Removals from an inventory are recorded as debits; nested overloads of one
        // removal record only at the outermost entry.
        private static int BeginRemoval(Inventory inventory, string name)
        {
            // Post-increment: the outermost call sees 0 and takes a baseline, while nested
            // overloads get the -1 sentinel but still raise the depth, so the matching EndRemoval
            // calls stay balanced.
            if (_removalDepth++ > 0)
                return -1;
            return SupplyTransfer.DebitBaseline(inventory, name);
        }

        /// <summary>
        /// Runs from finalizers, so the depth drops even when the removal throws. Only the call
        /// that holds a non-negative baseline records the debit.
        /// </summary>
        private static void EndRemoval(Inventory inventory, string name, int before)
        {
            // Keeps the depth from going below zero if ResetSession cleared it while a removal was
            // still running.
            if (_removalDepth > 0)
                _removalDepth--;
            if (before >= 0)
                SupplyTransfer.RecordDebit(inventory, name, before);
        }

        /// <summary>
        /// Returns null for a null item or null shared data instead of throwing inside a prefix.
        /// </summary>
        private static string NameOf(ItemDrop.ItemData item) => item?.m_shared?.m_name;

        /// <summary>
        /// The by-name overload already has the name, so its state is only the baseline.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        private static void Inventory_RemoveItemByName_Prefix(Inventory __instance, string name, out int __state)
            => __state = BeginRemoval(__instance, name);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        private static void Inventory_RemoveItemByName_Finalizer(Inventory __instance, string name, int __state)
            => EndRemoval(__instance, name, __state);

        /// <summary>
        /// The item overloads capture the name in the prefix and carry it with the baseline in a
        /// key/value pair, so the finalizer records against the same name.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) })]
        private static void Inventory_RemoveItem_Prefix(Inventory __instance, ItemDrop.ItemData item, out KeyValuePair<string, int> __state)
        {
            var name = NameOf(item);
            __state = new KeyValuePair<string, int>(name, BeginRemoval(__instance, name));
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) })]
        private static void Inventory_RemoveItem_Finalizer(Inventory __instance, KeyValuePair<string, int> __state)
            => EndRemoval(__instance, __state.Key, __state.Value);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static void Inventory_RemoveItemAmount_Prefix(Inventory __instance, ItemDrop.ItemData item, out KeyValuePair<string, int> __state)
        {
            var name = NameOf(item);
            __state = new KeyValuePair<string, int>(name, BeginRemoval(__instance, name));
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static void Inventory_RemoveItemAmount_Finalizer(Inventory __instance, KeyValuePair<string, int> __state)
            => EndRemoval(__instance, __state.Key, __state.Value);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem), new[] { typeof(ItemDrop.ItemData) })]
        private static void Inventory_RemoveOneItem_Prefix(Inventory __instance, ItemDrop.ItemData item, out KeyValuePair<string, int> __state)
        {
            var name = NameOf(item);
            __state = new KeyValuePair<string, int>(name, BeginRemoval(__instance, name));
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem), new[] { typeof(ItemDrop.ItemData) })]
        private static void Inventory_RemoveOneItem_Finalizer(Inventory __instance, KeyValuePair<string, int> __state)
            => EndRemoval(__instance, __state.Key, __state.Value);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(int) })]
        private static void Inventory_RemoveItemAt_Prefix(Inventory __instance, int index, out KeyValuePair<string, int> __state)
        {
            // The index is checked against NrOfItems before GetItem. An index outside that range
            // gives a null item and a null name, and BeginRemoval still runs so the depth stays
            // balanced.
            var item = index >= 0 && index < __instance.NrOfItems() ? __instance.GetItem(index) : null;
            var name = NameOf(item);
            __state = new KeyValuePair<string, int>(name, BeginRemoval(__instance, name));
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(int) })]
        private static void Inventory_RemoveItemAt_Finalizer(Inventory __instance, KeyValuePair<string, int> __state)
            => EndRemoval(__instance, __state.Key, __state.Value);

        /// <summary>
        /// Finalizer state for DoCrafting: whether the prefix suppressed counting, and the action
        /// it opened, if any. The default value means neither.
        /// </summary>
        internal readonly struct CraftFrame
        {
            public CraftFrame(bool suppressed, SupplyAction action)
            {
                Suppressed = suppressed;
                Action = action;
            }

            public bool Suppressed { get; }
            public SupplyAction Action { get; }
        }

        /// <summary>
        /// Before a craft, works out which ingredients the inventory lacks and pulls them from
        /// containers, so the game's own cost check and consumption see them as carried.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static void InventoryGui_DoCrafting_Prefix(Player player, Recipe ___m_craftRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount, out CraftFrame __state)
        {
            __state = default;
            if (!Module.Running || !IsLocalPlayer(player))
                return;

            // The whole craft attempt runs without container stock being counted: what is
            // needed is pulled into the inventory below.
            SupplyScope.Suppress();
            // The state records the suppression at once, so every early return below still has the
            // finalizer call Unsuppress.
            __state = new CraftFrame(true, null);

            var recipe = ___m_craftRecipe;
            if (!recipe || !recipe.m_item || recipe.m_requireOnlyOneIngredient)
                return;
            // When crafting costs nothing, nothing needs to be pulled.
            if (player.NoCostCheat() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
                return;

            // Crafting new gives quality 1; upgrading an item of quality 2 aims at quality 3, and
            // the requirement amounts are evaluated at that level.
            int quality = ___m_craftUpgradeItem == null ? 1 : ___m_craftUpgradeItem.m_quality + 1;
            var station = player.GetCurrentCraftingStation();
            if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality)
            {
                if (!station || !station.m_upgrader)
                    return;                                             // vanilla refuses this
            }

            // For example, a multi-craft of 4 multiplies each requirement by 4 in PlanCraft.
            int amount = ___m_multiCrafting ? ___m_multiCraftAmount : 1;
            var missing = PlanCraft(player, recipe, quality, amount);
            // Null: some requirement cannot be met even with the containers. Empty:
            // the inventory already holds everything.
            if (missing == null || missing.Count == 0)
                return;

            // If no action can be opened, the craft goes on with only carried items and the game's
            // own checks decide.
            var action = SupplyTransfer.Begin(player);
            if (action == null)
                return;
            __state = new CraftFrame(true, action);

            // Every take is attempted even after one falls short, and the shortage message is
            // shown at most once.
            bool ok = true;
            foreach (var take in missing)
            {
                if (SupplyTransfer.Pull(action, take.Name, take.Quality, take.Amount) < take.Amount)
                    ok = false;
            }

            if (!ok)
                SupplyTransfer.ShowShortage(action, noMaterials: true);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static void InventoryGui_DoCrafting_Finalizer(InventoryGui __instance, Exception __exception, CraftFrame __state)
        {
            // Counting is restored before the action ends and the panel is redrawn, so the redraw
            // reads container stock again.
            if (__state.Suppressed)
                SupplyScope.Unsuppress();
            // Called in every case, also with a null action when nothing was pulled; an exception
            // from the craft ends the action with success false.
            SupplyTransfer.End(__state.Action, success: __exception == null);
            if (__state.Suppressed)
                RefreshCraftingPanel(__instance);
        }

        // Redraws the crafting panel so its stock figures follow what was moved.
        private static void RefreshCraftingPanel(InventoryGui gui)
        {
            if (!gui || !InventoryGui.IsVisible() || Player.m_localPlayer == null)
                return;
            // Errors are logged and swallowed, so a failed redraw cannot throw out of the
            // DoCrafting finalizer.
            try
            {
                // Recomputing the panel already accounts for what the pull moved, so
                // recording the refresh keeps the rebuild it triggers from doubling up.
                _panelStockVersion = SupplyContainers.Version;
                UpdateCraftingPanel(gui, false);
            }
            catch (Exception ex)
            {
                Automatics.Logger.Error($"Automatic Supply could not refresh the crafting panel\n{ex}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static void InventoryGui_UpdateRecipe_Postfix(InventoryGui __instance, Player player)
        {
            // Runs on each recipe update. A version that matches the drawn panel clears any
            // pending rebuild.
            if (!Module.Running || !IsLocalPlayer(player) || SupplyScope.Suppressed)
                return;
            if (_panelStockVersion == SupplyContainers.Version)
            {
                _panelRebuildPending = false;
                return;
            }

            // A changed version is acted on only when it is seen a second time.
            if (!_panelRebuildPending)
            {
                _panelRebuildPending = true;
                return;
            }

            _panelRebuildPending = false;
            RefreshCraftingPanel(__instance);
        }

        // A new crafting session re-reads stock: the version checks above are only sound if
        // every session begins from a panel drawn against the current pockets.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show), new[] { typeof(Container), typeof(int) })]
        private static void InventoryGui_Show_Postfix(InventoryGui __instance, Container container)
        {
            if (!Module.Running)
                return;
            // Records the version current at the moment the GUI opens, so the first UpdateRecipe
            // afterwards does not see a change.
            _panelStockVersion = SupplyContainers.Version;
            _panelRebuildPending = false;
            // A null container means the GUI opened without a container, which is when the old
            // container panel is hidden.
            if (container == null)
                HideStaleContainerPanel(__instance);
        }

        // Opening crafting while the pair still holds a container side shows Vanilla's old
        // second panel above the crafting menu. A player panel does not clear it, so hide
        // the exact object Vanilla was using rather than changing open/close semantics.
        private static void HideStaleContainerPanel(InventoryGui gui)
        {
            // Acts only while the container panel's object is active; an already hidden panel is
            // left alone.
            if (gui && gui.m_container && gui.m_container.gameObject.activeSelf)
                gui.m_container.gameObject.SetActive(false);
        }

        /// <summary>
        /// One planned pull: the item name, the quality to pull, and how many to bring into the
        /// inventory.
        /// </summary>
        internal readonly struct Take
        {
            public Take(string name, int quality, int amount)
            {
                Name = name;
                Quality = quality;
                Amount = amount;
            }

            public string Name { get; }
            public int Quality { get; }
            public int Amount { get; }
        }

        // The one amount formula the game uses, evaluated at the crafted quality.
        internal static List<Take> PlanCraft(Player player, Recipe recipe, int quality, int multiplier)
        {
            var inventory = player.GetInventory();
            var station = player.GetCurrentCraftingStation();
            var result = new List<Take>();

            foreach (var requirement in recipe.m_resources)
            {
                // With a station, only requirements whose upgrader flag matches the station's are
                // counted; without a station, upgrader resources are skipped.
                if (station != null && station.m_upgrader != requirement.m_upgraderResource)
                    continue;
                if (station == null && requirement.m_upgraderResource)
                    continue;
                if (!requirement.m_resItem)
                    continue;

                // For example, 5 per craft at this quality times a multiplier of 2 gives 10.
                // Amounts of zero or less need nothing.
                int amount = requirement.GetAmount(quality) * multiplier;
                if (amount <= 0)
                    continue;

                var shared = requirement.m_resItem.m_itemData.m_shared;

                // Some exact-quality stock may already suffice. Else top up whichever
                // quality the player already carries the most of.
                int loose = 0;
                // Takes the largest carried stack at any single quality. If that alone covers the
                // amount, nothing is planned for this requirement.
                for (int q = 1; q <= shared.m_maxQuality; q++)
                    loose = Mathf.Max(loose, SupplyTransfer.CountRaw(inventory, shared.m_name, q));
                if (loose >= amount)
                    continue;

                int bestQuality = -1;
                int bestLoose = -1;
                // Among the qualities whose carried plus container stock reaches the amount, picks
                // the one carried most. Example: amount 10, quality 1 has 4 carried and 8
                // supplied, quality 2 has 7 carried and 2 supplied; only quality 1 qualifies,
                // giving bestLoose 4.
                for (int q = 1; q <= shared.m_maxQuality; q++)
                {
                    int carried = SupplyTransfer.CountRaw(inventory, shared.m_name, q);
                    int supplied = SupplyContainers.Count(player, shared.m_name, q, matchWorldLevel: true);
                    if (carried + supplied < amount)
                        continue;
                    if (carried > bestLoose)
                    {
                        bestQuality = q;
                        bestLoose = carried;
                    }
                }

                // One requirement that no single quality can cover makes the whole plan null, so
                // nothing is pulled for any requirement.
                if (bestQuality < 0)
                    return null;

                // Plans only the shortfall at the chosen quality; in the example above, 10 minus 4
                // is 6 at quality 1.
                result.Add(new Take(shared.m_name, bestQuality, amount - bestLoose));
            }

            return result;
        }

        /// <summary>
        /// Counts nesting so that the placement action, opened within this call, is ended only by
        /// the outermost finalizer.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void Player_UpdatePlacement_Prefix(Player __instance, out bool __state)
        {
            __state = false;
            if (!Module.Running || !IsLocalPlayer(__instance))
                return;
            _placementDepth++;
            __state = true;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void Player_UpdatePlacement_Finalizer(Exception __exception, bool __state)
        {
            // Only calls whose prefix raised the depth lower it, so calls ignored by the prefix
            // leave the count as it was.
            if (!__state)
                return;
            if (_placementDepth > 0)
                _placementDepth--;
            if (_placementDepth > 0)
                return;

            // Ends the action, which may be null, once per outermost call, after whatever
            // TryPlacePiece did inside it; an exception ends it with success false.
            var action = _placementAction;
            _placementAction = null;
            SupplyTransfer.End(action, success: __exception == null);
        }

        // One borrowed view spans the whole construction attempt. Vanilla's internal paths
        // consume recipe and upgrade costs non-atomically, so supplied-but-unconsumed items
        // must be returned if placement fails midway instead of being dropped or leaked.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static bool Player_TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result,
            bool ___m_noPlacementCost)
        {
            // Handles only placements inside UpdatePlacement, and only if this span has no action
            // yet. Returning true runs the original unchanged.
            if (!Module.Running || _placementDepth == 0 || _placementAction != null)
                return true;
            if (!piece || !IsLocalPlayer(__instance) || ___m_noPlacementCost)
                return true;
            // Free-build worlds and no-cost placement need no pull.
            if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                return true;

            var inventory = __instance.GetInventory();
            bool lacking = false;
            // Compares the carried count at any quality with each requirement's base amount; a
            // single short requirement is enough to open an action.
            foreach (var requirement in piece.m_resources)
            {
                if (requirement.m_resItem && requirement.m_amount > 0
                    && SupplyTransfer.CountRaw(inventory, requirement.m_resItem.m_itemData.m_shared.m_name, -1) < requirement.m_amount)
                    lacking = true;
            }
            if (!lacking)
                return true;

            var action = SupplyTransfer.Begin(__instance);
            if (action == null)
            {
                // The loose material is short and the containers could not be read.
                PlacementRejections++;
                __result = false;
                return false;
            }

            // Published before the requirements are ensured, so the UpdatePlacement finalizer ends
            // the action if the original throws later.
            _placementAction = action;
            if (SupplyTransfer.EnsurePieceRequirements(action, piece, allowRepair: false))
                return true;

            // On failure the action is ended here and cleared, the original is skipped, and the
            // result is false.
            PlacementRejections++;
            SupplyTransfer.ShowShortage(action, noMaterials: true);
            _placementAction = null;
            SupplyTransfer.End(action, success: true);
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static void Fireplace_Interact_Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ZNetView ___m_nview,
            out SupplyAction __state)
        {
            __state = null;
            // Only a single press counts; holding skips the pull.
            if (!Module.Running || hold || !IsLocalPlayer(user))
                return;
            if (!__instance.m_canRefill || __instance.m_infiniteFuel || !__instance.m_fuelItem)
                return;
            if (!___m_nview || !___m_nview.IsValid() || ___m_nview.GetZDO() == null)
                return;

            // Reads the fuel level from the networked object's data, since the checks below need a
            // number.
            float fuel = ___m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // When the fireplace can be turned off, a plain interaction with fuel present pulls
            // nothing; only alt or an empty fireplace goes on.
            if (__instance.m_canTurnOff && !alt && fuel > 0f)
                return;
            // Rounds the fuel up before comparing: with a maximum of 10, fuel 9.2 counts as 10 and
            // pulls nothing, while 3.4 counts as 4 and pulls.
            if (Mathf.CeilToInt(fuel) >= __instance.m_maxFuel)
                return;

            PullOne((Player)user, new[] { __instance.m_fuelItem }, ref __state);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static void Fireplace_Interact_Finalizer(Exception __exception, SupplyAction __state)
            => SupplyTransfer.End(__state, success: __exception == null);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static void Smelter_OnAddOre_Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ZNetView ___m_nview,
            out SupplyAction __state)
        {
            __state = null;
            // Handles only the call made without a given item, for the local player.
            if (!Module.Running || item != null || !IsLocalPlayer(user))
                return;
            if (!___m_nview || !___m_nview.IsValid() || ___m_nview.GetZDO() == null)
                return;
            // Pulls only while the ore queue is below its limit.
            if (SmelterQueueSize(__instance) >= __instance.m_maxOre)
                return;

            // Every input of the smelter's conversions is a candidate; PullOne removes duplicate
            // names.
            var accepted = new List<ItemDrop>();
            foreach (var conversion in __instance.m_conversion)
            {
                if (conversion?.m_from != null)
                    accepted.Add(conversion.m_from);
            }

            PullOne((Player)user, accepted, ref __state);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static void Smelter_OnAddOre_Finalizer(Exception __exception, SupplyAction __state)
            => SupplyTransfer.End(__state, success: __exception == null);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static void Smelter_OnAddFuel_Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ZNetView ___m_nview,
            out SupplyAction __state)
        {
            __state = null;
            if (!Module.Running || item != null || !IsLocalPlayer(user) || !__instance.m_fuelItem)
                return;
            if (!___m_nview || !___m_nview.IsValid() || ___m_nview.GetZDO() == null)
                return;
            // Needs room for one whole unit: with a maximum of 20, fuel 19.5 skips while 19 pulls.
            if (SmelterFuel(__instance) > __instance.m_maxFuel - 1)
                return;

            PullOne((Player)user, new[] { __instance.m_fuelItem }, ref __state);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static void Smelter_OnAddFuel_Finalizer(Exception __exception, SupplyAction __state)
            => SupplyTransfer.End(__state, success: __exception == null);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        private static void CookingStation_OnInteract_Prefix(CookingStation __instance, Humanoid user, ZNetView ___m_nview,
            out SupplyAction __state)
        {
            __state = null;
            if (!Module.Running || !IsLocalPlayer(user))
                return;
            if (!___m_nview || !___m_nview.IsValid() || ___m_nview.GetZDO() == null)
                return;

            // A finished item, an unlit fire where fire is needed, or no free slot means the
            // interaction will not take a new item, so nothing is pulled.
            if (CookingStationHasDoneItem(__instance))
                return;
            if (__instance.m_requireFire && !CookingStationFireLit(__instance))
                return;
            if (CookingStationFreeSlot(__instance) == -1)
                return;

            var accepted = new List<ItemDrop>();
            foreach (var conversion in __instance.m_conversion)
            {
                if (conversion?.m_from != null)
                    accepted.Add(conversion.m_from);
            }

            PullOne((Player)user, accepted, ref __state);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        private static void CookingStation_OnInteract_Finalizer(Exception __exception, SupplyAction __state)
            => SupplyTransfer.End(__state, success: __exception == null);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        private static void CookingStation_OnAddFuelSwitch_Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ZNetView ___m_nview,
            out SupplyAction __state)
        {
            __state = null;
            if (!Module.Running || item != null || !IsLocalPlayer(user) || !__instance.m_fuelItem)
                return;
            if (!___m_nview || !___m_nview.IsValid() || ___m_nview.GetZDO() == null)
                return;
            // Same one-unit room test as the smelter's fuel.
            if (CookingStationFuel(__instance) > __instance.m_maxFuel - 1)
                return;

            PullOne((Player)user, new[] { __instance.m_fuelItem }, ref __state);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        private static void CookingStation_OnAddFuelSwitch_Finalizer(Exception __exception, SupplyAction __state)
            => SupplyTransfer.End(__state, success: __exception == null);

        // Supplies exactly one accepted item when none is carried, then lets the vanilla
        // path succeed or refuse.
        private static void PullOne(Player player, IEnumerable<ItemDrop> accepted, ref SupplyAction published)
        {
            // If the player carries any accepted item, returns before opening an action.
            var inventory = player.GetInventory();
            var names = new List<string>();
            foreach (var drop in accepted)
            {
                if (!drop)
                    continue;
                string name = drop.m_itemData.m_shared.m_name;
                if (SupplyTransfer.CountRaw(inventory, name, -1) > 0)
                    return;                                              // a loose one already exists
                if (!names.Contains(name))
                    names.Add(name);
            }

            // Tries names in candidate order, skipping those the containers lack.
            foreach (var name in names)
            {
                if (SupplyContainers.Count(player, name, -1, matchWorldLevel: true) <= 0)
                    continue;

                var action = SupplyTransfer.Begin(player);
                // With no action, tries no further names.
                if (action == null)
                    return;                                              // nothing borrowable right now
                // Published before the pull, so the station's finalizer ends the action after the
                // game's own handling.
                published = action;
                if (SupplyTransfer.Pull(action, name, -1, 1) > 0)
                    return;                                              // the station's own check decides

                // The pull borrowed nothing: report it.
                published = null;
                SupplyTransfer.ShowShortage(action, noMaterials: false);
                // Ends the empty action here, since published was cleared and the finalizer will
                // not see it.
                SupplyTransfer.End(action, success: true);
                // A full inventory refuses every other item too.
                if (action.InventoryFull)
                    return;
            }
        }
    }
}
