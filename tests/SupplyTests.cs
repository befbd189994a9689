// Automatic Supply: the plug-in started by Game, the module switched on through its config entry,
// a small world of stand-ins (the player, chests, a workbench, stations) driven as the game would.
using System;
using System.Linq;
using Automatics.AutomaticSupply;
using UnityEngine;
using Xunit;

namespace Automatics.Tests
{
    /// <summary>
    /// Drives the supply module end to end against an in-memory world. xUnit builds a new instance
    /// for each test, so the constructor and Dispose wrap every test: a new scene, one UI object, a
    /// local player at the origin and the module switched on, then switched off afterwards. The
    /// helpers make item prototypes, cloned stacks, chests placed along the x axis (so their x
    /// offset is their distance to the player), requirements, pieces, recipes and stations. Most
    /// tests act as a player would and then check the counts in the player's inventory and in each
    /// chest. The last two call SupplyTransfer and SupplyScope directly.
    /// </summary>
    public sealed class SupplyTests : IDisposable
    {
        /// <summary>
        /// This is the config section name used by Game.Switch and Game.Setting. The registry id
        /// checked in the first test is "automatic-supply", with a hyphen.
        /// </summary>
        private const string Section = "automatic_supply";

        private readonly Player _player;
        private readonly InventoryGui _gui;
        private readonly Hud _hud;
        private readonly ItemDrop _wood;
        private readonly ItemDrop _club;

        public SupplyTests()
        {
            // The new scene is started before anything else is created, so every object below is
            // made after it.
            Game.NewScene();
            (_wood, _club) = (Drop("$item_wood"), Drop("$item_club"));
            // One object holds MessageHud, InventoryGui and Hud. Told reads MessageHud.instance,
            // so message checks depend on this object existing.
            var ui = new GameObject("ui", typeof(MessageHud), typeof(InventoryGui), typeof(Hud));
            _gui = ui.GetComponent<InventoryGui>();
            _hud = ui.GetComponent<Hud>();
            var go = new GameObject("player", typeof(ZNetView));
            _player = go.AddComponent<Player>();
            // The player is made the local one and the UI exists before the module is switched on
            // in the last step.
            Player.m_localPlayer = _player;
            Game.Switch(Section, true);
        }

        /// <summary>
        /// Switching the section off reverses the constructor's switch once each test ends.
        /// </summary>
        public void Dispose() => Game.Switch(Section, false);

        /// <summary>
        /// The inventory is read again on every access rather than stored.
        /// </summary>
        private Inventory Carried => _player.GetInventory();

        /// <summary>
        /// The shared m_name is the key every count and requirement matches on. Defaults are a
        /// stack limit of 50 and a single quality level.
        /// </summary>
        private static ItemDrop Drop(string name, int maxStack = 50, int maxQuality = 1)
        {
            var drop = new GameObject(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack, m_maxQuality = maxQuality };
            return drop;
        }

        /// <summary>
        /// The amount and quality are set on the result of Clone, not on the prototype's own item
        /// data.
        /// </summary>
        private static ItemDrop.ItemData Stack(ItemDrop drop, int amount, int quality = 1)
        {
            var item = drop.m_itemData.Clone();
            item.m_stack = amount;
            item.m_quality = quality;
            return item;
        }

