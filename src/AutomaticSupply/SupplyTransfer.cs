using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Automatics.AutomaticSupply
{

/// <summary>
/// One borrowing: which items were pulled from which container, and what the game then consumed.
/// </summary>
internal sealed class SupplyAction
{
    internal SupplyAction(Player player, List<Container> containers)
    {
        Player = player;
        Inventory = player.GetInventory();
        Containers = containers;
    }

    internal Player Player { get; }
    internal Inventory Inventory { get; }
    internal List<Container> Containers { get; }
    internal List<Loan> Loans { get; } = new List<Loan>();

    /// <summary>
    /// What removals from the player's inventory took while the action was in flight, by item name.
    /// </summary>
    internal Dictionary<string, int> Consumed { get; } = new Dictionary<string, int>();

    /// <summary>
    /// Whether a pull stopped because the player's inventory had no room.
    /// </summary>
    internal bool InventoryFull { get; set; }

    internal sealed class Loan
    {
        public Loan(Container container, string name, int quality, int amount)
        {
            Container = container;
            Name = name;
            Quality = quality;
            Amount = amount;
        }

        public Container Container { get; }
        public string Name { get; }
        public int Quality { get; }
        public int Amount { get; }
    }
}

/// <summary>
/// Moves items between the containers within reach and the player's inventory.
///
/// One action is in flight at a time; removals from its inventory are recorded against it.
/// </summary>
internal static class SupplyTransfer
{
    private static SupplyAction _current;

    /// <summary>
    /// Starts a borrowing; null when no container within reach can be read.
    /// </summary>
    internal static SupplyAction Begin(Player player)
    {
        var containers = SupplyContainers.Find(player);
        if (containers.Count == 0)
            return null;
        _current = new SupplyAction(player, containers);
        return _current;
    }

    /// <summary>
    /// Moves up to amount of an item (quality -1: any) from the containers, nearest first, into
    /// the player's inventory; returns how many were moved.
    /// </summary>
    internal static int Pull(SupplyAction action, string name, int quality, int amount)
    {
        int pulled = 0;
        foreach (var container in action.Containers)
        {
            if (!container)
                continue;
            var source = container.GetInventory();
            // Copied first, because RemoveItem below changes the inventory's list while it is
            // walked.
            foreach (var item in source.GetAllItems().ToList())
            {
                // Checked before each item, so an amount of 0 or less pulls nothing.
                if (pulled >= amount)
                    return pulled;
                if (item.m_shared.m_name != name || (quality >= 0 && item.m_quality != quality))
                    continue;

                // E.g. a stack of 20, amount 30 and 15 already pulled: 15 are wanted.
                int wanted = Mathf.Min(item.m_stack, amount - pulled);
                int moved = Give(item, wanted, action.Inventory);
                if (moved > 0)
                {
                    // Only what found room leaves the source, so nothing is lost when the
                    // inventory fills.
                    source.RemoveItem(item, moved);
                    // Records the item's own quality, not the requested one, since -1 matches any
                    // and GiveBack needs the exact quality.
                    action.Loans.Add(new SupplyAction.Loan(container, name, item.m_quality, moved));
                    pulled += moved;
                }
                // A short move means the inventory had no room; pulling further would fail the
                // same way.
                if (moved < wanted)
                {
                    action.InventoryFull = true;
                    return pulled;
                }
            }
        }
        return pulled;
    }

    /// <summary>
    /// Gives back to its container whatever was pulled and not consumed, and ends the action.
    /// </summary>
    internal static void End(SupplyAction action, bool success)
    {
        if (action == null)
            return;
        // Once cleared, DebitBaseline and RecordDebit ignore this inventory, so the give-back's
        // own removals are not counted as consumed.
        if (_current == action)
            _current = null;

        int returned = 0;
        // Consumed is keyed by name only, so loans are settled per name. E.g. 10 borrowed from A,
        // then 5 from B, 8 consumed: 7 unused, B gets 5 back, then A gets 2.
        foreach (var loans in action.Loans.GroupBy(x => x.Name))
        {
            action.Consumed.TryGetValue(loans.Key, out int consumed);
            int unused = loans.Sum(x => x.Amount) - consumed;
            // Last pulled goes back first, so what stays consumed is charged to the nearest
            // containers.
            foreach (var loan in loans.Reverse())
            {
                if (unused <= 0)
                    break;
                // May give back less than asked when the container is gone or full; the rest stays
                // in the player's inventory.
                int back = GiveBack(action.Inventory, loan, Mathf.Min(unused, loan.Amount));
                unused -= back;
                returned += back;
            }
        }

        if (!success && returned > 0)
            Automatics.Logger?.Warning($"Automatic Supply returned {returned} borrowed item(s) after a failed action");
    }

    /// <summary>
    /// Pulls what the piece lacks; true when the inventory now holds enough. The repair entry
    /// builds nothing, so it holds enough only where a repair is allowed.
    /// </summary>
    internal static bool EnsurePieceRequirements(SupplyAction action, Piece piece, bool allowRepair)
    {
        // A repair entry has no materials to pull.
        if (piece.m_repairPiece)
            return allowRepair;

        bool enough = true;
        foreach (var requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0)
                continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // Counts the inventory alone, so items pulled for an earlier requirement also count.
            // E.g. need 5, hold 2: pull 3.
            int lacking = requirement.m_amount - CountRaw(action.Inventory, name, -1);
            // A short pull marks the piece unmet but the remaining requirements are still pulled.
            if (lacking > 0 && Pull(action, name, -1, lacking) < lacking)
                enough = false;
        }
        return enough;
    }

    /// <summary>
    /// Tells the player why a supply fell short: a full inventory, else missing materials.
    /// </summary>
    internal static void ShowShortage(SupplyAction action, bool noMaterials)
    {
        if (action.InventoryFull)
            action.Player.Message(MessageHud.MessageType.Center, "$inventory_full");
        else if (noMaterials)
            action.Player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
    }

    /// <summary>
    /// How many of an item (quality -1: any) the inventory alone holds, never the containers.
    /// </summary>
    internal static int CountRaw(Inventory inventory, string name, int quality)
    {
        // The finally makes Unsuppress run even if CountItems throws.
        SupplyScope.Suppress();
        try
        {
            return inventory.CountItems(name, quality);
        }
        finally
        {
            SupplyScope.Unsuppress();
        }
    }

    /// <summary>
    /// The count a removal starts from; -1 when the removal is not from the action in flight.
    /// </summary>
    internal static int DebitBaseline(Inventory inventory, string name)
    {
        if (_current == null || name == null || inventory != _current.Inventory)
            return -1;
        return CountRaw(inventory, name, -1);
    }

    /// <summary>
    /// Records what a removal took against the action in flight.
    /// </summary>
    internal static void RecordDebit(Inventory inventory, string name, int before)
    {
        if (_current == null || inventory != _current.Inventory)
            return;
        // Before minus after; zero or a rise means nothing was taken and nothing is recorded.
        int taken = before - CountRaw(inventory, name, -1);
        if (taken <= 0)
            return;
        _current.Consumed.TryGetValue(name, out int consumed);
        _current.Consumed[name] = consumed + taken;
    }

    /// <summary>
    /// Drops the action in flight without giving anything back.
    /// </summary>
    internal static void Abandon()
    {
        // Loans are neither returned nor tracked; pulled items stay in the inventory.
        _current = null;
    }

    private static int GiveBack(Inventory inventory, SupplyAction.Loan loan, int amount)
    {
        if (!loan.Container)
            return 0;
        var item = inventory.GetAllItems().Find(x => x.m_shared.m_name == loan.Name && x.m_quality == loan.Quality);
        if (item == null)
            return 0;
        // Capped by what the inventory still holds at that quality, which can be less than the
        // loan.
        int moved = Give(item, Mathf.Min(amount, CountRaw(inventory, loan.Name, loan.Quality)), loan.Container.GetInventory());
        if (moved > 0)
            inventory.RemoveItem(loan.Name, moved, loan.Quality);
        return moved;
    }

    // Adds a copy of the item, amount strong, to an inventory; returns how many found room.
    private static int Give(ItemDrop.ItemData item, int amount, Inventory to)
    {
        // Cloned so the source item keeps its stack; the gain is measured by count, so a partial
        // fit is reported as such.
        var copy = item.Clone();
        copy.m_stack = amount;
        int before = CountRaw(to, item.m_shared.m_name, item.m_quality);
        to.AddItem(copy);
        return CountRaw(to, item.m_shared.m_name, item.m_quality) - before;
    }
}

}
