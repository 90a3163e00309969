// Stand-in for the game's Trader: a trader's stock; an item that names a global key is sold only
// once that key is set in the world.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
	[Serializable]
	public class TradeItem
	{
		public ItemDrop m_prefab;
		public int m_stack = 1;
		public int m_price = 100;
		public string m_requiredGlobalKey = "";
	}

	public List<TradeItem> m_items = new();

	/// <summary>The items for sale now: those without a required global key, or whose key is set.</summary>
	public List<TradeItem> GetAvailableItems()
	{
		var available = new List<TradeItem>();
		foreach (TradeItem item in m_items)
		{
			if (string.IsNullOrEmpty(item.m_requiredGlobalKey)
				|| (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
				available.Add(item);
		}
		return available;
	}
}
