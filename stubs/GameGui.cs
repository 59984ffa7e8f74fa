// Stand-in for the game's inventory GUI and containers: InventoryGui, InventoryGrid,
// InventoryElement, Container, EffectList and Utils. Plain code, called and patched members only;
// nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class Utils
{
    public static Camera GetMainCamera() { return Camera.main; }
}

public class EffectList
{
    public GameObject[] m_prefabs = new GameObject[0];
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        return m_prefabs.Select(p => Object.Instantiate(p, basePos, baseRot)).ToArray();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_owned;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_owned = true;
    }
    public Inventory GetInventory() { return m_inventory; }
    /// <summary>Only a container that woke in the world has an owner.</summary>
    public bool IsOwner() { return m_owned; }
    public void SetInUse(bool inUse) { m_inUse = inUse; }
    public bool IsInUse() { return m_inUse; }

    /// <summary>Moves the local player's stacks of items the container already holds into it.</summary>
    public void StackAll()
    {
        Inventory from = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
            if (m_inventory.HaveItem(item.m_shared.m_name, false)) from.MoveTo(m_inventory, item);
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public float m_elementSpace = 70f;
    public RectTransform m_gridRoot;
    internal Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>One element per cell, row by row, each showing its stack's icon.</summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int i = 0; i < w * h; i++)
            {
                var element = new GameObject("element", typeof(RectTransform));
                element.transform.SetParent(m_gridRoot, false);
                ((RectTransform)element.transform).anchoredPosition = new Vector2(i % w * m_elementSpace, -(i / w) * m_elementSpace);
                var icon = new GameObject("icon", typeof(RectTransform));
                icon.transform.SetParent(element.transform, false);
                InventoryElement e = element.AddComponent<InventoryElement>();
                e.m_icon = icon.AddComponent<Image>();
                m_elements.Add(e);
            }
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(i % w, i / w);
            Image icon = m_elements[i].m_icon;
            icon.enabled = item != null;
            icon.sprite = item != null ? item.m_shared.m_icons.FirstOrDefault() : null;
            icon.color = Color.white;
        }
    }

    /// <summary>
    /// A drag onto a cell: into an empty cell, part of a stack, or onto the same item with room, the
    /// amount goes through the amount-taking add; a whole stack onto another, the two trade places.
    /// </summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at == null || amount < item.m_stack || (at.m_shared.m_name == item.m_shared.m_name && at.m_stack < at.m_shared.m_maxStackSize))
        {
            if (!m_inventory.AddItem(item, amount, pos.x, pos.y, false)) return false;
            if (item.m_stack <= 0) fromInventory.Take(item);
            return true;
        }
        Vector2i back = item.m_gridPos;
        fromInventory.Take(item);
        m_inventory.Take(at);
        if (m_inventory.AddItem(item, pos) && fromInventory.AddItem(at, back)) return true;
        m_inventory.Take(item);
        item.m_gridPos = back;
        fromInventory.Put(item);
        at.m_gridPos = pos;
        m_inventory.Put(at);
        return false;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid ContainerGrid;
    public EffectList m_moveItemEffects = new EffectList();
    // Set by dragging and by picking a recipe, which the stand-in leaves out; read by reflection.
#pragma warning disable CS0169, CS0649
    private GameObject m_dragGo;
    private Recipe m_craftRecipe;
#pragma warning restore CS0169, CS0649
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show(Container container, int activeGroup)
    {
        m_visible = true;
        if (container == null || container == m_currentContainer) return;
        CloseContainer();
        m_currentContainer = container;
        container.SetInUse(true);
    }
    public void Hide()
    {
        m_visible = false;
        CloseContainer();
    }
    private void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        UpdateContainer(player);
        m_playerGrid.m_inventory = player.GetInventory();
        m_playerGrid.UpdateGui(player, null);
        if (m_currentContainer != null) ContainerGrid.UpdateGui(player, null);
    }

    /// <summary>A container the player does not own is closed; otherwise its grid shows it.</summary>
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (!m_currentContainer.IsOwner()) CloseContainer();
        else ContainerGrid.m_inventory = m_currentContainer.GetInventory();
    }

    /// <summary>Crafts the selected recipe when the player has what it takes.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || !player.HaveRequirements(recipe, false, 1, 1)) return;
        Inventory inv = player.GetInventory();
        foreach (Piece.Requirement req in recipe.m_resources)
            inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount, -1, false);
        inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, true, true);
    }

    /// <summary>
    /// A move-click moves the stack between the player's inventory and the open container's, or
    /// drops it on the ground when none is open.
    /// </summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (mod != InventoryGrid.Modifier.Move || item == null || player == null) return;
        Inventory from = grid.GetInventory();
        if (m_currentContainer == null)
        {
            if (player.DropItem(from, item, item.m_stack)) m_moveItemEffects.Create(transform.position, Quaternion.identity);
            return;
        }
        Inventory to = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
        if (from.MoveTo(to, item)) m_moveItemEffects.Create(transform.position, Quaternion.identity);
    }
}
