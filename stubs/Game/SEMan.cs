// Stand-in for the game's SEMan: the list of status effects on one character.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
	public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

	public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
	private Character m_character;

	public SEMan(Character character)
	{
		m_character = character;
	}

	/// <summary>
	/// Adds a copy of the effect, set up for this character and leveled. An effect with the same
	/// name hash that is already there is kept (its time reset when resetTime) and returned.
	/// </summary>
	public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
	{
		if (statusEffect == null)
			return null;
		StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
		if (existing != null)
		{
			if (resetTime)
			{
				existing.ResetTime();
				existing.SetLevel(itemLevel, skillLevel);
			}
			return existing;
		}
		StatusEffect copy = statusEffect.Clone();
		m_statusEffects.Add(copy);
		copy.Setup(m_character);
		copy.SetLevel(itemLevel, skillLevel);
		return copy;
	}

	/// <summary>Adds the ObjectDB status effect with that name hash.</summary>
	public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
	{
		if (nameHash == 0 || ObjectDB.instance == null)
			return null;
		return AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel, variant);
	}

	public bool RemoveStatusEffect(int nameHash, bool quiet = false)
	{
		StatusEffect se = GetStatusEffect(nameHash);
		if (se == null)
			return false;
		m_statusEffects.Remove(se);
		return true;
	}

	public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

	public StatusEffect GetStatusEffect(int nameHash)
	{
		foreach (StatusEffect se in m_statusEffects)
			if (se != null && se.NameHash() == nameHash)
				return se;
		return null;
	}

	public List<StatusEffect> GetStatusEffects() => m_statusEffects;

	/// <summary>Ticks every effect and removes those whose time to live has run out.</summary>
	public void Update(float dt)
	{
		foreach (StatusEffect se in m_statusEffects.ToArray())
		{
			se.UpdateStatusEffect(dt);
			if (se.IsDone())
				m_statusEffects.Remove(se);
		}
	}

	// In the game each status effect may adjust these values; the stand-in's effects leave them
	// as the caller passed them.

	public void ModifyAdrenaline(float baseValue, ref float use)
	{
	}

	public void ModifyWalkVelocity(ref Vector3 vel)
	{
	}

	public void ModifyFallDamage(float baseDamage, ref float damage)
	{
	}

	public void ApplyStatusEffectJumpMods(ref Vector3 jump)
	{
	}
}
