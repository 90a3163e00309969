// Stand-in for the game's Player: a humanoid with stamina, eitr, adrenaline and skills, driven by
// the controls that the host gives through SetControls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
	public static Player m_localPlayer;
	private static readonly List<Player> s_players = new List<Player>();
	private static long s_nextPlayerID;

	public long m_playerID;
	public string m_playerName = "Player";
	public float m_baseHP = 25f;
	public float m_baseStamina = 75f;
	public float m_baseEitr;
	public float m_maxCarryWeight = 300f;
	public float m_stamina;
	public float m_maxStamina;
	public float m_eitr;
	public float m_maxEitr;
	public float m_adrenaline;
	public float m_maxAdrenaline = 100f;
	public Skills m_skills;

	// The controls of the last SetControls call.
	private bool m_attack;
	private bool m_attackHold;
	private bool m_secondaryAttack;
	private bool m_secondaryAttackHold;
	/// <summary>Seconds the bow has been drawn.</summary>
	private float m_attackDrawTime;

	public static List<Player> GetAllPlayers() => s_players;

	protected override void Awake()
	{
		base.Awake();
		m_faction = Faction.Players;
		if (m_playerID == 0L)
			m_playerID = ++s_nextPlayerID;
		m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
		m_skills.m_player = this;
		s_players.Add(this);
		UpdateStats();
		m_health = m_maxHealth;
		m_stamina = m_maxStamina;
		m_eitr = m_maxEitr;
	}

	private void OnDestroy()
	{
		s_players.Remove(this);
		if (m_localPlayer == this)
			m_localPlayer = null;
	}

	protected override void FixedUpdate()
	{
		base.FixedUpdate();
		UpdateStats();
		if (this == m_localPlayer)
			PlayerAttackInput(Time.fixedDeltaTime);
	}

	private void Update()
	{
		// The game reads the local player's keys here; the host gives them through SetControls.
	}

	/// <summary>Sets the max health, stamina and eitr from the food totals.</summary>
	private void UpdateStats()
	{
		GetTotalFoodValue(out float hp, out float stamina, out float eitr);
		SetMaxHealth(hp);
		m_maxStamina = stamina;
		m_stamina = Mathf.Min(m_stamina, m_maxStamina);
		m_maxEitr = eitr;
		m_eitr = Mathf.Min(m_eitr, m_maxEitr);
	}

	/// <summary>The totals that the player's max health, stamina and eitr are set to: the base values (the stand-in has no food).</summary>
	public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
	{
		hp = m_baseHP;
		stamina = m_baseStamina;
		eitr = m_baseEitr;
	}

	public float GetMaxCarryWeight() => m_maxCarryWeight;
	public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

	public long GetPlayerID() => m_playerID;
	public string GetPlayerName() => m_playerName;
	public Skills GetSkills() => m_skills;
	public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);

	// The stand-in's player is never in bed, a cutscene, an emote or build mode.
	public bool InBed() => false;
	public bool InCutscene() => false;
	public bool InEmote() => false;
	private bool InPlaceMode() => false;

	// ---- Stamina, eitr, adrenaline ----

	public float GetStamina() => m_stamina;
	public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
	public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);

	public float GetEitr() => m_eitr;
	public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;
	public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);

	public float GetAdrenaline() => m_adrenaline;

	/// <summary>Adds adrenaline as the status effects modify it, kept within 0..m_maxAdrenaline.</summary>
	public void AddAdrenaline(float v)
	{
		float use = v;
		m_seman.ModifyAdrenaline(v, ref use);
		m_adrenaline = Mathf.Clamp(m_adrenaline + use, 0f, m_maxAdrenaline);
	}

	public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
	{
		if (this == m_localPlayer && MessageHud.instance != null)
			MessageHud.instance.ShowMessage(type, msg, amount, icon);
	}

	// ---- Controls ----

	/// <summary>The player's controls for this frame. A jump on the ground pushes the body up and leaves the ground.</summary>
	public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool jump)
	{
		m_moveDir = movedir;
		m_attack = attack;
		m_attackHold = attackHold;
		m_secondaryAttack = secondaryAttack;
		m_secondaryAttackHold = secondaryAttackHold;
		if (jump)
			Jump();
	}

	private void Jump()
	{
		if (!IsOnGround() || IsDead())
			return;
		Vector3 jump = Vector3.up * m_jumpForce;
		m_seman.ApplyStatusEffectJumpMods(ref jump);
		if (m_body != null)
			m_body.linearVelocity += jump;
		m_onGround = false;
	}

	/// <summary>Turns the attack controls into attacks: a drawing weapon draws while held and shoots on release.</summary>
	private void PlayerAttackInput(float dt)
	{
		if (InPlaceMode())
			return;
		ItemDrop.ItemData weapon = GetCurrentWeapon();
		UpdateWeaponLoading(weapon, dt);
		if (weapon != null && weapon.m_shared.m_attack.m_bowDraw)
		{
			UpdateAttackBowDraw(weapon, dt);
			return;
		}
		if (m_attack)
			StartAttack(null, false);
		else if (m_secondaryAttack)
			StartAttack(null, true);
	}

	private void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
	{
		// The game reloads crossbows here; the stand-in's weapons need no reloading.
	}

	private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
	{
		if (m_attackHold)
		{
			m_attackDrawTime += dt;
		}
		else if (m_attackDrawTime > 0f)
		{
			StartAttack(null, false);
			m_attackDrawTime = 0f;
		}
	}
}
