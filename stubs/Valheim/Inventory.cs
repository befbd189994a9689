// Stand-in for Valheim's items and inventories: ItemDrop and its ItemData, Inventory (a grid of
// m_width x m_height slots, one stack per slot), a character's inventory, and Container (a chest
// holding an inventory, private to its builder when m_privacy says so). World levels are not
// modelled. Removals nest as in the game: RemoveOneItem -> RemoveItem(item, 1) -> RemoveItem(item).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
        }
    }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>
    /// The name and background are ignored here. The game's Inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItem(int index) => m_inventory[index];

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(x => x.m_shared.m_name == name);

    // Tops up the stacks of the same item first, then takes free slots; false when some did not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var stack in m_inventory)
        {
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality)
                continue;
            int moved = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            if (moved <= 0)
                continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0 && m_inventory.Count < m_width * m_height)
        {
            var added = item.Clone();
            added.m_stack = Mathf.Min(item.m_stack, item.m_shared.m_maxStackSize);
            item.m_stack -= added.m_stack;
            m_inventory.Add(added);
        }
        return item.m_stack == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
                count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => GetItem(name) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory)
        {
            if (amount <= 0)
                break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
                continue;
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
        }
        // No change notification follows an add or a removal here. The game's Inventory calls its
        // m_onChanged action after such edits.
        m_inventory.RemoveAll(x => x.m_stack <= 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item.m_stack <= amount)
            return RemoveItem(item);
        item.m_stack -= amount;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item) => m_inventory.Contains(item) && RemoveItem(item, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(int index)
    {
        if (index >= 0 && index < m_inventory.Count)
            m_inventory.RemoveAt(index);
    }
}

public partial class Humanoid
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public partial class Player
{
    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
}

public static partial class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public partial class Container
{
    public enum PrivacySetting
    {
        Private,
        Public,
    }

    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;

    private Inventory m_inventory;
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    // A private chest opens only to the player who built it.
    public bool CheckAccess(long playerID)
        => m_privacy == PrivacySetting.Public || (m_piece && m_piece.GetCreator() == playerID);
}
