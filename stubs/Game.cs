/*
 * Stand-in for the game's types that the add-on touches, doing plainly what the game must for its
 * jobs. Patched methods are not inlined, so a patch reaches every caller.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop
{
    // Items lying in the world beside the player.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData;

    public class ItemData
    {
        public string m_name = "";
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public class Inventory
{
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }

    // The game's hotbar is the first 8 cells of row 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetHotbar(bool includeEmpty)
    {
        var list = new List<ItemDrop.ItemData>();
        for (int x = 0; x < 8; x++)
            if (includeEmpty || GetItemAt(x, 0) != null) list.Add(GetItemAt(x, 0));
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_name);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // An item whose cell lies outside the width goes to the first free cell, or is lost.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var item = new ItemDrop.ItemData { m_name = pkg.ReadString(), m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()) };
            for (int d = pkg.ReadInt(); d > 0; d--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (item.m_gridPos.x >= m_width || item.m_gridPos.y >= m_height) item.m_gridPos = FirstFree();
            if (item.m_gridPos.x >= 0) m_inventory.Add(item);
        }
    }

    Vector2i FirstFree()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory; }

    public void DropItem(Inventory inventory, ItemDrop.ItemData item)
    {
        inventory.m_inventory.Remove(item);
        ItemDrop.s_instances.Add(new ItemDrop { m_itemData = item });
    }

    // Drops every item whose cell lies outside the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (var item in m_inventory.m_inventory.ToArray())
            if (item.m_gridPos.x >= m_inventory.m_width || item.m_gridPos.y >= m_inventory.m_height) DropItem(m_inventory, item);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Set while a menu, the chat or the console holds the keys.
    public static bool m_menuOpen;

    public void Awake() { m_inventory = new Inventory(8, 4); }

    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { m_localPlayer = this; }

    public bool TakeInput() { return !m_menuOpen; }

    // Slot is 1-based: the item of row-0 cell slot-1 is equipped, or put away again.
    public void UseHotbarItem(int slot)
    {
        var item = m_inventory.GetItemAt(slot - 1, 0);
        if (item != null) item.m_equipped = !item.m_equipped;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg) { m_inventory.Save(pkg); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        DropInvalidItems();
    }

    // The player dies: a grave takes the items in their cells.
    public TombStone CreateTombStone()
    {
        var go = new GameObject("Player_tombstone");
        go.AddComponent<ZNetView>();
        var container = go.AddComponent<Container>();
        var stone = go.AddComponent<TombStone>();
        container.m_inventory.m_inventory.AddRange(m_inventory.m_inventory);
        m_inventory.m_inventory.Clear();
        stone.Setup(gameObject.name, 1);
        container.Save();
        return stone;
    }
}

public class HotkeyBar
{
    public List<ElementData> m_elements = new List<ElementData>();

    public class ElementData
    {
        public GameObject m_go;
    }

    // One element per row-0 cell of the player's width.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        int width = player.GetInventory().GetWidth();
        if (m_elements.Count == width) return;
        m_elements.Clear();
        for (int i = 0; i < width; i++) m_elements.Add(new ElementData { m_go = InventoryGrid.Element(i) });
    }
}

public class InventoryGrid
{
    public Inventory m_inventory;
    public List<GameObject> m_elements = new List<GameObject>();
    public float m_elementSpace = 70f;

    // A cell with its "binding" label; the game labels the first 8.
    internal static GameObject Element(int index)
    {
        var go = new GameObject("element");
        var binding = new GameObject("binding");
        binding.transform.SetParent(go.transform);
        binding.AddComponent<TMP_Text>().text = index < 8 ? (index + 1).ToString() : "";
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int cells = m_inventory.GetWidth() * m_inventory.GetHeight();
        if (m_elements.Count == cells) return;
        m_elements.Clear();
        for (int i = 0; i < cells; i++) m_elements.Add(Element(i));
    }
}

public class InventoryGui
{
    // The container panel, sized for 8 columns.
    public RectTransform m_container = new RectTransform { sizeDelta = new Vector2(570f, 340f) };
    public InventoryGrid m_containerGrid = new InventoryGrid();
    public Container m_currentContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player) { }
}

public class Container : MonoBehaviour
{
    public int m_width = 8, m_height = 4;
    public Inventory m_inventory;
    public ZNetView m_nview;
    // The data revision last read; -1 before the first Load.
    public int m_lastRevision = -1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
    }

    // Reads the stored items when the object's data changed since the last read.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        m_inventory.Load(new ZPackage(zdo.m_items));
    }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var zdo = m_nview.GetZDO();
        zdo.m_items = pkg.GetArray();
        m_lastRevision = ++zdo.DataRevision;
    }

    // The object as the world loads it again: the prefab's inventory, then its stored items.
    public void Respawn()
    {
        m_inventory = new Inventory(m_width, m_height);
        m_lastRevision = -1;
        Load();
    }
}

public class TombStone : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID) { }
}
