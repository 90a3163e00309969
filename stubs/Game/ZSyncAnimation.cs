// Stand-in for the game's ZSyncAnimation: a character's animator, reduced to its playback speed.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
	/// <summary>The animator's playback speed (1 is normal).</summary>
	public float m_speed = 1f;

	public void SetSpeed(float speed)
	{
		m_speed = speed;
	}
}
