// Stand-in for the game's Hud: the health and stamina bars, reduced to counting their flashes.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Hud : MonoBehaviour
{
	public static Hud instance;

	/// <summary>How often the health bar flashed (an action refused for lack of health).</summary>
	public int m_healthFlashCount;
	/// <summary>How often the stamina bar flashed empty (an action refused for lack of stamina).</summary>
	public int m_staminaFlashCount;

	private void Awake()
	{
		instance = this;
	}

	private void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	public void FlashHealthBar()
	{
		m_healthFlashCount++;
	}

	public void StaminaBarEmptyFlash()
	{
		m_staminaFlashCount++;
	}
}
