// Stand-in for the game's Attack: one swing or cast of a weapon. It pays its costs when it starts,
// runs for m_attackDuration seconds and then stops.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
	public string m_attackAnimation = "";
	public float m_attackStamina;
	public float m_attackEitr;
	public float m_attackHealth;
	/// <summary>Health cost as a percentage of the attacker's max health.</summary>
	public float m_attackHealthPercentage;
	/// <summary>When set, the game ends the attack part-way once the attacker's health runs too low to pay for it.</summary>
	public bool m_attackHealthLowBlockUse;
	public bool m_loopingAttack;
	public bool m_bowDraw;
	/// <summary>Seconds from start to stop.</summary>
	public float m_attackDuration = 1f;

	public Humanoid m_character;
	public ItemDrop.ItemData m_weapon;
	/// <summary>Seconds the attack has run.</summary>
	public float m_time;
	private bool m_done;

	public Attack Clone() => (Attack)MemberwiseClone();

	/// <summary>
	/// Starts the attack for character with weapon: false when the character lacks the stamina or
	/// eitr; otherwise those and the health cost are paid.
	/// </summary>
	public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
		ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
	{
		m_character = character;
		m_weapon = weapon;
		m_time = 0f;
		m_done = false;
		if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina))
			return false;
		if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr))
			return false;
		character.UseStamina(m_attackStamina);
		character.UseEitr(m_attackEitr);
		float attackHealth = GetAttackHealth();
		if (attackHealth > 0f)
			character.UseHealth(attackHealth);
		return true;
	}

	private float GetAttackHealth()
	{
		return m_attackHealth + m_character.GetMaxHealth() * m_attackHealthPercentage / 100f;
	}

	/// <summary>Advances the attack; it stops once it has run its duration, or, with m_attackHealthLowBlockUse, once the attacker's health is down to 1.</summary>
	public void Update(float dt)
	{
		if (m_done)
			return;
		m_time += dt;
		if (m_time >= m_attackDuration || (m_attackHealthLowBlockUse && GetAttackHealth() > 0f && m_character.GetHealth() <= 1f))
			Stop();
	}

	public bool IsDone() => m_done;

	public void Stop()
	{
		m_done = true;
	}

	public void Abort()
	{
		Stop();
	}
}
