/*
 * Checks the plugin end to end: loading patches three game methods under the plugin's id and
 * unloading takes them off, building a database sets an Idol's chances and adds a crafting recipe
 * for it, and a failed upgrade at an upgrader station keeps the same item one level lower with its
 * other data intact.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BalancedIdolRefinement;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class JobTests : Host
{
    /// <summary>
    /// GetPatchInfo gives null for a method never patched, so ?. together with == true turns that
    /// case into false.
    /// </summary>
    private static bool PatchedByPlugin(MethodBase method) =>
        Harmony.GetPatchInfo(method)?.Owners.Contains(BalancedIdolRefinementPlugin.PluginGuid) == true;

    [Fact]
    public void LoadingPatchesTheGameAndDestroyingTakesThePatchesOff()
    {
        MethodBase[] targets =
        {
            AccessTools.Method(typeof(ObjectDB), "Awake"),
            AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"),
            AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
        };
        Assert.All(targets, target => Assert.True(PatchedByPlugin(target)));

        // Destroying the plugin component is the unload.
        Object.Destroy(Plugin);

        Assert.All(targets, target => Assert.False(PatchedByPlugin(target)));
    }

    [Fact]
    public void BuildingConfiguresEveryIdolAndRegistersItsRecipe()
    {
        // The forge has no station name and is reached only through the hammer's piece table under
        // the prefab name "forge".
        CraftingStation forge = Station("forge");
        ItemDrop idol = Item("Upgrader2Weapon");
        // Break chance and refund start above zero so the assertions below show that the build set
        // them to zero.
        idol.m_itemData.m_shared.m_breakChance = 0.5f;
        idol.m_itemData.m_shared.m_breakReturnIngreientsAmount = 0.5f;

        ObjectDB db = Build(Items("Iron", "ElderBark", "Guck").Append(idol).Append(Hammer(forge)));

        Assert.Equal(0.65f, idol.m_itemData.m_shared.m_upgradeChance);
        Assert.Equal(0f, idol.m_itemData.m_shared.m_breakChance);
        Assert.Equal(0f, idol.m_itemData.m_shared.m_breakReturnIngreientsAmount);
        Recipe recipe = Assert.Single(db.m_recipes);
        Assert.Equal("Recipe_Upgrader2Weapon", recipe.name);
        Assert.Same(idol, recipe.m_item);
        Assert.Same(forge, recipe.m_craftingStation);
        // The level 2 Idol is expected at station level 2, with its three materials in this order
        // and these amounts.
        Assert.Equal(2, recipe.m_minStationLevel);
        Assert.Equal(new[] { "Iron:20", "ElderBark:15", "Guck:10" }, Ingredients(recipe));
    }

    [Fact]
    public void FailedUpgradeAtUpgraderStationKeepsTheItemOneLevelLower()
    {
        var held = new ItemDrop.ItemData
        {
            m_quality = 3,
            m_durability = 200f,
            m_variant = 2,
            m_crafterID = 42,
            m_crafterName = "Ann",
            m_customData = new Dictionary<string, string> { ["rune"] = "fire" },
        };

        // With upgradeChance 0, Random.value < 0 is false, so the press fails the upgrade.
        Player player = PressCraft(held, upgraderStation: true, upgradeChance: 0f);

        Assert.Same(held, player.GetInventory().GetItemAt(2, 1));
        Assert.Equal(2, held.m_quality);
        // 150 is GetMaxDurability at quality 2, 100 plus one level above 1 times 50, so durability
        // is expected to be reset to the lower level's maximum.
        Assert.Equal(150f, held.m_durability);
        Assert.Equal(2, held.m_variant);
        Assert.Equal(42, held.m_crafterID);
        Assert.Equal("Ann", held.m_crafterName);
        Assert.Equal("fire", held.m_customData["rune"]);
        Assert.Equal("$msg_upgrader_fail", player.m_lastMessage);
    }
}
