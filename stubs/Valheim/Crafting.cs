// Stand-in for Valheim's crafting: Recipe, CraftingStation (interacting opens the crafting panel),
// the player's requirement checks, and InventoryGui's crafting panel: the listed recipes (the
// player's known ones, each marked whether it can be crafted), the selected recipe's requirement
// elements (kept as their text "name have/need"), and the craft that the craft button starts and
// UpdateRecipe finishes after m_craftDuration. Upgrades and material discovery are not modelled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer)
            return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return false;
    }
}

public partial class Player
{
    public readonly List<Recipe> m_knownRecipes = new List<Recipe>();

    private CraftingStation m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
        => HaveRequirementItems(recipe, discover, qualityLevel, amount);

    // Some one quality of each material must cover the amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var requirement in piece.m_resources)
        {
            if (!requirement.m_resItem)
                continue;
            var shared = requirement.m_resItem.m_itemData.m_shared;
            int most = 0;
            for (int quality = 1; quality <= shared.m_maxQuality; quality++)
                most = Mathf.Max(most, m_inventory.CountItems(shared.m_name, quality));
            if (most < requirement.GetAmount(qualityLevel) * amount)
                return false;
        }
        return true;
    }
}

public partial class InventoryGui
{
    public readonly struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, bool canCraft)
        {
            Recipe = recipe;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public bool CanCraft { get; }
    }

    public RectTransform m_container;
    public float m_craftDuration = 2f;
    public readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public readonly List<string> m_recipeRequirementList = new List<string>();

    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting = false;
    private int m_multiCraftAmount = 1;
    private float m_craftTimer = -1f;

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (IsVisible() && player)
            UpdateRecipe(player, Time.deltaTime);
    }

    // What a click on a listed recipe does.
    public void SetRecipe(int index) => m_selectedRecipe = m_availableRecipes[index];

    // What a click on the craft button does.
    public void OnCraftPressed()
    {
        if (!m_selectedRecipe.Recipe)
            return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = null;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        // Every known recipe is listed and focusView is ignored in this stub; Valheim's panel
        // lists only the recipes that the current crafting station, or crafting without one, can
        // make.
        m_availableRecipes.Clear();
        foreach (var recipe in player.m_knownRecipes)
            m_availableRecipes.Add(new RecipeDataPair(recipe, player.HaveRequirements(recipe, false, 1)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        if (!m_selectedRecipe.Recipe)
            return;
        SetupRequirementList(1, player);
        if (m_craftTimer < 0f)
            return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration)
            return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupRequirementList(int quality, Player player)
    {
        m_recipeRequirementList.Clear();
        foreach (var requirement in m_selectedRecipe.Recipe.m_resources)
            if (requirement.m_resItem)
                m_recipeRequirementList.Add(SetupRequirement(requirement, player, quality));
    }

    public static string SetupRequirement(Piece.Requirement req, Player player, int quality, int craftMultiplier = 1)
    {
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        return name + " " + player.GetInventory().CountItems(name) + "/" + req.GetAmount(quality) * craftMultiplier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!m_craftRecipe || quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality)
            return;
        // The no-cost cheat and a world with the no-craft-cost key make every craft free.
        bool free = player.NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!player.HaveRequirements(m_craftRecipe, false, quality, amount) && !free)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        var item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount * amount;
        item.m_quality = quality;
        player.GetInventory().AddItem(item);
        if (!free)
            player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, amount);
        UpdateCraftingPanel();
    }
}
