// Stand-in for the game's DropTable: the weighted loot list of a container (Container.m_defaultItems).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class DropTable
{
	[Serializable]
	public struct DropData
	{
		public GameObject m_item;
		public int m_stackMin;
		public int m_stackMax;
		public float m_weight;
		public bool m_dontScale;
	}

	public List<DropData> m_drops = new();
	public int m_dropMin = 1;
	public int m_dropMax = 1;
	public bool m_oneOfEach;

	/// <summary>Picks m_dropMin..m_dropMax entries by weight; each gives its item once per unit of a stack rolled in m_stackMin..m_stackMax.</summary>
	public List<GameObject> GetDropList()
	{
		var result = new List<GameObject>();
		var pool = m_drops.Where(d => d.m_item != null).ToList();
		int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
		for (int i = 0; i < picks && pool.Count > 0; i++)
		{
			float roll = UnityEngine.Random.Range(0f, pool.Sum(d => d.m_weight));
			DropData pick = pool[pool.Count - 1];
			foreach (DropData d in pool)
			{
				if (roll < d.m_weight) { pick = d; break; }
				roll -= d.m_weight;
			}
			int stack = UnityEngine.Random.Range(Math.Max(1, pick.m_stackMin), Math.Max(1, pick.m_stackMax) + 1);
			for (int s = 0; s < stack; s++) result.Add(pick.m_item);
			if (m_oneOfEach) pool.Remove(pick);
		}
		return result;
	}
}
