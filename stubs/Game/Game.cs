// Stand-in for the game's Game: the world's difficulty level, a setting the host sets.
using UnityEngine;

public class Game : MonoBehaviour
{
	public static int m_worldLevel;
}
