// Stand-in for the game's Character: a living thing with health, status effects, a body whose
// velocity the host moves by, and an on-ground flag the host sets.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
	public enum Faction
	{
		Players,
		AnimalsVeg,
		ForestMonsters,
	}

	public string m_name = "";
	public Faction m_faction = Faction.AnimalsVeg;
	public bool m_tamed;
	public float m_maxHealth = 100f;
	public float m_health = 100f;
	public float m_jumpForce = 10f;
	/// <summary>Whether the character stands on the ground; the host sets it (a jump clears it).</summary>
	public bool m_onGround = true;
	/// <summary>Seconds a stagger lasts.</summary>
	public float m_staggerDuration = 0.5f;

	public ZNetView m_nview;
	public SEMan m_seman;
	public Rigidbody m_body;
	public CapsuleCollider m_collider;
	public Transform m_eye;
	public Vector3 m_moveDir;
	protected ZSyncAnimation m_zanim;
	protected CharacterAnimEvent m_animEvent;
	protected bool m_dead;
	protected float m_staggerTimer;

	protected virtual void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_body = GetComponent<Rigidbody>();
		m_collider = GetComponent<CapsuleCollider>();
		m_zanim = GetComponentInChildren<ZSyncAnimation>();
		m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
		m_eye = transform;
		m_seman = new SEMan(this);
	}

	protected virtual void FixedUpdate()
	{
		CustomFixedUpdate(Time.fixedDeltaTime);
	}

	/// <summary>Ticks the status effects and the stagger, and lets them adjust the body's velocity.</summary>
	public virtual void CustomFixedUpdate(float fixedDeltaTime)
	{
		m_seman.Update(fixedDeltaTime);
		if (m_staggerTimer > 0f)
			m_staggerTimer = Mathf.Max(0f, m_staggerTimer - fixedDeltaTime);
		if (m_body != null)
		{
			Vector3 vel = m_body.linearVelocity;
			m_seman.ModifyWalkVelocity(ref vel);
			m_body.linearVelocity = vel;
		}
	}

	public SEMan GetSEMan() => m_seman;
	public CapsuleCollider GetCollider() => m_collider;
	public bool IsTamed() => m_tamed;
	public bool IsOnGround() => m_onGround;
	public bool IsDead() => m_dead;
	public bool IsStaggering() => m_staggerTimer > 0f;
	public bool CanMove() => !m_dead && !IsStaggering();
	public virtual bool InAttack() => false;
	public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

	// The stand-in's world has no teleports, water, seats, beds, cutscenes, emotes, dodges or knockbacks.
	public bool IsTeleporting() => false;
	public bool IsSwimming() => false;
	public bool IsAttached() => false;
	public bool InDodge() => false;
	public bool IsKnockedBack() => false;

	// ---- Health ----

	public float GetHealth() => m_health;
	public float GetMaxHealth() => m_maxHealth;
	public void SetMaxHealth(float health)
	{
		m_maxHealth = health;
		m_health = Mathf.Min(m_health, m_maxHealth);
	}
	public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, m_maxHealth);
	public bool HaveHealth(float amount) => m_health >= amount;

	/// <summary>Pays a health cost; a cost never takes the character below 1 health.</summary>
	public void UseHealth(float hp)
	{
		m_health = Mathf.Max(Mathf.Min(m_health, 1f), m_health - hp);
	}

	public void Heal(float hp, bool showText = true)
	{
		if (m_dead || hp <= 0f)
			return;
		m_health = Mathf.Min(m_health + hp, m_maxHealth);
	}

	/// <summary>Takes the hit's damage and push; the character dies when its health reaches 0.</summary>
	public void Damage(HitData hit)
	{
		if (m_dead)
			return;
		SetHealth(m_health - hit.GetTotalDamage());
		if (m_body != null && hit.m_pushForce > 0f)
			m_body.linearVelocity += hit.m_dir * hit.m_pushForce;
		if (m_health <= 0f)
			OnDeath();
	}

	public void OnDeath()
	{
		m_dead = true;
	}

	// ---- Stamina and eitr: characters other than players have no such pools ----

	public virtual bool HaveStamina(float amount = 0f) => true;
	public virtual void UseStamina(float stamina) { }
	public virtual bool HaveEitr(float amount = 0f) => true;
	public virtual void UseEitr(float eitr) { }

	// ---- Animation ----

	/// <summary>Pauses the character's animation for duration seconds, as when a hit lands.</summary>
	public void FreezeFrame(float duration)
	{
		if (m_animEvent != null)
			m_animEvent.FreezeFrame(duration);
	}

	public void RPC_Stagger(long sender, Vector3 forceDirection)
	{
		if (m_dead)
			return;
		m_staggerTimer = m_staggerDuration;
	}

	public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
	{
	}
}