        /// <summary>
        /// The chest is at (distance, 0, 0) and the player stays at the origin, so distance is the
        /// range the module sees.
        /// </summary>
        private static Container Chest(float distance, params (ItemDrop drop, int amount)[] items)
        {
            var go = new GameObject("chest");
            go.transform.position = new Vector3(distance, 0f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            var chest = go.AddComponent<Container>();
            foreach (var (drop, amount) in items)
                chest.GetInventory().AddItem(Stack(drop, amount));
            return chest;
        }

        /// <summary>
        /// The default of -1 is passed wherever any quality should count. The theory test passes 1
        /// or 2 to count one level.
        /// </summary>
        private static int Count(Container chest, ItemDrop drop, int quality = -1)
            => chest.GetInventory().CountItems(drop.m_itemData.m_shared.m_name, quality);

        /// <summary>
        /// Unlike the chest overload, this reads the carried stock through SupplyTransfer.CountRaw,
        /// again with -1 for any quality.
        /// </summary>
        private int Count(ItemDrop drop) => SupplyTransfer.CountRaw(Carried, drop.m_itemData.m_shared.m_name, -1);

        private static Piece.Requirement[] Needs(ItemDrop drop, int amount)
            => new[] { new Piece.Requirement { m_resItem = drop, m_amount = amount } };

        private static Piece NewPiece(ItemDrop drop, int amount)
        {
            var piece = new GameObject("wall").AddComponent<Piece>();
            piece.m_resources = Needs(drop, amount);
            return piece;
        }

        /// <summary>
        /// Every recipe yields _club, so a finished craft shows up as one more club carried.
        /// </summary>
        private Recipe NewRecipe(ItemDrop drop, int amount)
            => new Recipe { m_item = _club, m_resources = Needs(drop, amount) };

        // Interacting with a workbench opens the crafting panel; a click selects the recipe.
        private void OpenCrafting(Recipe recipe)
        {
            // The recipe must be known, or the panel would have nothing to list at index 0.
            _player.m_knownRecipes.Add(recipe);
            new GameObject("workbench").AddComponent<CraftingStation>().Interact(_player, false, false);
            _gui.SetRecipe(0);
            // A craft duration of zero lets a craft finish in the frames that follow without
            // waiting.
            _gui.m_craftDuration = 0f;
            Game.Frames();
        }

        /// <summary>
        /// The object stays inactive while components are added, so Unity delays their Awake until
        /// setup has filled in fuel items, switches and conversions.
        /// </summary>
        private static T Station<T>(Action<T> setup) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var station = go.AddComponent<T>();
            setup(station);
            go.SetActive(true);
            return station;
        }

        private static Switch NewSwitch() => new GameObject("switch").AddComponent<Switch>();

        private static ZDO Zdo(Component station) => station.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The press is held through one Game.Frames call, so the frame update sees the button down
        /// before it is released.
        /// </summary>
        private static void Click()
        {
            Input.Press(KeyCode.Mouse0);
            Game.Frames();
            Input.Release(KeyCode.Mouse0);
        }

        /// <summary>
        /// This is a substring match over every queued message, so a key inside a longer text also
        /// counts.
        /// </summary>
        private static bool Told(string text) => MessageHud.instance.m_messages.Any(x => x.Contains(text));

        [Fact]
        public void ModuleSettingSwitchesSupplyWhileTheGameRuns()
        {
            // The player carries nothing, so the build check can pass only by counting the chest's
            // 5 wood.
            Chest(3f, (_wood, 5));
            var piece = NewPiece(_wood, 5);

            Assert.Equal(ModuleState.Enabled, ModuleRegistry.GetState("automatic-supply"));
            Assert.True(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));

            // Switching off while the scene runs must make the same check fail right away.
            Game.Switch(Section, false);
            Assert.Equal(ModuleState.Disabled, ModuleRegistry.GetState("automatic-supply"));
            Assert.False(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));

            Game.Switch(Section, true);
            Assert.True(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Assert.Contains(Game.Log, x => x.Contains("Module automatic-supply is now Enabled"));
            Assert.Contains(Game.Log, x => x.Contains("Module automatic-supply is now Disabled"));
        }

