// Stand-in for the game's WaterVolume: a body of water (with its collider on the same object).
// Plain: the surface height is a field the host sets; every live volume is in Instances.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
	public static readonly List<WaterVolume> Instances = new();

	/// <summary>World height of the water surface.</summary>
	public float m_surfaceHeight;

	private void Awake() => Instances.Add(this);
	private void OnDestroy() => Instances.Remove(this);

	public float GetWaterSurface(Vector3 point, float waveFactor) => m_surfaceHeight;
}
