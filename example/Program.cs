// The stand-in host: does BepInEx's part (load the plug-in: construct, Awake) and the engine's
// (frames: every behaviour's Update, then end-of-frame destruction), builds a small world of
// stand-ins, switches the modules on through their config entries and prints what happened.
using System;
using System.IO;
using System.Linq;
using Automatics;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

/// <summary>
/// Entry point that loads the plug-in, runs frames, builds a small world, then switches three
/// modules on and prints the inventories and map pins that result.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Prints every BepInEx log event to the console, so the plug-in's log lines appear among the
    /// printed results.
    /// </summary>
    private sealed class ConsoleListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
    }

    private static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
            EngineLoop.RunFrame();
    }

    private static void Main(string[] args)
    {
        // The config folder is the first command-line argument, or BepInEx/config under the
        // working directory, and is always made absolute.
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        // The listener is added before the plug-in loads, so messages logged while it loads are
        // printed too.
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());

        var plugin = Chainloader.LoadPlugin<UnityPlugin>();
        // These frames run before any player exists, since Player.m_localPlayer is set only
        // further down.
        Frames(2);

        Console.WriteLine("--- The world: a player, a workbench, a chest 5 m away with 10 wood, a boar 20 m away");
        var ui = new GameObject("ui", typeof(MessageHud), typeof(InventoryGui), typeof(Hud));
        new GameObject("game", typeof(ZNet), typeof(ZNetScene), typeof(Minimap));
        var player = new GameObject("player", typeof(ZNetView)).AddComponent<Player>();
        // Module.OnPlayerUpdate ignores any player that is not Player.m_localPlayer, so mapping
        // only runs after this assignment.
        Player.m_localPlayer = player;
        var wood = new GameObject("Wood").AddComponent<ItemDrop>();
        wood.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_wood", m_maxStackSize = 50, m_maxQuality = 1 };
        var club = new GameObject("Club").AddComponent<ItemDrop>();
        club.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_club", m_maxStackSize = 1, m_maxQuality = 1 };
        var chest = new GameObject("piece_chest_wood");
        chest.transform.position = new Vector3(5f, 0f, 0f);
        chest.AddComponent<ZNetView>();
        var container = chest.AddComponent<Container>();
        // The clone gives the chest its own item, so setting its stack to 10 leaves the wood
        // prefab's item data unchanged.
        var stack = wood.m_itemData.Clone();
        stack.m_stack = 10;
        container.GetInventory().AddItem(stack);
        var boar = new GameObject("Boar");
        boar.transform.position = new Vector3(0f, 0f, 20f);
        boar.AddComponent<ZNetView>();
        // Map.ObjectsInRange finds objects through Physics.OverlapSphere, so the boar needs a
        // collider to be seen at all.
        boar.AddComponent<SphereCollider>();
        boar.AddComponent<Character>().m_name = "$enemy_boar";

        Console.WriteLine("--- Switching the modules on through their config entries");
        // Each module's on/off entry sits under its own section with the key "module"; setting the
        // value goes through the config entry rather than through a direct Enable call.
        foreach (var section in new[] { "automatic_supply", "automatic_storage", "automatic_mapping" })
            plugin.Config[new ConfigDefinition(section, "module")].BoxedValue = AutomaticsModule.Enabled;
        Frames(2);

        Console.WriteLine("--- Crafting a club (6 wood) at the workbench with no wood carried");
        // The recipe needs 6 wood and the player carries none, so the wood can only come from
        // somewhere else, such as the chest's 10.
        player.m_knownRecipes.Add(new Recipe { m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 6 } } });
        new GameObject("piece_workbench").AddComponent<CraftingStation>().Interact(player, false, false);
        var gui = ui.GetComponent<InventoryGui>();
        gui.SetRecipe(0);
        // A craft duration of 0 lets the craft finish without waiting for a timer.
        gui.m_craftDuration = 0f;
        gui.OnCraftPressed();
        Frames(30);

        Console.WriteLine("Carried: " + string.Join(", ", player.GetInventory().GetAllItems().Select(x => x.m_shared.m_name + " x" + x.m_stack)));
        Console.WriteLine("In the chest: " + string.Join(", ", container.GetInventory().GetAllItems().Select(x => x.m_shared.m_name + " x" + x.m_stack)));
        // m_pins is private, so it is read through Harmony's Traverse; m_save tells pins saved
        // with the map from unsaved automatic ones.
        Console.WriteLine("Pins on the map: " + string.Join(", ", HarmonyLib.Traverse.Create(Minimap.instance).Field<System.Collections.Generic.List<Minimap.PinData>>("m_pins").Value.Select(x => $"{x.m_name} at {x.m_pos} ({(x.m_save ? "saved" : "automatic")})")));
        Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
    }
}