        [Fact]
        public void ChecksAndListsCountTheChestsInRangeThePlayerMayOpen()
        {
            Chest(3f, (_wood, 5));
            // This chest holds 50 wood but stands 5 units beyond supply_range, so it must not
            // count.
            Chest(Game.Setting<int>(Section, "supply_range").Value + 5f, (_wood, 50));
            var locked = Chest(2f, (_wood, 50));
            locked.m_privacy = Container.PrivacySetting.Private;
            // A private chest whose creator id is 99 is closed to the player, so its 50 wood are
            // ignored.
            Zdo(locked).Set(ZDOVars.s_creator, 99L);

            var piece = NewPiece(_wood, 5);
            Assert.True(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            // Only the 5 in the near chest count: 6 fails for CanBuild, yet CanAlmostBuild still
            // passes.
            Assert.False(_player.HaveRequirements(NewPiece(_wood, 6), Player.RequirementMode.CanBuild));
            Assert.True(_player.HaveRequirements(NewPiece(_wood, 6), Player.RequirementMode.CanAlmostBuild));

            _player.SetPlaceMode(new PieceTable { m_pieces = { piece } });
            OpenCrafting(NewRecipe(_wood, 5));
            Assert.True(_gui.m_availableRecipes[0].CanCraft);
            // The panel and the placement HUD both show have/need from the same chest: 5/5.
            Assert.Equal(new[] { "$item_wood 5/5" }, _gui.m_recipeRequirementList);
            Assert.Equal(new[] { "$item_wood 5/5" }, _hud.m_requirementItems);
        }

        [Fact]
        public void CraftingPullsExactlyWhatIsMissingAndNothingWhenShort()
        {
            // The no-map key has nothing to do with crafting costs.
            new GameObject("ZoneSystem", typeof(ZoneSystem)).GetComponent<ZoneSystem>().SetGlobalKey(GlobalKeys.NoMap);
            // Trace with 10 needed: 4 carried plus the near chest's 3 plus 3 of the far chest's 5.
            // The nearer chest is emptied first and the far one keeps 2.
            Carried.AddItem(Stack(_wood, 4));
            var near = Chest(2f, (_wood, 3));
            var far = Chest(5f, (_wood, 5));
            OpenCrafting(NewRecipe(_wood, 10));

            _gui.OnCraftPressed();
            Game.Frames();
            Assert.Equal(1, Count(_club));
            Assert.Equal(0, Count(_wood));
            Assert.Equal(0, Count(near, _wood));
            Assert.Equal(2, Count(far, _wood));

            // Only 2 remain against 10 needed. The second craft takes nothing, makes no club and
            // shows the missing-requirement message.
            _gui.OnCraftPressed();
            Game.Frames();
            Assert.Equal(1, Count(_club));
            Assert.Equal(0, Count(_wood));
            Assert.Equal(2, Count(far, _wood));
            Assert.True(Told("msg_missingrequirement"));
        }

        [Fact]
        public void BuildingTakesFromAChestAndGivesBackWhenPlacementFails()
        {
            var chest = Chest(3f, (_wood, 10));
            _player.SetPlaceMode(new PieceTable { m_pieces = { NewPiece(_wood, 3) } });

            _player.m_placementStatus = Player.PlacementStatus.Valid;
            // A valid placement creates one wall clone. Its 3 wood come from the chest (10 → 7),
            // and nothing stays in the player's hands.
            Click();
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Piece>(), x => x.name == "wall(Clone)");
            Assert.Equal(7, Count(chest, _wood));
            Assert.Equal(0, Count(_wood));

            _player.m_placementStatus = Player.PlacementStatus.Invalid;
            // An invalid placement leaves the chest at 7 and the player at 0, so no wood is lost
            // or left carried.
            Click();
            Assert.True(Told("msg_invalidplacement"));
            Assert.Equal(7, Count(chest, _wood));
            Assert.Equal(0, Count(_wood));
        }

