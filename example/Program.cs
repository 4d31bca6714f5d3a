// Does the host's part: loads the plugin as the loader does, builds and copies an item database
// and presses craft at an upgrader station as the game does, then unloads the plugin.
using System;
using System.Linq;
using BalancedIdolRefinement;
using HarmonyLib;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Builds an item prefab whose shared name is "$item_" plus the lowercased prefab name, so
    /// "SwordIron" gets "$item_swordiron"; Main later finds the held sword again by that shared
    /// name.
    /// </summary>
    static GameObject Item(string prefabName)
    {
        var prefab = new GameObject(prefabName);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + prefabName.ToLowerInvariant();
        return prefab;
    }

    /// <summary>
    /// Keeps the prefab name and the station's m_name apart, so a workbench is "piece_workbench" as
    /// an object but "$piece_workbench" as a station.
    /// </summary>
    static GameObject Station(string prefabName, string stationName)
    {
        var prefab = new GameObject(prefabName);
        prefab.AddComponent<CraftingStation>().m_name = stationName;
        return prefab;
    }

    /// <summary>
    /// Takes every method Harmony reports as patched, keeps those with a patch owned by the
    /// plugin's id, and joins them as Type.Method, or gives "none" if no method is left; it is
    /// printed before and after unloading.
    /// </summary>
    static string PatchedByPlugin() => string.Join(", ", Harmony.GetAllPatchedMethods()
        .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(BalancedIdolRefinementPlugin.PluginGuid))
        .Select(method => method.DeclaringType.Name + "." + method.Name).DefaultIfEmpty("none"));

    static void Main()
    {
        // Adding the component to an active GameObject runs any Awake it declares at once, as a
        // loader starting the plugin would.
        var plugin = new GameObject("BepInEx_Manager").AddComponent<BalancedIdolRefinementPlugin>();
        Console.WriteLine("Patched: " + PatchedByPlugin());

        // The game's database: Idols with their materials (TrollHide is left out), and the Hammer
        // whose build pieces hold the workbench and the forge.
        GameObject hammer = Item("Hammer");
        // The hammer's piece table holds the two station prefabs, so a station can be found
        // through the hammer's build pieces.
        PieceTable pieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieces;
        pieces.m_pieces.Add(Station("piece_workbench", "$piece_workbench"));
        pieces.m_pieces.Add(Station("forge", "$piece_forge"));
        var dbObject = new GameObject("ObjectDB");
        // The object is made inactive before ObjectDB is added, so its Awake waits until the items
        // and the recipe are in the lists.
        dbObject.SetActive(false);
        ObjectDB db = dbObject.AddComponent<ObjectDB>();
        db.m_items.Add(hammer);
        foreach (string name in new[] { "Upgrader0Weapon", "Upgrader1Weapon", "Upgrader1Armor", "SwordIron",
            "Wood", "Flint", "Resin", "Bronze", "RoundLog", "GreydwarfEye" })
        {
            db.m_items.Add(Item(name));
        }
        ItemDrop sword = db.GetItemPrefab("SwordIron").GetComponent<ItemDrop>();
        ItemDrop idol = db.GetItemPrefab("Upgrader1Weapon").GetComponent<ItemDrop>();
        // The sword's upgrade-only recipe with the Idol flagged as upgrader resource, which is
        // where DoCrafting takes the upgrade and break chances from.
        var upgrade = ScriptableObject.CreateInstance<Recipe>();
        upgrade.name = "Recipe_SwordIron";
        upgrade.m_item = sword;
        upgrade.m_noCraftOnlyUpgrade = true;
        upgrade.m_resources = new[] { new Piece.Requirement { m_resItem = idol, m_upgraderResource = true } };
        db.m_recipes.Add(upgrade);
        // Activating runs ObjectDB.Awake now, over the filled lists.
        dbObject.SetActive(true);

        ObjectDB copy = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // CopyOtherDB copies the lists, not the items, so the copy holds the same prefab and
        // recipe objects as the first database.
        copy.CopyOtherDB(db);
        foreach (Recipe recipe in copy.m_recipes)
        {
            string ingredients = string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
            // The ?? prints "no station" for a recipe with no crafting station instead of failing
            // on null.
            Console.WriteLine($"{recipe.name}: {recipe.m_item.name} at {recipe.m_craftingStation?.name ?? "no station"} level {recipe.m_minStationLevel}: {ingredients}");
        }
        foreach (string name in new[] { "Upgrader0Weapon", "Upgrader1Weapon", "Upgrader1Armor" })
        {
            var shared = copy.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
            Console.WriteLine($"{name}: upgrade {shared.m_upgradeChance:P0}, break {shared.m_breakChance:P0}, refund {shared.m_breakReturnIngreientsAmount:P0}");
        }

        // A player holding a quality 3 sword stands at an upgrader station and presses craft.
        Player player = new GameObject("Player").AddComponent<Player>();
        // PressCraft hands DoCrafting Player.m_localPlayer, so the player must be set before any
        // press.
        Player.m_localPlayer = player;
        CraftingStation upgrader = Station("piece_upgrader", "$piece_upgrader").GetComponent<CraftingStation>();
        // Marks the station as an upgrader, the case the tests treat differently from an ordinary
        // station.
        upgrader.m_upgrader = true;
        player.SetCraftingStation(upgrader);
        // The held sword shares the prefab's SharedData, so GetItem by shared name finds it; the
        // printed slot (2, 1) shows whether the item keeps its place.
        var held = new ItemDrop.ItemData { m_shared = sword.m_itemData.m_shared, m_quality = 3, m_durability = 200f, m_gridPos = new Vector2i(2, 1) };
        player.GetInventory().AddItem(held);
        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        // A fixed seed makes Random.value, and so the outcome of the five presses, repeat from run
        // to run.
        UnityEngine.Random.InitState(7);
        for (int press = 1; press <= 5; press++)
        {
            // Clearing the message first makes "none" mean this press sent no message, not one
            // left from an earlier press.
            player.m_lastMessage = null;
            gui.PressCraft(upgrade, held);
            ItemDrop.ItemData item = player.GetInventory().GetItem(sword.m_itemData.m_shared.m_name);
            Console.WriteLine($"Craft {press}: slot {item.m_gridPos}, quality {item.m_quality}, durability {item.m_durability}, message {player.m_lastMessage ?? "none"}");
        }

        // The plugin was awakened, so destroying it runs any OnDestroy it declares; the last line
        // then shows which patches remain under its id.
        UnityEngine.Object.Destroy(plugin);
        Console.WriteLine("Patched after unloading: " + PatchedByPlugin());
    }
}
