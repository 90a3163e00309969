// Stand-in for the game's CharacterDrop: a creature's drop list, rolled when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
	[Serializable]
	public class Drop
	{
		public GameObject m_prefab;
		public int m_amountMin = 1;
		public int m_amountMax = 1;
		/// <summary>0..1; 1 always drops.</summary>
		public float m_chance = 1f;
	}

	public List<Drop> m_drops = new();

	/// <summary>Rolls each drop (UnityEngine.Random, seedable) and answers the prefabs that drop with their amounts.</summary>
	public List<KeyValuePair<GameObject, int>> GenerateDropList()
	{
		var result = new List<KeyValuePair<GameObject, int>>();
		foreach (Drop drop in m_drops)
		{
			if (drop.m_prefab == null) continue;
			if (drop.m_chance < 1f && UnityEngine.Random.value >= drop.m_chance) continue;
			int amount = UnityEngine.Random.Range(drop.m_amountMin, Math.Max(drop.m_amountMin, drop.m_amountMax) + 1);
			if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
		}
		return result;
	}
}
