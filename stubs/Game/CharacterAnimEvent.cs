// Stand-in for the game's CharacterAnimEvent: the animation events of a character, reduced to the
// hit freeze (a short pause of the animation when a hit lands).
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
	/// <summary>Seconds of freeze left.</summary>
	public float m_pauseTimer;

	public void FreezeFrame(float delay)
	{
		m_pauseTimer = delay;
	}

	private void FixedUpdate()
	{
		UpdateFreezeFrame(Time.fixedDeltaTime);
	}

	public void UpdateFreezeFrame(float dt)
	{
		if (m_pauseTimer > 0f)
			m_pauseTimer = Mathf.Max(0f, m_pauseTimer - dt);
	}
}
