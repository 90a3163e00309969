// Stand-in for the game's ZoneSystem: the world's zone loop and its global keys (world progress
// flags, set by the host). Plain: Update runs each frame (mods hook it); the ground and biomes are
// answered by WorldGenerator, Heightmap and WaterVolume settings.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
	private static ZoneSystem s_instance;

	public static ZoneSystem instance => s_instance;

	public readonly HashSet<string> m_globalKeys = new();

	private void Awake() => s_instance = this;

	private void OnDestroy()
	{
		if (s_instance == this) s_instance = null;
	}

	public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

	/// <summary>The game loads zones around the players here; the stand-in has nothing to load.</summary>
	public void Update()
	{
	}
}
