// Stand-in for the game's EnvMan: the time of day. Plain: the fraction of the day is a field the
// host sets (0 midnight, 0.5 noon).
using UnityEngine;

public class EnvMan : MonoBehaviour
{
	private static EnvMan s_instance;

	public static EnvMan instance => s_instance;

	public float m_dayFraction = 0.5f;

	private void Awake() => s_instance = this;

	private void OnDestroy()
	{
		if (s_instance == this) s_instance = null;
	}

	public float GetDayFraction() => m_dayFraction;
}
