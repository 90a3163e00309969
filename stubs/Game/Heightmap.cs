// Stand-in for the game's Heightmap: a square piece of terrain around its position. Plain: its
// biome, ocean depth and lava amount are fields the host sets; FindHeightmap/FindBiome answer from
// the loaded heightmap whose square holds the point.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
	[Flags]
	public enum Biome
	{
		None = 0,
		Swamp = 1,
		Mountain = 2,
		BlackForest = 4,
		Plains = 8,
		AshLands = 16,
		Mistlands = 32,
	}

	private static readonly List<Heightmap> s_heightmaps = new();

	/// <summary>Side of the square (metres), centred on the transform.</summary>
	public float m_size = 64f;
	public Biome m_biome;
	/// <summary>Water depth over the ground here; over 0.5 counts as ocean floor.</summary>
	public float m_oceanDepth;
	/// <summary>Lava amount 0..1 over the whole square.</summary>
	public float m_lava;

	private void Awake() => s_heightmaps.Add(this);
	private void OnDestroy() => s_heightmaps.Remove(this);

	public static Heightmap FindHeightmap(Vector3 point)
	{
		foreach (Heightmap hm in s_heightmaps)
		{
			if (hm == null) continue;
			Vector3 c = hm.transform.position;
			float half = hm.m_size * 0.5f;
			if (Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half) return hm;
		}
		return null;
	}

	public static Biome FindBiome(Vector3 point)
	{
		Heightmap hm = FindHeightmap(point);
		return hm != null ? hm.m_biome : Biome.None;
	}

	public float GetOceanDepth(Vector3 worldPos) => m_oceanDepth;
	public bool IsLava(Vector3 worldPos, float lavaValue) => m_lava > lavaValue;
}
