using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Automatics.AutomaticSupply
{

/// <summary>
/// The containers that supply the player: those within the supply range that the player may open.
/// </summary>
internal static class SupplyContainers
{
    /// <summary>
    /// Only ever incremented, and only when a read of Version finds the stock changed.
    /// </summary>
    private static int _version;

    // The stock the version was last taken from; 0 when forgotten.
    private static int _stock;

    /// <summary>
    /// Changes whenever the stock within reach of the local player changes.
    /// </summary>
    internal static int Version
    {
        get
        {
            int stock = Stock(Player.m_localPlayer);
            if (stock != _stock)
            {
                _stock = stock;
                _version++;
            }
            return _version;
        }
    }

    /// <summary>
    /// Forgets the stock, so the next read of Version compares against 0 and counts almost any
    /// stock as a change.
    /// </summary>
    internal static void Clear()
    {
        _stock = 0;
    }

    /// <summary>
    /// The containers the player may open within the supply range, nearest first.
    /// </summary>
    internal static List<Container> Find(Player player)
    {
        var origin = player.transform.position;
        long playerId = player.GetPlayerID();
        // Containers without an inventory or closed to this player are left out. OrderBy is
        // stable, so containers at equal distance keep their found order.
        return UnityEngine.Object.FindObjectsOfType<Container>()
            .Where(x => x.GetInventory() != null && x.CheckAccess(playerId))
            .Select(x => (container: x, distance: Vector3.Distance(origin, x.transform.position)))
            .Where(x => x.distance <= Config.SupplyRange)
            .OrderBy(x => x.distance)
            .Select(x => x.container)
            .ToList();
    }

    /// <summary>
    /// How many of an item (quality -1: any) the containers within reach hold.
    /// </summary>
    internal static int Count(Player player, string name, int quality, bool matchWorldLevel)
    {
        int count = 0;
        foreach (var container in Find(player))
            count += container.GetInventory().CountItems(name, quality, matchWorldLevel);
        return count;
    }

    private static int Stock(Player player)
    {
        // With no player the stock reads as 0, the same as forgotten.
        if (player == null)
            return 0;

        var stock = new HashCode();
        foreach (var container in Find(player))
        {
            // Identity hash, so a container coming into or leaving reach changes the stock even
            // when its items match another's.
            stock.Add(RuntimeHelpers.GetHashCode(container));
            foreach (var item in container.GetInventory().GetAllItems())
            {
                stock.Add(item.m_shared.m_name);
                stock.Add(item.m_quality);
                stock.Add(item.m_stack);
            }
        }
        return stock.ToHashCode();
    }
}

}
