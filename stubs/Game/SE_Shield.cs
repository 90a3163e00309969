// Stand-in for the game's SE_Shield: a status effect that holds an amount of damage it can absorb.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Shield : StatusEffect
{
	public float m_absorbDamage = 100f;
	public float m_absorbDamagePerSkillLevel;
	public float m_absorbDamageWorldLevel;

	/// <summary>The damage this shield absorbs at the level it was given: base plus the per-skill-level part.</summary>
	public float m_totalAbsorbDamage;

	public override void SetLevel(int itemLevel, float skillLevel)
	{
		base.SetLevel(itemLevel, skillLevel);
		m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
	}

	/// <summary>The description, then the damage it absorbs at its level; every line ends with a line break (as SE_Stats).</summary>
	public override string GetTooltipString()
	{
		float total = m_absorbDamage + m_absorbDamagePerSkillLevel * m_skillLevel;
		return (m_tooltip.Length > 0 ? m_tooltip + "\n" : "") + "$se_shield_damage: <color=orange>" + total.ToString("0") + "</color>\n";
	}
}
