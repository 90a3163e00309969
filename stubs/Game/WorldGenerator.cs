// Stand-in for the game's WorldGenerator: what the world's generator says about a point. Plain: the
// host makes one (WorldGenerator.instance = new WorldGenerator { ... }) and its fields are the
// answer everywhere: one ground height, one biome, one lava amount.
using UnityEngine;

public class WorldGenerator
{
	public static WorldGenerator instance;

	public float m_height;
	public Heightmap.Biome m_biome;
	/// <summary>Lava amount 0..1, given as the alpha of the mask colour.</summary>
	public float m_lava;

	public Heightmap.Biome GetBiome(Vector3 point) => m_biome;

	public float GetHeight(float wx, float wy, out Color mask)
	{
		mask = new Color(0f, 0f, 0f, m_lava);
		return m_height;
	}

	public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration, bool shapeOnly)
	{
		mask = new Color(0f, 0f, 0f, m_lava);
		return m_height;
	}
}
