/*
 * Gives each test a freshly loaded plugin and, on Dispose, destroys every live engine object and
 * clears the local player, so the next test starts from nothing. The static helpers build item and
 * station prefabs, a hammer whose piece table holds stations, databases filled before their Awake
 * runs, and recipes. PressCraft stages one craft press at a station, and tests read results back
 * through Ingredients and RecipeNamed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BalancedIdolRefinement;
using UnityEngine;
using Xunit;

// Harmony's patches and Player.m_localPlayer are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does the host's part, as the example does: loads the plugin and builds databases.</summary>
public abstract class Host : IDisposable
{
    /// <summary>
    /// The field initializer runs when xunit constructs the class for a test, so the plugin's Awake
    /// has already run when the test body starts.
    /// </summary>
    protected readonly BalancedIdolRefinementPlugin Plugin = new GameObject("BepInEx_Manager").AddComponent<BalancedIdolRefinementPlugin>();

    public void Dispose()
    {
        // Destroying every live object also unloads the plugin.
        foreach (UnityEngine.Object live in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
        {
            // The array is taken before the loop, so Destroy can remove objects from the live list
            // while the loop runs.
            UnityEngine.Object.Destroy(live);
        }
        // The field is static and would otherwise carry a destroyed player into the next test.
        Player.m_localPlayer = null;
    }

    protected static ItemDrop Item(string prefabName)
    {
        ItemDrop drop = new GameObject(prefabName).AddComponent<ItemDrop>();
        // Unlike the example's helper, the name is not lowercased, so "SwordIron" becomes
        // "$item_SwordIron".
        drop.m_itemData.m_shared.m_name = "$item_" + prefabName;
        return drop;
    }

    /// <summary>
    /// The station name defaults to empty, leaving only the prefab name to match on, as with
    /// "FORGE" in RuleTests.
    /// </summary>
    protected static CraftingStation Station(string prefabName, string stationName = "")
    {
        CraftingStation station = new GameObject(prefabName).AddComponent<CraftingStation>();
        station.m_name = stationName;
        return station;
    }

    protected static ItemDrop Hammer(params CraftingStation[] stations)
    {
        ItemDrop hammer = Item("Hammer");
        PieceTable pieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        foreach (CraftingStation station in stations)
        {
            // The table holds prefabs, so the station's GameObject is added rather than the
            // component.
            pieces.m_pieces.Add(station.gameObject);
        }
        hammer.m_itemData.m_shared.m_buildPieces = pieces;
        return hammer;
    }

    /// <summary>Fills a database before its Awake runs, as the game's prefab is.</summary>
    protected static ObjectDB Build(IEnumerable<ItemDrop> items, params Recipe[] recipes)
    {
        var dbObject = new GameObject("ObjectDB");
        // Made inactive first, so ObjectDB.Awake and any patch on it see the full lists only when
        // SetActive(true) runs below.
        dbObject.SetActive(false);
        ObjectDB db = dbObject.AddComponent<ObjectDB>();
        foreach (ItemDrop item in items)
        {
            db.m_items.Add(item.gameObject);
        }
        db.m_recipes.AddRange(recipes);
        dbObject.SetActive(true);
        return db;
    }

    protected static ItemDrop[] Items(params string[] prefabNames) => Array.ConvertAll(prefabNames, Item);

    protected static Recipe Recipe(ItemDrop item, params Piece.Requirement[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_resources = resources;
        return recipe;
    }

    protected static string[] Ingredients(Recipe recipe) => recipe.m_resources.Select(req => req.m_resItem.name + ":" + req.m_amount).ToArray();

    /// <summary>Puts the local player, holding the item in slot (2, 1), at a station and presses craft once with an Idol.</summary>
    protected static Player PressCraft(ItemDrop.ItemData held, bool upgraderStation, float upgradeChance, float breakChance = 0f)
    {
        ItemDrop sword = Item("SwordIron");
        ItemDrop idol = Item("Upgrader1Weapon");
        // No database is built here, so these chances reach DoCrafting as set; the default
        // breakChance of 0 keeps a failed press from the break branch.
        idol.m_itemData.m_shared.m_upgradeChance = upgradeChance;
        idol.m_itemData.m_shared.m_breakChance = breakChance;
        Recipe upgrade = Recipe(sword, new Piece.Requirement { m_resItem = idol, m_upgraderResource = true });
        upgrade.m_noCraftOnlyUpgrade = true;
        held.m_shared = sword.m_itemData.m_shared;
        held.m_gridPos = new Vector2i(2, 1);

        Player player = new GameObject("Player").AddComponent<Player>();
        // Must be set before pressing, since PressCraft passes Player.m_localPlayer to DoCrafting.
        Player.m_localPlayer = player;
        CraftingStation station = Station("piece_upgrader");
        station.m_upgrader = upgraderStation;
        player.SetCraftingStation(station);
        player.GetInventory().AddItem(held);
        new GameObject("InventoryGui").AddComponent<InventoryGui>().PressCraft(upgrade, held);
        return player;
    }

    /// <summary>
    /// Matches on object name and returns null when no recipe has that name.
    /// </summary>
    protected static Recipe RecipeNamed(ObjectDB db, string name) => db.m_recipes.Find(recipe => recipe.name == name);
}
