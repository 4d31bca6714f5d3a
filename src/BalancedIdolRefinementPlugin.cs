/*
 * Adds a recipe for each Idol item listed in IdolSpecs and changes how a failed upgrade at an
 * upgrader station behaves, using BepInEx, Harmony and Unity. After the object database is built
 * or copied, ConfigureIdolsAndRecipes sets the Idols' upgrade and break values and creates or
 * updates their recipes. Around InventoryGui.DoCrafting, the prefix snapshots the item being
 * upgraded into Harmony's __state. The transpiler replaces the break values read inside that
 * method. The postfix then uses the snapshot to find the item and set it one quality level below
 * where it started.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace BalancedIdolRefinement
{
    /// <summary>
    /// Adds Idols as craftable items and softens their failure behaviour.
    ///
    ///   1. Every Idol gets a 65% upgrade chance, 0% equipment break chance and no
    ///      ingredient refund on failure.
    ///   2. A recipe is registered (or an existing one updated) for each Idol, built from
    ///      the materials listed in IdolSpecs at the listed crafting station and level.
    ///   3. InventoryGui.DoCrafting is patched so a failed upgrade keeps the item but
    ///      lowers it by one quality level from the level it had before the attempt.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class BalancedIdolRefinementPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.valheim.balancedidolrefinement";
        public const string PluginName = "BalancedIdolRefinement";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        /// <summary>
        /// Each array is matched both against a station's object name and against its m_name,
        /// ignoring case, so one list covers either naming form.
        /// </summary>
        private static readonly string[] WorkbenchStations = { "piece_workbench", "$piece_workbench" };
        private static readonly string[] ForgeStations = { "forge", "piece_forge", "$piece_forge" };
        private static readonly string[] BlackForgeStations = { "piece_blackforge", "blackforge", "$piece_blackforge" };

        /// <summary>
        /// Startup entry point: stores the logger for the static helpers and applies the patch
        /// classes in this assembly.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(PluginGuid);
            // PatchAll scans the plugin assembly for [HarmonyPatch] classes, which is how
            // ObjectDBPatches and InventoryGuiDoCraftingPatch take effect without being registered
            // by hand.
            _harmony.PatchAll(typeof(BalancedIdolRefinementPlugin).Assembly);
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake never ran; UnpatchSelf removes only the
            // patches made under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Called after ObjectDB is built/copied. Idempotent: safe to run repeatedly.
        /// Configures every Upgrader* Idol item and registers or updates one recipe per Idol.
        /// </summary>
        internal static void ConfigureIdolsAndRecipes(ObjectDB db)
        {
            // An empty or half-built database is left alone. The next call, from Awake or
            // CopyOtherDB, gets another chance once items are present.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || db.m_recipes == null)
            {
                return;
            }

            int configuredItems = 0;
            int registeredRecipes = 0;

            foreach (IdolRecipeSpec spec in IdolSpecs)
            {
                // An Idol prefab that is absent from this database is skipped, so a partial item
                // list still configures the Idols that do exist.
                GameObject idolPrefab = db.GetItemPrefab(spec.IdolPrefab);
                if (idolPrefab == null)
                {
                    continue;
                }

                ItemDrop idolDrop = idolPrefab.GetComponent<ItemDrop>();
                if (idolDrop == null || idolDrop.m_itemData == null || idolDrop.m_itemData.m_shared == null)
                {
                    continue;
                }

                // No equipment break and no ingredient refund on failure; the downgrade
                // applied after crafting is the only penalty.
                var shared = idolDrop.m_itemData.m_shared;
                shared.m_upgradeChance = 0.65f;
                shared.m_breakChance = 0f;
                shared.m_breakReturnIngreientsAmount = 0f;
                // The item counts as configured before its recipe is built. An Idol whose
                // ingredients are all missing still gets the new chances but no recipe.
                configuredItems++;

                string recipeName = "Recipe_" + spec.IdolPrefab;
                Recipe existingRecipe = FindExistingIdolRecipe(db, recipeName, idolDrop);
                CraftingStation station = FindCraftingStation(db, spec.StationCandidates);
                Piece.Requirement[] requirements = BuildRequirements(db, spec.Ingredients);

                // BuildRequirements drops materials it cannot find. An empty result means no
                // ingredient resolved, and a recipe with no cost is not created.
                if (requirements.Length == 0)
                {
                    continue;
                }

                if (existingRecipe != null)
                {
                    // Update the existing recipe in place instead of adding a duplicate.
                    PopulateRecipe(existingRecipe, recipeName, idolDrop, station, spec.MinStationLevel, requirements);
                    continue;
                }

                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                PopulateRecipe(recipe, recipeName, idolDrop, station, spec.MinStationLevel, requirements);
                // Recipes are only added when FindExistingIdolRecipe found nothing. This keeps
                // repeated calls from stacking duplicates in m_recipes.
                db.m_recipes.Add(recipe);
                registeredRecipes++;
            }

            // Every item used as an upgrader resource in any recipe also never breaks
            // and refunds nothing.
            foreach (Recipe recipe in db.m_recipes)
            {
                // This pass covers every recipe in the database, not only the Idol recipes,
                // because any item flagged as an upgrader resource gets the same zero break
                // values.
                if (recipe == null || recipe.m_resources == null)
                {
                    continue;
                }

                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req != null && req.m_upgraderResource && req.m_resItem != null)
                    {
                        if (req.m_resItem.m_itemData?.m_shared != null)
                        {
                            req.m_resItem.m_itemData.m_shared.m_breakChance = 0f;
                            req.m_resItem.m_itemData.m_shared.m_breakReturnIngreientsAmount = 0f;
                        }
                    }
                }
            }

            if (configuredItems > 0 || registeredRecipes > 0)
            {
                Log?.LogInfo($"Configured {configuredItems} Idols (0% equipment break, downgrade by 1 level on fail, 0% scrap refund) and registered {registeredRecipes} Idol recipes.");
            }
        }

        /// <summary>
        /// Writes the same fixed values into a new or an existing recipe. Because it overwrites
        /// rather than merges, an existing recipe ends up identical to a freshly created one. The
        /// one station is used for both crafting and repair, and m_minStationLevel comes from the
        /// spec.
        /// </summary>
        private static void PopulateRecipe(Recipe recipe, string recipeName, ItemDrop idolDrop, CraftingStation station, int minStationLevel, Piece.Requirement[] requirements)
        {
            recipe.name = recipeName;
            recipe.m_item = idolDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_qualityResultAmountMultiplier = 1.0f;
            recipe.m_listSortWeight = 100;
            recipe.m_noCraftOnlyUpgrade = false;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = minStationLevel;
            recipe.m_requireOnlyOneIngredient = false;
            recipe.m_resources = requirements;
        }

        /// <summary>
        /// Returns the first recipe that either has exactly the name "Recipe_" plus the Idol
        /// prefab, or produces an item whose prefab name equals the Idol's. In the second case both
        /// items must have shared data and the recipe must not be upgrade-only. Returns null when
        /// none match.
        /// </summary>
        private static Recipe FindExistingIdolRecipe(ObjectDB db, string recipeName, ItemDrop idolDrop)
        {
            foreach (Recipe existing in db.m_recipes)
            {
                if (existing == null)
                {
                    continue;
                }
                if (!string.Equals(existing.name, recipeName, StringComparison.Ordinal)
                    && (existing.m_item == null
                        || existing.m_item.m_itemData?.m_shared == null
                        || idolDrop.m_itemData?.m_shared == null
                        || !string.Equals(existing.m_item.name, idolDrop.name, StringComparison.Ordinal)
                        || existing.m_noCraftOnlyUpgrade))
                {
                    continue;
                }
                return existing;
            }
            return null;
        }

        /// <summary>
        /// Turns the spec's ingredient tuples into requirements. Each tuple resolves to the first
        /// name variant that has an ItemDrop in the database. For example, ("FlametalNew",
        /// "Flametal") uses FlametalNew when present and falls back to Flametal otherwise.
        /// </summary>
        private static Piece.Requirement[] BuildRequirements(ObjectDB db, (string[] Variants, int Amount)[] ingredients)
        {
            var list = new List<Piece.Requirement>(ingredients.Length);
            foreach ((string[] variants, int amount) in ingredients)
            {
                ItemDrop material = null;
                foreach (string variant in variants)
                {
                    GameObject prefab = db.GetItemPrefab(variant);
                    if (prefab != null)
                    {
                        material = prefab.GetComponent<ItemDrop>();
                        if (material != null)
                        {
                            break;
                        }
                    }
                }

                // A missing material is logged and skipped, so the recipe can end up with fewer
                // ingredients than the spec lists.
                if (material == null)
                {
                    Log?.LogWarning($"Could not find material prefab ({string.Join("/", variants)}) in ObjectDB.");
                    continue;
                }

                // Each requirement costs a fixed amount with no per-level increase. It is not
                // marked as an upgrader resource and is recoverable.
                list.Add(new Piece.Requirement
                {
                    m_resItem = material,
                    m_amount = amount,
                    m_amountPerLevel = 0,
                    m_extraAmountOnlyOneIngredient = 0,
                    m_upgraderResource = false,
                    m_recover = true,
                });
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns the first station matching any candidate name, or null if none of the three
        /// sources has one.
        /// </summary>
        private static CraftingStation FindCraftingStation(ObjectDB db, string[] candidates)
        {
            // Prefer a station already used by an existing recipe, then the hammer's build
            // pieces, then any loaded station object.
            foreach (Recipe recipe in db.m_recipes)
            {
                // A station taken from an existing recipe is the same object the game already
                // uses. This is why this source is checked first.
                if (recipe?.m_craftingStation != null
                    && MatchesStation(recipe.m_craftingStation, candidates))
                {
                    return recipe.m_craftingStation;
                }
            }

            // Each step of the chain stops at null, so a missing Hammer prefab or build-piece
            // table skips this source instead of throwing.
            PieceTable hammerPieces = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (hammerPieces?.m_pieces != null)
            {
                foreach (GameObject piece in hammerPieces.m_pieces)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    CraftingStation station = piece.GetComponent<CraftingStation>();
                    if (station != null && MatchesStation(station, candidates))
                    {
                        return station;
                    }
                }
            }

            // As the last resort, FindObjectsOfTypeAll also returns inactive objects and assets,
            // not just objects placed in the scene.
            foreach (CraftingStation station in Resources.FindObjectsOfTypeAll<CraftingStation>())
            {
                if (station != null && MatchesStation(station, candidates))
                {
                    return station;
                }
            }

            return null;
        }

        /// <summary>
        /// True when either name of the station equals any candidate, ignoring case. An empty
        /// candidate list always gives false.
        /// </summary>
        private static bool MatchesStation(CraftingStation station, string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (string.Equals(station.name, candidate, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(station.m_name, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Idol prefab, allowed crafting stations, minimum station level, and the
        /// ingredients (name variants in order of preference, amount).
        /// </summary>
        internal sealed class IdolRecipeSpec
        {
            /// <summary>
            /// One spec drives one Idol: the prefab names the item, StationCandidates and
            /// MinStationLevel place the recipe, and Ingredients feeds BuildRequirements.
            /// </summary>
            public readonly string IdolPrefab;       // ObjectDB key for the Idol ItemDrop
            public readonly string[] StationCandidates;
            public readonly int MinStationLevel;
            /// <summary>
            /// Each entry pairs the name variants, tried in order, with the fixed amount required.
            /// </summary>
            public readonly (string[] Variants, int Amount)[] Ingredients;

            public IdolRecipeSpec(string idolPrefab, string[] stationCandidates,
                int minStationLevel, params (string[] Variants, int Amount)[] ingredients)
            {
                IdolPrefab = idolPrefab;
                StationCandidates = stationCandidates;
                MinStationLevel = minStationLevel;
                Ingredients = ingredients;
            }
        }

        /// <summary>
        /// The station list and level together set where each Idol is crafted. For example,
        /// Upgrader2Weapon needs a forge-named station at level 2, while Upgrader5Weapon needs a
        /// black-forge-named station at level 1.
        /// </summary>
        internal static readonly IdolRecipeSpec[] IdolSpecs =
        {
            new IdolRecipeSpec("Upgrader0Weapon", WorkbenchStations, 1,
                (new[] { "Wood" }, 30),
                (new[] { "Flint" }, 20),
                (new[] { "Resin" }, 15)),
            new IdolRecipeSpec("Upgrader0Armor", WorkbenchStations, 1,
                (new[] { "Wood" }, 30),
                (new[] { "LeatherScraps" }, 20),
                (new[] { "DeerHide" }, 10)),
            new IdolRecipeSpec("Upgrader1Weapon", ForgeStations, 1,
                (new[] { "Bronze" }, 20),
                (new[] { "RoundLog" }, 15),
                (new[] { "GreydwarfEye" }, 15)),
            new IdolRecipeSpec("Upgrader1Armor", ForgeStations, 1,
                (new[] { "Bronze" }, 20),
                (new[] { "TrollHide" }, 10),
                (new[] { "GreydwarfEye" }, 15)),
            new IdolRecipeSpec("Upgrader2Weapon", ForgeStations, 2,
                (new[] { "Iron" }, 20),
                (new[] { "ElderBark" }, 15),
                (new[] { "Guck" }, 10)),
            new IdolRecipeSpec("Upgrader2Armor", ForgeStations, 2,
                (new[] { "Iron" }, 20),
                (new[] { "Root" }, 8),
                (new[] { "Bloodbag" }, 15)),
            new IdolRecipeSpec("Upgrader3Weapon", ForgeStations, 3,
                (new[] { "Silver" }, 20),
                (new[] { "WolfFang" }, 12),
                (new[] { "FreezeGland" }, 8)),
            new IdolRecipeSpec("Upgrader3Armor", ForgeStations, 3,
                (new[] { "Silver" }, 20),
                (new[] { "WolfPelt" }, 12),
                (new[] { "Crystal" }, 8)),
            new IdolRecipeSpec("Upgrader4Weapon", ForgeStations, 4,
                (new[] { "BlackMetal" }, 20),
                (new[] { "Needle" }, 15),
                (new[] { "LinenThread" }, 15)),
            new IdolRecipeSpec("Upgrader4Armor", ForgeStations, 4,
                (new[] { "BlackMetal" }, 20),
                (new[] { "LoxPelt" }, 10),
                (new[] { "LinenThread" }, 15)),
            new IdolRecipeSpec("Upgrader5Weapon", BlackForgeStations, 1,
                (new[] { "BlackMarble" }, 30),
                (new[] { "Eitr" }, 15),
                (new[] { "Carapace" }, 15)),
            new IdolRecipeSpec("Upgrader5Armor", BlackForgeStations, 1,
                (new[] { "BlackMarble" }, 30),
                (new[] { "Eitr" }, 15),
                (new[] { "ScaleHide" }, 15)),
            new IdolRecipeSpec("Upgrader6Weapon", BlackForgeStations, 2,
                (new[] { "FlametalNew", "Flametal" }, 20),
                (new[] { "CharredBone" }, 15),
                (new[] { "ProustitePowder" }, 10)),
            new IdolRecipeSpec("Upgrader6Armor", BlackForgeStations, 2,
                (new[] { "FlametalNew", "Flametal" }, 20),
                (new[] { "AskHide" }, 12),
                (new[] { "CelestialFeather" }, 8)),
            new IdolRecipeSpec("Upgrader7Weapon", BlackForgeStations, 3,
                (new[] { "Gold" }, 20),
                (new[] { "Frostwood" }, 20),
                (new[] { "WolfClaw" }, 10)),
            new IdolRecipeSpec("Upgrader7Armor", BlackForgeStations, 3,
                (new[] { "Gold" }, 20),
                (new[] { "MooseHide" }, 12),
                (new[] { "Voidplasm" }, 10)),
        };
    }

    /// <summary>
    /// Both ObjectDB entry points are patched so the Idol changes apply whether the database is
    /// built in Awake or filled by CopyOtherDB. The duplicate check in ConfigureIdolsAndRecipes
    /// makes the second call harmless.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB))]
    internal static class ObjectDBPatches
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(ObjectDB __instance)
        {
            BalancedIdolRefinementPlugin.ConfigureIdolsAndRecipes(__instance);
        }

        [HarmonyPatch("CopyOtherDB")]
        [HarmonyPostfix]
        private static void CopyOtherDBPostfix(ObjectDB __instance)
        {
            BalancedIdolRefinementPlugin.ConfigureIdolsAndRecipes(__instance);
        }
    }

    /// <summary>
    /// Snapshots the item being upgraded at an upgrader station, removes the break
    /// behaviour from vanilla's fail path, and afterwards sets a failed item one quality
    /// level below its original level.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class InventoryGuiDoCraftingPatch
    {
        /// <summary>
        /// Holds the item reference plus copies of its fields from before DoCrafting. The separate
        /// values survive even if DoCrafting changes or removes the referenced item.
        /// </summary>
        internal sealed class RefinementSnapshot
        {
            public ItemDrop.ItemData OriginalItem;
            public int OriginalQuality;
            public float OriginalDurability;
            public Vector2i OriginalGridPos;
            public int OriginalVariant;
            public long OriginalCrafterId;
            public string OriginalCrafterName;
            public Dictionary<string, string> OriginalCustomData;
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix. Leaving it null on any early
        /// return makes the postfix do nothing for ordinary crafting.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, out RefinementSnapshot __state)
        {
            __state = null;
            if (player == null || ___m_craftRecipe == null || ___m_craftUpgradeItem == null)
            {
                return;
            }

            // The station comes from the local player when there is one, otherwise from the player
            // passed to DoCrafting. Only stations flagged m_upgrader take part.
            CraftingStation currentStation = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetCurrentCraftingStation()
                : player.GetCurrentCraftingStation();
            if (currentStation == null || !currentStation.m_upgrader)
            {
                return;
            }

            // Upgrader resources of this recipe never break and refund nothing.
            if (___m_craftRecipe.m_resources != null)
            {
                foreach (Piece.Requirement req in ___m_craftRecipe.m_resources)
                {
                    if (req != null && req.m_upgraderResource)
                    {
                        if (req.m_resItem?.m_itemData?.m_shared != null)
                        {
                            req.m_resItem.m_itemData.m_shared.m_breakChance = 0f;
                            req.m_resItem.m_itemData.m_shared.m_breakReturnIngreientsAmount = 0f;
                        }
                    }
                }
            }

            // The custom data dictionary is copied into a new instance, so later changes to the
            // item's own dictionary do not change the snapshot.
            __state = new RefinementSnapshot
            {
                OriginalItem = ___m_craftUpgradeItem,
                OriginalQuality = ___m_craftUpgradeItem.m_quality,
                OriginalDurability = ___m_craftUpgradeItem.m_durability,
                OriginalGridPos = ___m_craftUpgradeItem.m_gridPos,
                OriginalVariant = ___m_craftUpgradeItem.m_variant,
                OriginalCrafterId = ___m_craftUpgradeItem.m_crafterID,
                OriginalCrafterName = ___m_craftUpgradeItem.m_crafterName,
                OriginalCustomData = ___m_craftUpgradeItem.m_customData != null
                    ? new Dictionary<string, string>(___m_craftUpgradeItem.m_customData)
                    : null,
            };
        }

        /// <summary>
        /// Inside DoCrafting every read of the break chance yields -1 and every read of the
        /// break refund amount yields 0; the failure message key is replaced.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instruction list is changed in place and returned. Inserted instructions shift
            // the indices, which the loop skips over.
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            FieldInfo breakChanceField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_breakChance));
            FieldInfo breakReturnField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_breakReturnIngreientsAmount));

            for (int i = 0; i < list.Count; i++)
            {
                // LoadsField with its default argument matches ldfld but not ldflda, so the
                // inserted Pop always removes a pushed field value, never an address.
                if (breakChanceField != null && list[i].LoadsField(breakChanceField))
                {
                    // Pop drops the field value just loaded and Ldc_R4 pushes a constant float in
                    // its place. The stack height and type stay as DoCrafting expects, and the
                    // field itself is never written.
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Pop));
                    list.Insert(i + 2, new CodeInstruction(OpCodes.Ldc_R4, -1.0f));
                    // Skips the two inserted instructions so the loop does not examine them again.
                    i += 2;
                    continue;
                }
                if (breakReturnField != null && list[i].LoadsField(breakReturnField))
                {
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Pop));
                    list.Insert(i + 2, new CodeInstruction(OpCodes.Ldc_R4, 0.0f));
                    i += 2;
                    continue;
                }
                // Only an ldstr whose operand equals this exact key is changed; other strings stay
                // as they are.
                if (list[i].opcode == OpCodes.Ldstr && Equals(list[i].operand, "$msg_upgrader_failed"))
                {
                    list[i].operand = "$msg_upgrader_fail";
                }
            }

            return list;
        }

        /// <summary>
        /// Runs after DoCrafting and uses the prefix snapshot to decide whether the upgrade failed
        /// and, if so, set the item's level.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance, Player player, RefinementSnapshot __state)
        {
            if (__state == null || player == null)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // The item ends up one level below its original quality, never below 1.
            int expectedLevel = Math.Max(1, __state.OriginalQuality - 1);

            // The item is first looked up at its old grid position, on the assumption that it
            // stays in place.
            ItemDrop.ItemData restoredItem = inventory.GetItemAt(__state.OriginalGridPos.x, __state.OriginalGridPos.y);
            if (restoredItem == null)
            {
                // Look the item up by name, first at the lowered level, then one above the original.
                if (__state.OriginalItem?.m_shared != null)
                {
                    // The lookup by shared name tries the lowered level first, then the level just
                    // above the original. The second lookup finds a successful upgrade, which the
                    // quality check below then leaves alone.
                    restoredItem = inventory.GetItem(__state.OriginalItem.m_shared.m_name, expectedLevel, false)
                        ?? inventory.GetItem(__state.OriginalItem.m_shared.m_name, __state.OriginalQuality + 1, false);
                }
                if (restoredItem == null && __state.OriginalItem != null)
                {
                    // Not in the inventory any more: put the original item back at its old
                    // position at the lowered level and refresh the crafting panel.
                    __state.OriginalItem.m_quality = expectedLevel;
                    // Durability is capped at the item's maximum for the new lower level, so the
                    // old durability cannot exceed what that level allows.
                    __state.OriginalItem.m_durability = Mathf.Min(__state.OriginalDurability, __state.OriginalItem.GetMaxDurability());
                    __state.OriginalItem.m_gridPos = __state.OriginalGridPos;
                    inventory.AddItem(__state.OriginalItem);
                    // The crafting panel is refreshed through reflection so it reflects the
                    // re-added item. If the method is not found, the null check skips the call.
                    AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel")?.Invoke(__instance, new object[] { false });
                    return;
                }
            }

            // Only an item not above the original quality counts as a failed result;
            // a successful upgrade is left untouched.
            if (restoredItem != null && restoredItem.m_quality <= __state.OriginalQuality)
            {
                // Example: original quality 3 and found quality 3 or lower give quality 2. Found
                // quality 4 fails the check and the upgrade is kept.
                restoredItem.m_quality = expectedLevel;
                restoredItem.m_durability = Mathf.Min(__state.OriginalDurability, restoredItem.GetMaxDurability());
                // Variant, crafter and custom data are restored from the snapshot, so the lowered
                // item keeps its appearance and crafter details from before the attempt.
                restoredItem.m_variant = __state.OriginalVariant;
                restoredItem.m_crafterID = __state.OriginalCrafterId;
                restoredItem.m_crafterName = __state.OriginalCrafterName;
                if (__state.OriginalCustomData != null)
                {
                    restoredItem.m_customData = new Dictionary<string, string>(__state.OriginalCustomData);
                }
            }
        }
    }
}