        [Fact]
        public void StationsTakeOneFittingItemFromAChestWhenNoneIsCarried()
        {
            // The word is registered so the localized "Inventory full" text can be matched below.
            Localization.instance.AddWord("inventory_full", "Inventory full");
            ItemDrop coal = Drop("$item_coal"), ore = Drop("$item_copperore"), meat = Drop("$item_meat_raw");
            var chest = Chest(3f, (_wood, 5), (coal, 5), (ore, 5), (meat, 5));
            var fire = Station<Fireplace>(x => x.m_fuelItem = _wood);
            var smelter = Station<Smelter>(x =>
            {
                (x.m_fuelItem, x.m_addOreSwitch, x.m_addWoodSwitch) = (coal, NewSwitch(), NewSwitch());
                x.m_conversion.Add(new Smelter.ItemConversion { m_from = ore });
            });
            var cooker = Station<CookingStation>(x =>
            {
                (x.m_fuelItem, x.m_addFuelSwitch, x.m_slots) = (_wood, NewSwitch(), new Transform[2]);
                x.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat });
            });

            Assert.True(fire.Interact(_player, false, false));
            Assert.True(smelter.m_addOreSwitch.Interact(_player, false, false));
            Assert.True(smelter.m_addWoodSwitch.Interact(_player, false, false));
            Assert.True(cooker.Interact(_player, false, false));
            Assert.True(cooker.m_addFuelSwitch.Interact(_player, false, false));
            // Each of the five interactions takes one item: wood twice (fire, cooker fuel) → 3,
            // then coal, ore and meat once each → 4. All of them go into a station, none into the
            // inventory.
            Assert.Equal(new[] { 3, 4, 4, 4 }, new[] { _wood, coal, ore, meat }.Select(x => Count(chest, x)));
            Assert.Equal(0, Carried.NrOfItems());
            Assert.Equal(1, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal("$item_meat_raw", cooker.GetSlot(0));

            // A carried log is used first: the chest stays at 3 and the fire's fuel rises from 1
            // to 2.
            Carried.AddItem(Stack(_wood, 1));
            Assert.True(fire.Interact(_player, false, false));
            Assert.Equal(3, Count(chest, _wood));
            Assert.Equal(2f, Zdo(fire).GetFloat(ZDOVars.s_fuel));

            var stone = Drop("$item_stone", maxStack: 1);
            // With a stack limit of 1, stones are added until AddItem fails, which fills every
            // slot.
            while (Carried.AddItem(Stack(stone, 1))) { }
            // With no free slot the fire refuses, the chest keeps its 3 wood and the player is
            // told why.
            Assert.False(fire.Interact(_player, false, false));
            Assert.Equal(3, Count(chest, _wood));
            Assert.True(Told("Inventory full"));
        }

        [Fact]
        public void AChangeOfTheChestsStockRedrawsTheCraftingPanel()
        {
            var chest = Chest(3f);
            OpenCrafting(NewRecipe(_wood, 5));
            Assert.False(_gui.m_availableRecipes[0].CanCraft);

            chest.GetInventory().AddItem(Stack(_wood, 5));
            // Two frames pass with no input, and the panel now finds the new wood in the chest.
            Game.Frames(2);
            Assert.True(_gui.m_availableRecipes[0].CanCraft);
        }

        [Theory]
        [InlineData(2, 5, 5, 3)]
        [InlineData(2, 1, 2, 1)]
        [InlineData(4, 0, 5, 0)]
        public void CraftingTopsUpTheQualityCarriedMostThatCanReachTheAmount(int carriedQ2, int chestQ2, int leftQ1, int leftQ2)
        {
            var gem = Drop("$item_gem", maxQuality: 3);
            Carried.AddItem(Stack(gem, 1, 1));
            Carried.AddItem(Stack(gem, carriedQ2, 2));
            var chest = Chest(3f, (gem, 5));
            chest.GetInventory().AddItem(Stack(gem, chestQ2, 2));
            OpenCrafting(NewRecipe(gem, 4));

            _gui.OnCraftPressed();
            Game.Frames();
            Assert.Equal(1, Count(_club));
            Assert.Equal((leftQ1, leftQ2), (Count(chest, gem, 1), Count(chest, gem, 2)));
        }

        [Theory]
        [InlineData("one")]
        [InlineData("item")]
        [InlineData("index")]
        public void ARemovalDuringABorrowingIsDebitedOnceHoweverItNests(string removal)
        {
            var wood = Drop("$item_wood", maxQuality: 2);
            Carried.AddItem(Stack(wood, 1, 2));
            var chest = Chest(3f, (wood, 10));
            var own = Carried.GetAllItems()[0];

            var action = SupplyTransfer.Begin(_player);
            // Four units are borrowed from the chest and stay open until End.
            Assert.Equal(4, SupplyTransfer.Pull(action, "$item_wood", 1, 4));
            if (removal == "one")
                Carried.RemoveOneItem(own);
            else if (removal == "item")
                Carried.RemoveItem(own);
            else
                Carried.RemoveItem(Carried.GetAllItems().IndexOf(own));
            // Before, 11 wood exist (1 carried, 10 in the chest); after, 10 exist. Each removal
            // overload costs one unit in all, taken from the chest (10 → 9), while one stays
            // carried.
            SupplyTransfer.End(action, success: true);

            Assert.Equal(9, Count(chest, wood));
            Assert.Equal(1, Count(wood));
        }

        [Fact]
        public void SupplyScopeNestsAndRestoresTheOuterRequest()
        {
            var recipe = NewRecipe(_wood, 1);
            var piece = NewPiece(_wood, 1);

            var outer = SupplyScope.Raise(recipe);
            var inner = SupplyScope.Raise(piece);
            // Lowering with a default token leaves the inner piece as the context.
            SupplyScope.Lower(default);
            Assert.Same(piece, SupplyScope.Context);

            SupplyScope.Lower(inner);
            Assert.Same(recipe, SupplyScope.Context);
            Assert.True(SupplyScope.Counting);
            SupplyScope.Suppress();
            Assert.False(SupplyScope.Counting);
            SupplyScope.Unsuppress();
            Assert.True(SupplyScope.Counting);

            // Lowering the outer token clears the context and ends counting.
            SupplyScope.Lower(outer);
            Assert.Null(SupplyScope.Context);
            Assert.False(SupplyScope.Counting);
        }
    }
}
