// Stand-in for the game's Skills: a player's level in each skill, read from a dictionary.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
	public enum SkillType
	{
		None = 0,
		ElementalMagic = 9,
		BloodMagic = 10,
		All = 999,
	}

	public Player m_player;
	/// <summary>The level of each skill; a skill not listed is at level 0.</summary>
	public Dictionary<SkillType, float> m_skillLevels = new Dictionary<SkillType, float>();

	private void Awake()
	{
		// A copy made by Instantiate keeps its own levels.
		m_skillLevels = new Dictionary<SkillType, float>(m_skillLevels);
		m_player = GetComponent<Player>();
	}

	public float GetSkillLevel(SkillType skillType)
	{
		return m_skillLevels.TryGetValue(skillType, out float level) ? level : 0f;
	}
}
