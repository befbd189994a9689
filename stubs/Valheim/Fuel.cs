// Stand-in for Valheim's stations that take an item from the player: Switch (a button on a
// station; using it calls the station back), Fireplace (Interact adds one fuel), Smelter (its ore
// and fuel switches add one ore or fuel) and CookingStation (Interact puts one cookable item on a
// free slot; its fuel switch adds one fuel). Fuel, queued ore and slots live in the ZDO as in the
// game; smelting and cooking over time are not modelled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
}

public static partial class ZDOVars
{
    public static readonly int s_queued = "queued".GetStableHashCode();
}

public partial class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsBurning() => m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel)
            return false;
        return Stations.AddFuel(user, m_nview, m_fuelItem, m_maxFuel, "$msg_outof ");
    }
}

public partial class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 3;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch)
            m_addOreSwitch.m_onUse = OnAddOre;
        if (m_addWoodSwitch)
            m_addWoodSwitch.m_onUse = OnAddFuel;
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= Stations.FindItem(user.GetInventory(), m_conversion.ConvertAll(x => x.m_from));
        if (item == null)
            return Stations.Tell(user, "$msg_noprocessableitems");
        if (GetQueueSize() >= m_maxOre)
            return Stations.Tell(user, "$msg_itsfull");
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_queued, GetQueueSize() + 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
        => Stations.AddFuel(user, m_nview, m_fuelItem, m_maxFuel, "$msg_donthaveany ");
}

public partial class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public Switch m_addFuelSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public bool m_requireFire;
    public float m_fireCheckRadius = 0.25f;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch)
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public string GetSlot(int slot) => m_nview.GetZDO().GetString(("slot" + slot).GetStableHashCode());

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (GetSlot(i) == "")
                return i;
        return -1;
    }

    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_conversion.Exists(x => x.m_to && x.m_to.m_itemData.m_shared.m_name == GetSlot(i)))
                return true;
        return false;
    }

    // A burning fire stands under the station.
    private bool IsFireLit()
    {
        // Here any Fireplace within m_fireCheckRadius of the station's own position counts. The
        // game instead tests for a burning effect area at the station's fire check points.
        foreach (var fire in FindObjectsOfType<Fireplace>())
            if (Vector3.Distance(fire.transform.position, transform.position) <= m_fireCheckRadius && fire.IsBurning())
                return true;
        return false;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnInteract(user);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnInteract(Humanoid user)
    {
        // Adding is the only path here, so a cooked item that HaveDoneItem would find is never
        // taken off. The game's Interact removes a done item first and adds a new one only when
        // there is none.
        var item = Stations.FindItem(user.GetInventory(), m_conversion.ConvertAll(x => x.m_from));
        if (item == null)
            return Stations.Tell(user, "$msg_nocookitems");
        int slot = GetFreeSlot();
        if (slot < 0)
            return Stations.Tell(user, "$msg_nocookroom");
        if (m_requireFire && !IsFireLit())
            return Stations.Tell(user, "$msg_needfire");
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(("slot" + slot).GetStableHashCode(), item.m_shared.m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
        => Stations.AddFuel(user, m_nview, m_fuelItem, m_maxFuel, "$msg_donthaveany ");
}

// What the stations share: finding the first item they take, adding one fuel, telling the user why not.
internal static class Stations
{
    public static ItemDrop.ItemData FindItem(Inventory inventory, List<ItemDrop> accepted)
    {
        foreach (var drop in accepted)
        {
            var item = drop ? inventory.GetItem(drop.m_itemData.m_shared.m_name) : null;
            if (item != null)
                return item;
        }
        return null;
    }

    public static bool AddFuel(Humanoid user, ZNetView nview, ItemDrop fuelItem, float maxFuel, string missing)
    {
        string name = fuelItem.m_itemData.m_shared.m_name;
        float fuel = nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > maxFuel - 1f)
            return Tell(user, "$msg_itsfull");
        if (!user.GetInventory().HaveItem(name))
            return Tell(user, missing + name);
        user.GetInventory().RemoveItem(name, 1);
        // The ZDO is written directly here. The game's stations send an RPC to the object's owner,
        // which then raises the fuel.
        nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
        return true;
    }

    public static bool Tell(Humanoid user, string message)
    {
        (user as Player)?.Message(MessageHud.MessageType.Center, message);
        return false;
    }
}
