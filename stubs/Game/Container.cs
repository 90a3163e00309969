// Stand-in for the game's Container: a chest-like object with an inventory kept in its ZDO. Awake
// makes the inventory (m_width x m_height); the first owner fills it once from m_defaultItems
// (AddDefaultItems), later wakes load it from the ZDO. Every change of the inventory is saved to
// the ZDO ("items"); an open container is marked in use ("InUse").
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
	public string m_name = "Container";
	public int m_width = 3;
	public int m_height = 2;
	public bool m_autoDestroyEmpty;
	public DropTable m_defaultItems = new();
	/// <summary>The view whose ZDO holds the items, when it is not on this object.</summary>
	public ZNetView m_rootObjectOverride;

	private ZNetView m_nview;
	private Inventory m_inventory;
	private bool m_loading;

	public void Awake()
	{
		m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
		m_inventory = new Inventory(m_name, null, m_width, m_height);
		m_inventory.m_onChanged += OnContainerChanged;
		if (m_nview == null || !m_nview.IsValid()) return;
		ZDO zdo = m_nview.GetZDO();
		if (m_nview.IsOwner() && !zdo.GetBool(ZDOVars.s_addedDefaultItems))
		{
			AddDefaultItems();
			zdo.Set(ZDOVars.s_addedDefaultItems, true);
			Save();
		}
		else
		{
			Load();
		}
	}

	/// <summary>Puts the items rolled from m_defaultItems into the inventory, one stack per run of the
	/// same item in the drop list.</summary>
	public void AddDefaultItems()
	{
		List<GameObject> drops = m_defaultItems.GetDropList();
		for (int i = 0; i < drops.Count;)
		{
			int run = 1;
			while (i + run < drops.Count && drops[i + run] == drops[i]) run++;
			m_inventory.AddItem(drops[i], run);
			i += run;
		}
	}

	public Inventory GetInventory() => m_inventory;

	public void SetInUse(bool inUse)
	{
		if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
	}

	/// <summary>Writes the inventory into the ZDO.</summary>
	public void Save()
	{
		if (m_nview == null || !m_nview.IsValid()) return;
		var pkg = new ZPackage();
		m_inventory.Save(pkg);
		m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
	}

	private void Load()
	{
		byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
		if (data == null) return;
		m_loading = true;
		m_inventory.Load(new ZPackage(data));
		m_loading = false;
	}

	private void OnContainerChanged()
	{
		if (!m_loading) Save();
	}
}
