// Stand-in for the game's items and their registries: ItemDrop and its item data, Inventory,
// ZPackage, ObjectDB, ZNetScene, recipes and crafting stations. Plain code, called and patched
// members only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters that is the same in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            // Each character goes into one running hash here, unlike the game's own stable hash,
            // which shares the characters between two running hashes and then combines them; so a
            // name hashes to another number than in the game, and these values agree only with
            // other hashes made here, such as the ZNetScene keys.
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Puts a copy of the item with the given stack on the ground.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Utility = 18 }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_value;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxQuality = 1;
            public float m_armor;
            public float m_equipDuration;
            public bool m_teleportable = true;
            public bool m_questItem;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>The shared weight times the stack, or times the given count.</summary>
        public float GetWeight(int stack)
        {
            return m_shared.m_weight * (stack < 0 ? m_stack : stack);
        }
    }
}

/// <summary>Base64 of a binary stream.</summary>
public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(string base64) : this()
    {
        writer.Write(Convert.FromBase64String(base64));
        stream.Position = 0;
    }
    public void Write(int data) { writer.Write(data); }
    public void Write(string data) { writer.Write(data); }
    public int ReadInt() { return reader.ReadInt32(); }
    public string ReadString() { return reader.ReadString(); }
    public string GetBase64() { return Convert.ToBase64String(stream.ToArray()); }
}

/// <summary>
/// A grid of item stacks. Items are found by their shared name; a quality below 0 matches any
/// quality, and a world-level match asks for at least the current world level.
/// </summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    internal void SetHeight(int height) { m_height = height; Changed(false, false); }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.Where(i => i.m_equipped).ToList(); }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }
    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
            && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }

    /// <summary>Fills free stacks of the same item first, then takes the first empty cell.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData free;
        while (item.m_stack > 0 && (free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null && free != item)
        {
            int n = Math.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack);
            free.m_stack += n;
            item.m_stack -= n;
        }
        bool added = item.m_stack <= 0;
        Vector2i pos = added ? new Vector2i(-1, -1) : FindEmptySlot();
        if (pos.x >= 0)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            added = true;
        }
        Changed(false, false);
        return added;
    }

    /// <summary>The whole stack into an empty cell.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || (at != null && at != item)) return false;
        item.m_gridPos = pos;
        if (!m_inventory.Contains(item)) m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    /// <summary>
    /// Puts amount of the item at x,y, onto the same item or into an empty cell, and takes that
    /// amount off the item's stack.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool silent)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item || (at != null && (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality))) return false;
        if (at == null && amount == item.m_stack && m_inventory.Contains(item))
        {
            // the whole stack moves within this inventory
            item.m_gridPos = new Vector2i(x, y);
            if (!silent) Changed(false, false);
            return true;
        }
        if (at == null)
        {
            at = item.Clone();
            at.m_stack = 0;
            at.m_equipped = false;
            at.m_gridPos = new Vector2i(x, y);
        }
        amount = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
        if (amount <= 0) return false;
        if (at.m_stack == 0) m_inventory.Add(at);
        at.m_stack += amount;
        item.m_stack -= amount;
        if (!silent) Changed(false, false);
        return true;
    }

    /// <summary>A new item made from its ObjectDB prefab; pos (-1, -1) means anywhere.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i pos, bool pickedUp, bool isNew, bool worldLevelBased)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        ItemDrop.ItemData item = FromPrefab(prefab);
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = worldLevelBased ? Game.m_worldLevel : 0;
        return (pos.x >= 0 ? AddItem(item, pos) : AddItem(item)) ? item : null;
    }

    private static ItemDrop.ItemData FromPrefab(GameObject prefab)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        return m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);
    }
    public bool HaveItem(string name, bool matchWorldLevel) { return m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel)); }

    /// <summary>A stack of 0 or less means the item's own stack.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        if (stack <= 0) stack = item.m_stack;
        return HaveEmptySlot() || FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= stack;
    }
    public bool HaveEmptySlot() { return FindEmptySlot().x >= 0; }
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        return m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality
            && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize);
    }
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == worldLevel)
            .Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight(-1);
    }
    /// <summary>The stand-in keeps no order and always tells its listeners.</summary>
    private void Changed(bool sort, bool quiet)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }
    // The stand-ins' own moves of a whole item object between inventories.
    internal void Take(ItemDrop.ItemData item) { if (m_inventory.Remove(item)) Changed(false, false); }
    internal void Put(ItemDrop.ItemData item) { m_inventory.Add(item); Changed(false, false); }
    /// <summary>Moves the item into another inventory; what does not fit there stays here.</summary>
    internal bool MoveTo(Inventory to, ItemDrop.ItemData item)
    {
        bool moved = to.AddItem(item);
        if (moved) Take(item);
        else Changed(false, false);
        return moved;
    }

    /// <summary>Each stack's prefab, stack, position, quality, world level and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        // The item count is written first with no format version ahead of it, unlike the game's
        // own inventory save, which starts with a version number; so this layout fits only this
        // stub's Load.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            foreach (int n in new[] { item.m_stack, item.m_gridPos.x, item.m_gridPos.y, item.m_quality, item.m_worldLevel, item.m_customData.Count })
                pkg.Write(n);
            foreach (KeyValuePair<string, string> kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    /// <summary>Replaces the contents; stacks whose prefab is unknown are left out, none is put on.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            int stack = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) data[pkg.ReadString()] = pkg.ReadString();
            if (prefab == null) continue;
            ItemDrop.ItemData item = FromPrefab(prefab);
            item.m_stack = stack;
            item.m_gridPos = new Vector2i(x, y);
            item.m_quality = quality;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        Changed(false, false);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake() { instance = this; UpdateRegisters(); }
    private void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByName[item.name] = item;
    }
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }
    public GameObject GetItemPrefab(string name) { return m_itemByName.TryGetValue(name, out GameObject item) ? item : null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    private void OnDestroy() { }
    public GameObject GetPrefab(string name) { return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject p) ? p : null; }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
