// Stand-in for the game's characters: Character, Humanoid with its inventory and utility slot,
// and Player with its keys, known stations, recipes, saving and tombstone. Plain code, called
// and patched members only.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool IsDead() { return m_health <= 0f; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData m_utilityItem;

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>The utility slot (item type 18) holds one item: the one before is taken off.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item == null) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            if (m_utilityItem != null) UnequipItem(m_utilityItem, triggerEquipEffects);
            m_utilityItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item == null) return;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }

    /// <summary>Puts amount of the stack on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (item.m_equipped) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public readonly Dictionary<string, string> m_uniqueKeys = new Dictionary<string, string>();
    public readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public bool m_teleporting;

    private void Update() { }

    public bool IsTeleporting() { return m_teleporting; }
    public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine("[" + type + "] " + msg); }
    public bool TryGetUniqueKeyValue(string key, out string value) { return m_uniqueKeys.TryGetValue(key, out value); }
    public void SetInventorySize(int rows) { m_inventory.SetHeight(rows); }
    public void Save(ZPackage pkg) { m_inventory.Save(pkg); }

    /// <summary>Whether the player knows the station at that level or higher.</summary>
    public bool KnowStationLevel(string name, int level)
    {
        return m_knownStations.TryGetValue(name, out int known) && known >= level;
    }

    /// <summary>
    /// Discovering asks only whether the player has met each resource; crafting asks whether the
    /// inventory holds each amount.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? !m_inventory.HaveItem(name, false) : m_inventory.CountItems(name, -1, false) < req.m_amount * amount)
                return false;
        }
        return true;
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.AddRange(ObjectDB.instance.m_recipes.Where(r => r.m_enabled));
    }

    /// <summary>Moves the whole inventory into a tombstone container where the player stands.</summary>
    public GameObject CreateTombStone()
    {
        var tomb = new GameObject("Player_tombstone");
        tomb.SetActive(false);
        var container = tomb.AddComponent<Container>();
        container.m_width = m_inventory.GetWidth();
        container.m_height = m_inventory.GetHeight();
        tomb.SetActive(true);
        tomb.transform.position = transform.position;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (item.m_equipped) UnequipItem(item, false);
            m_inventory.Take(item);
            container.GetInventory().Put(item);
        }
        return tomb;
    }
}
