// Stand-in for the game's Inventory: a list of items with a size, saved to and loaded from a ZPackage.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
	public string m_name;
	public Sprite m_bkg;
	public int m_width;
	public int m_height;
	public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
	/// <summary>Called after every change of the items.</summary>
	public Action m_onChanged;

	public Inventory(string name, Sprite bkg, int w, int h)
	{
		m_name = name;
		m_bkg = bkg;
		m_width = w;
		m_height = h;
	}

	/// <summary>Adds the item while a slot is free.</summary>
	public bool AddItem(ItemDrop.ItemData item)
	{
		if (item == null || m_inventory.Count >= m_width * m_height)
			return false;
		m_inventory.Add(item);
		m_onChanged?.Invoke();
		return true;
	}

	/// <summary>Adds a stack of amount items of the item prefab; null when the prefab is no item or no slot is free.</summary>
	public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
	{
		ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
		if (drop == null)
			return null;
		ItemDrop.ItemData item = drop.m_itemData.Clone();
		item.m_dropPrefab = prefab;
		item.m_stack = amount;
		return AddItem(item) ? item : null;
	}

	public bool RemoveItem(ItemDrop.ItemData item)
	{
		if (!m_inventory.Remove(item))
			return false;
		m_onChanged?.Invoke();
		return true;
	}

	public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

	public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

	public int NrOfItems() => m_inventory.Count;

	public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

	/// <summary>Writes the item count, then each item's prefab name, stack, quality and equipped flag.</summary>
	public void Save(ZPackage pkg)
	{
		pkg.Write(m_inventory.Count);
		foreach (ItemDrop.ItemData item in m_inventory)
		{
			pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
			pkg.Write(item.m_stack);
			pkg.Write(item.m_quality);
			pkg.Write(item.m_equipped);
		}
	}

	/// <summary>Reads what Save wrote; items whose prefab ObjectDB does not know are left out.</summary>
	public void Load(ZPackage pkg)
	{
		m_inventory.Clear();
		int count = pkg.ReadInt();
		for (int i = 0; i < count; i++)
		{
			string prefabName = pkg.ReadString();
			int stack = pkg.ReadInt();
			int quality = pkg.ReadInt();
			bool equipped = pkg.ReadBool();
			GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
			ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
			if (drop == null)
				continue;
			ItemDrop.ItemData item = drop.m_itemData.Clone();
			item.m_dropPrefab = prefab;
			item.m_stack = stack;
			item.m_quality = quality;
			item.m_equipped = equipped;
			m_inventory.Add(item);
		}
		m_onChanged?.Invoke();
	}
}
