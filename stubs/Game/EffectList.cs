// Stand-in for the game's EffectList: effect prefabs made together at a place.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
	public GameObject[] m_effectPrefabs = new GameObject[0];

	/// <summary>Makes each effect prefab at the position (under the parent when one is given).</summary>
	public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale)
	{
		var made = new List<GameObject>();
		foreach (GameObject prefab in m_effectPrefabs)
		{
			if (prefab == null) continue;
			GameObject go = Object.Instantiate(prefab, basePos, baseRot);
			if (baseParent != null) go.transform.SetParent(baseParent);
			made.Add(go);
		}
		return made.ToArray();
	}
}
