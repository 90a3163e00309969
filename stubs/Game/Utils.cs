// Stand-in for the game's Utils: the prefab name of an instance.
using UnityEngine;

public static class Utils
{
	/// <summary>The name without the instance suffix: "Box(Clone)" and "Box (1)" give "Box".</summary>
	public static string GetPrefabName(string name)
	{
		if (name == null) return "";
		int cut = name.IndexOf('(');
		return (cut >= 0 ? name.Substring(0, cut) : name).TrimEnd();
	}

	public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
}
