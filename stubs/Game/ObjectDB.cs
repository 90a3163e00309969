// Stand-in for the game's ObjectDB: the item, recipe and status-effect database. Awake fills it
// with the game's own items (GameContent). The mod library replacements learn that it filled
// through the Filled event, raised at the end of Awake and CopyOtherDB: inside the method, so
// before any Harmony postfix of it (as the real libraries' own patches run before the plug-in's).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance { get; private set; }

	/// <summary>Raised when an ObjectDB has filled itself (end of Awake and of CopyOtherDB).</summary>
	public static event Action<ObjectDB> Filled;

	public List<GameObject> m_items = new();
	public List<Recipe> m_recipes = new();
	public List<StatusEffect> m_StatusEffects = new();

	public void Awake()
	{
		instance = this;
		foreach (GameObject item in GameContent.Items)
			if (!m_items.Contains(item)) m_items.Add(item);
		Filled?.Invoke(this);
	}

	private void OnDestroy()
	{
		if (instance == this) instance = null;
	}

	/// <summary>Takes the items, recipes and status effects of another database.</summary>
	public void CopyOtherDB(ObjectDB other)
	{
		m_items = new List<GameObject>(other.m_items);
		m_recipes = new List<Recipe>(other.m_recipes);
		m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
		Filled?.Invoke(this);
	}

	/// <summary>The item prefab of that prefab name, or null.</summary>
	public GameObject GetItemPrefab(string name)
		=> m_items.FirstOrDefault(i => i != null && i.name == name);

	public StatusEffect GetStatusEffect(int nameHash)
		=> m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}
