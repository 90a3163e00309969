// Stand-in for the game's SE_Stats: a status effect that changes a few of the character's numbers,
// listed under its description in the tooltip.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class SE_Stats : StatusEffect
{
	public float m_healthRegenMultiplier = 1f;
	public float m_staminaRegenMultiplier = 1f;
	public float m_eitrRegenMultiplier = 1f;
	public float m_addMaxCarryWeight;

	/// <summary>
	/// The description, then one "$token: value" row for each number that differs from its default;
	/// every line ends with a line break.
	/// </summary>
	public override string GetTooltipString()
	{
		var sb = new StringBuilder();
		if (m_tooltip.Length > 0)
			sb.Append(m_tooltip + "\n");
		if (m_healthRegenMultiplier != 1f)
			sb.Append("$se_healthregen: <color=orange>" + Percent(m_healthRegenMultiplier) + "</color>\n");
		if (m_staminaRegenMultiplier != 1f)
			sb.Append("$se_staminaregen: <color=orange>" + Percent(m_staminaRegenMultiplier) + "</color>\n");
		if (m_eitrRegenMultiplier != 1f)
			sb.Append("$se_eitrregen: <color=orange>" + Percent(m_eitrRegenMultiplier) + "</color>\n");
		if (m_addMaxCarryWeight != 0f)
			sb.Append("$se_max_carryweight: <color=orange>" + m_addMaxCarryWeight.ToString("+0;-0") + "</color>\n");
		return sb.ToString();
	}

	private static string Percent(float multiplier) => ((multiplier - 1f) * 100f).ToString("+0;-0") + "%";
}
