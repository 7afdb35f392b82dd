// Stand-in for the game's player inventory: stacks of items, counted and removed by the item's name and added
// from an item prefab (stacks up to the item's max stack size; no grid or weight limit).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    /// <summary>
    /// Quality and world level are ignored here, unlike the game's inventory, which can filter by
    /// them.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    }

    /// <summary>
    /// Ignores stack and free space; the game refuses items that do not fit.
    /// </summary>
    public bool CanAddItem(GameObject prefab, int stack = -1) { return prefab != null && prefab.GetComponent<ItemDrop>() != null; }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var shared = drop.m_itemData.m_shared;
        int max = Math.Max(1, shared.m_maxStackSize);
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == shared.m_name))
        {
            int add = Math.Min(amount, max - item.m_stack);
            if (add > 0) { item.m_stack += add; amount -= add; }
        }
        for (; amount > 0; amount -= Math.Min(amount, max))
            m_inventory.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = Math.Min(amount, max) });
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
    }
}
