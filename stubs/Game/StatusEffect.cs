// Stand-in for the game's StatusEffect: a named effect with a time to live, owned by a character's SEMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
	public string m_name = "";
	public string m_tooltip = "";
	public Sprite m_icon;
	/// <summary>Seconds the effect lasts; 0 or less lasts until removed.</summary>
	public float m_ttl;

	public Character m_character;
	/// <summary>Seconds since the effect was added or its time last reset.</summary>
	public float m_time;
	public int m_itemLevel;
	public float m_skillLevel;

	public int NameHash() => name.GetStableHashCode();

	/// <summary>A copy for one character; the name, and so the name hash, stays the same.</summary>
	public StatusEffect Clone()
	{
		var copy = (StatusEffect)MemberwiseClone();
		copy.name = name;
		return copy;
	}

	public virtual void Setup(Character character)
	{
		m_character = character;
		m_time = 0f;
	}

	public virtual void SetLevel(int itemLevel, float skillLevel)
	{
		m_itemLevel = itemLevel;
		m_skillLevel = skillLevel;
	}

	public virtual void UpdateStatusEffect(float dt)
	{
		m_time += dt;
	}

	public void ResetTime()
	{
		m_time = 0f;
	}

	public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

	public virtual string GetTooltipString()
	{
		return m_tooltip;
	}

	/// <summary>The text on the effect's icon: the whole seconds left, or nothing without a time to live.</summary>
	public virtual string GetIconText()
	{
		if (m_ttl <= 0f)
			return "";
		return Mathf.CeilToInt(Mathf.Max(0f, m_ttl - m_time)) + "s";
	}
}
