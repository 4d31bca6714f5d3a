// Stand-ins for the game's types that the plugin uses, under the names it uses, with only the
// members it reads, writes or patches, and what a host needs to build a database, place a player
// and press craft. The game itself is not on these machines.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability;
        public Vector2i m_gridPos;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>The shared maximum plus the per-level durability for each level above 1.</summary>
        public float GetMaxDurability() => m_shared.m_maxDurability + System.Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public class SharedData
        {
            public string m_name = "";
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
            public float m_breakReturnIngreientsAmount;
            public PieceTable m_buildPieces;
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public bool m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // The patched methods are kept from inlining so that callers always reach Harmony's patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // The game builds its lookups here; the stand-in looks items up by name and has none.
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Keeps the item's m_gridPos.</summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    /// <summary>Finds an item by its shared name; a quality below 0 matches any. The stand-in has no prefab names.</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.Find(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality));
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory();
    private CraftingStation m_currentStation;

    /// <summary>The last message shown to the player.</summary>
    public string m_lastMessage;

    public Inventory GetInventory() => m_inventory;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public void Message(string text)
    {
        m_lastMessage = text;
    }
}

public class InventoryGui : MonoBehaviour
{
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;

    /// <summary>Presses craft: upgrades the item with the recipe for the local player.</summary>
    public void PressCraft(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
        DoCrafting(Player.m_localPlayer);
    }

    private void UpdateCraftingPanel(bool focusView)
    {
        // The panel is drawn by the game's UI, which the stand-in does not have.
    }

    /// <summary>
    /// The upgrade attempt: the chances come from the recipe's upgrader resource. A success raises
    /// the item one level; a failure may break it, handing back part of each ingredient.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        ItemDrop.ItemData.SharedData upgrader = null;
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
        {
            if (req.m_upgraderResource)
            {
                upgrader = req.m_resItem.m_itemData.m_shared;
            }
        }

        if (upgrader == null || Random.value < upgrader.m_upgradeChance)
        {
            m_craftUpgradeItem.m_quality++;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            return;
        }

        if (Random.value < upgrader.m_breakChance)
        {
            Inventory inventory = player.GetInventory();
            inventory.RemoveItem(m_craftUpgradeItem);
            foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            {
                int returned = (int)(req.m_amount * upgrader.m_breakReturnIngreientsAmount);
                if (returned > 0)
                {
                    inventory.AddItem(new ItemDrop.ItemData { m_shared = req.m_resItem.m_itemData.m_shared, m_stack = returned });
                }
            }
        }
        player.Message("$msg_upgrader_failed");
    }
}
