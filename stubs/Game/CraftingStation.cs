// Stand-in for the game's CraftingStation: its name and level; the level is 1 plus the extensions
// connected to it (the host or a test adds them to m_attachedExtensions).
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
	public string m_name = "";
	public List<GameObject> m_attachedExtensions = new();

	public int GetLevel(bool checkExtensions = true)
	{
		return 1 + GetExtentionCount(checkExtensions);
	}

	/// <summary>With checkExtensions the list first drops extensions that no longer exist.</summary>
	public int GetExtentionCount(bool checkExtensions = true)
	{
		if (checkExtensions) m_attachedExtensions.RemoveAll(e => e == null);
		return m_attachedExtensions.Count;
	}
}
