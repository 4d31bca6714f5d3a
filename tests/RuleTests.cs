/*
 * Checks the rules behind the build and the refinement. A second pass through CopyOtherDB adds no
 * duplicate recipe and rewrites only crafting recipes, a found material variant is used while a
 * missing one is dropped with a warning, and the station comes from recipes before the hammer
 * before other loaded objects. Break and refund are cleared on upgrader resources only, and a
 * failed press lowers quality only at an upgrader station and never removes the item.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class RuleTests : Host
{
    [Fact]
    public void RebuildingAddsNoDuplicateAndUpdatesOnlyCraftingRecipes()
    {
        ItemDrop upgradable = Item("Upgrader0Weapon");
        ItemDrop craftable = Item("Upgrader1Weapon");
        // One Idol has only an upgrade-only recipe and the other a crafting recipe under another
        // name, so the assertions show which kind the build reuses.
        Recipe upgradeOnly = Recipe(upgradable);
        upgradeOnly.name = "Upgrade_Upgrader0Weapon";
        upgradeOnly.m_noCraftOnlyUpgrade = true;
        Recipe crafting = Recipe(craftable);
        crafting.name = "Custom";
        ObjectDB db = Build(Items("Wood", "Flint", "Resin", "Bronze", "RoundLog", "GreydwarfEye").Append(upgradable).Append(craftable),
            upgradeOnly, crafting);

        // The copy's object is active, so its Awake runs on empty lists before CopyOtherDB fills
        // them with the original's recipe objects, which the first pass already changed.
        ObjectDB copy = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        copy.CopyOtherDB(db);

        // Three recipes: the two given plus one added for Upgrader0Weapon, whose only recipe is
        // upgrade-only, while the Custom recipe is expected to be renamed and reused rather than
        // joined by a new one.
        Assert.Equal(3, copy.m_recipes.Count);
        Assert.Same(crafting, RecipeNamed(copy, "Recipe_Upgrader1Weapon"));
        Assert.Equal(new[] { "Bronze:20", "RoundLog:15", "GreydwarfEye:15" }, Ingredients(crafting));
        // The upgrade-only recipe is expected to be left as it was.
        Assert.Empty(upgradeOnly.m_resources);
        Assert.True(upgradeOnly.m_noCraftOnlyUpgrade);
        Assert.Equal(new[] { "Wood:30", "Flint:20", "Resin:15" }, Ingredients(RecipeNamed(copy, "Recipe_Upgrader0Weapon")));
    }

    [Fact]
    public void FirstFoundVariantIsUsedAndMissingMaterialsAreDroppedWithAWarning()
    {
        // Output is redirected because the log source writes warnings with Console.WriteLine, and
        // it is restored right after the build.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        ItemDrop withoutMaterials = Item("Upgrader7Armor");

        // Both Flametal and FlametalNew are present; the expected ingredients show FlametalNew
        // taken.
        ObjectDB db = Build(Items("Upgrader6Weapon", "Flametal", "FlametalNew", "CharredBone").Append(withoutMaterials));
        Console.SetOut(console);

        Recipe recipe = Assert.Single(db.m_recipes);
        Assert.Equal(new[] { "FlametalNew:20", "CharredBone:15" }, Ingredients(recipe));
        Assert.Contains("Could not find material prefab (ProustitePowder)", log.ToString());
        // Upgrader7Armor, whose materials are absent, is still expected to get its upgrade chance.
        Assert.Equal(0.65f, withoutMaterials.m_itemData.m_shared.m_upgradeChance);
    }

    [Fact]
    public void StationIsTakenFromRecipesThenTheHammerThenLoadedObjects()
    {
        ItemDrop[] items = Items("Upgrader1Weapon", "Bronze", "RoundLog", "GreydwarfEye");
        CraftingStation StationOf(ObjectDB db) => RecipeNamed(db, "Recipe_Upgrader1Weapon").m_craftingStation;

        // With no station anywhere the recipe is expected to have none.
        Assert.Null(StationOf(Build(items)));

        // A loaded object named "other" is expected to be found by its station name, which differs
        // from "$piece_forge" only in case.
        CraftingStation loaded = Station("other", "$PIECE_FORGE");
        Assert.Same(loaded, StationOf(Build(items)));

        // The hammer's "FORGE", with an empty station name, is expected to win over the loaded
        // object.
        CraftingStation built = Station("FORGE");
        ItemDrop hammer = Hammer(built);
        Assert.Same(built, StationOf(Build(items.Append(hammer))));

        // A station already used by another recipe is expected to win over the hammer's.
        CraftingStation used = Station("piece_forge");
        Recipe other = Recipe(Item("SwordIron"));
        other.m_craftingStation = used;
        Assert.Same(used, StationOf(Build(items.Append(hammer), other)));
    }

    [Fact]
    public void EveryUpgraderResourceGetsNoBreakOrRefundUnlessTheDatabaseIsEmpty()
    {
        ItemDrop upgrader = Item("Special");
        ItemDrop material = Item("Material");
        foreach (ItemDrop item in new[] { upgrader, material })
        {
            // Both items start with nonzero break and refund so that the assertions show which one
            // is cleared.
            item.m_itemData.m_shared.m_breakChance = 0.5f;
            item.m_itemData.m_shared.m_breakReturnIngreientsAmount = 0.5f;
        }
        Recipe recipe = Recipe(Item("SwordIron"),
            new Piece.Requirement { m_resItem = upgrader, m_upgraderResource = true },
            new Piece.Requirement { m_resItem = material });

        // With no items the build is expected to leave the upgrader's chances alone.
        Build(Array.Empty<ItemDrop>(), recipe);
        Assert.Equal(0.5f, upgrader.m_itemData.m_shared.m_breakChance);

        // The same recipe with items present: only the resource flagged m_upgraderResource is
        // expected to be cleared.
        Build(new[] { upgrader, material }, recipe);
        Assert.Equal(0f, upgrader.m_itemData.m_shared.m_breakChance);
        Assert.Equal(0f, upgrader.m_itemData.m_shared.m_breakReturnIngreientsAmount);
        Assert.Equal(0.5f, material.m_itemData.m_shared.m_breakChance);
    }

    [Fact]
    public void RefinementLowersOnlyFailedUpgradesAtUpgraderStationsAndNeverBreaks()
    {
        var lowest = new ItemDrop.ItemData { m_quality = 1, m_durability = 100f };
        PressCraft(lowest, upgraderStation: true, upgradeChance: 0f);
        // Quality 1 is expected to stay at 1 after a failure, so there is no level below 1.
        Assert.Equal(1, lowest.m_quality);

        var raised = new ItemDrop.ItemData { m_quality = 3, m_durability = 10f };
        PressCraft(raised, upgraderStation: true, upgradeChance: 1f);
        Assert.Equal(4, raised.m_quality);
        // On success quality goes from 3 to 4 and durability to 100 + 3 × 50 = 250.
        Assert.Equal(250f, raised.m_durability);

        var kept = new ItemDrop.ItemData { m_quality = 3, m_durability = 200f };
        // In DoCrafting as shown, a break chance of 1 always takes the break branch since
        // Random.value stays below 1, yet the item is expected to be kept with its quality
        // unchanged.
        Player player = PressCraft(kept, upgraderStation: false, upgradeChance: 0f, breakChance: 1f);
        Assert.Same(kept, player.GetInventory().GetItemAt(2, 1));
        Assert.Equal(3, kept.m_quality);
        Assert.Equal("$msg_upgrader_fail", player.m_lastMessage);
    }
}
