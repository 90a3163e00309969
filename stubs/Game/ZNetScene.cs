// Stand-in for the game's ZNetScene: the prefabs that can be spawned by name, and the live networked
// objects. Awake fills it with the game's own prefabs (GameContent). The mod library replacements
// learn that it filled through the Filled event, raised at the end of Awake (before any Harmony
// postfix of it).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance { get; private set; }

	/// <summary>Raised when a ZNetScene has filled itself (end of Awake).</summary>
	public static event Action<ZNetScene> Filled;

	public List<GameObject> m_prefabs = new();

	private void Awake()
	{
		instance = this;
		foreach (GameObject prefab in GameContent.Prefabs)
			if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
		Filled?.Invoke(this);
	}

	private void OnDestroy()
	{
		if (instance == this) instance = null;
	}

	/// <summary>The prefab of that name, or null.</summary>
	public GameObject GetPrefab(string name)
		=> m_prefabs.FirstOrDefault(p => p != null && p.name == name);

	/// <summary>The live object whose network view holds the ZDO of that id, or null.</summary>
	public GameObject FindInstance(ZDOID id)
	{
		ZNetView view = ZNetView.FindLoaded(id);
		return view != null ? view.gameObject : null;
	}

	/// <summary>Removes a networked object from the world: its ZDO too when it has a network view.</summary>
	public void Destroy(GameObject go)
	{
		ZNetView view = go.GetComponent<ZNetView>();
		if (view != null) view.Destroy();
		else UnityEngine.Object.Destroy(go);
	}
}
