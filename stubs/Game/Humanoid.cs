// Stand-in for the game's Humanoid: a character with an inventory, equipment slots and attacks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
	public Inventory m_inventory;
	public ItemDrop.ItemData m_rightItem;
	public ItemDrop.ItemData m_leftItem;
	public ItemDrop.ItemData m_chestItem;
	public ItemDrop.ItemData m_legItem;
	public ItemDrop.ItemData m_helmetItem;
	public ItemDrop.ItemData m_shoulderItem;
	public ItemDrop.ItemData m_utilityItem;
	public ItemDrop.ItemData m_trinketItem;
	public ItemDrop.ItemData m_ammoItem;

	public Attack m_currentAttack;
	public bool m_currentAttackIsSecondary;
	public Attack m_previousAttack;
	protected VisEquipment m_visEquipment;
	protected float m_lastAttackTime = -1000f;
	/// <summary>The status effects that the equipped items and complete sets give.</summary>
	protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

	protected override void Awake()
	{
		base.Awake();
		m_inventory = new Inventory("Inventory", null, 8, 4);
		m_visEquipment = GetComponent<VisEquipment>();
		m_equipmentStatusEffects = new HashSet<StatusEffect>();
	}

	public override void CustomFixedUpdate(float fixedDeltaTime)
	{
		base.CustomFixedUpdate(fixedDeltaTime);
		UpdateAttack(fixedDeltaTime);
	}

	public Inventory GetInventory() => m_inventory;

	// ---- Equipment ----

	/// <summary>The weapon in the right hand, else one in the left hand (a bow), else null.</summary>
	public ItemDrop.ItemData GetCurrentWeapon()
	{
		if (m_rightItem != null && m_rightItem.IsWeapon())
			return m_rightItem;
		if (m_leftItem != null && m_leftItem.IsWeapon())
			return m_leftItem;
		return null;
	}

	/// <summary>Puts an item of the inventory into the slot of its type, replacing what was there.</summary>
	public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
	{
		if (item == null || !m_inventory.GetAllItems().Contains(item))
			return false;
		switch (item.m_shared.m_itemType)
		{
			case ItemDrop.ItemData.ItemType.OneHandedWeapon:
			case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
			case ItemDrop.ItemData.ItemType.Torch:
			case ItemDrop.ItemData.ItemType.Tool:
				UnequipItem(m_rightItem, false);
				m_rightItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Bow:
			case ItemDrop.ItemData.ItemType.Shield:
			case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
				UnequipItem(m_leftItem, false);
				m_leftItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Chest:
				UnequipItem(m_chestItem, false);
				m_chestItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Legs:
				UnequipItem(m_legItem, false);
				m_legItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Helmet:
				UnequipItem(m_helmetItem, false);
				m_helmetItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Shoulder:
				UnequipItem(m_shoulderItem, false);
				m_shoulderItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Utility:
				UnequipItem(m_utilityItem, false);
				m_utilityItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Trinket:
				UnequipItem(m_trinketItem, false);
				m_trinketItem = item;
				break;
			case ItemDrop.ItemData.ItemType.Ammo:
				UnequipItem(m_ammoItem, false);
				m_ammoItem = item;
				break;
			default:
				return false;
		}
		item.m_equipped = true;
		UpdateEquipmentStatusEffects();
		return true;
	}

	public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
	{
		if (item == null)
			return;
		if (m_rightItem == item) m_rightItem = null;
		if (m_leftItem == item) m_leftItem = null;
		if (m_chestItem == item) m_chestItem = null;
		if (m_legItem == item) m_legItem = null;
		if (m_helmetItem == item) m_helmetItem = null;
		if (m_shoulderItem == item) m_shoulderItem = null;
		if (m_utilityItem == item) m_utilityItem = null;
		if (m_trinketItem == item) m_trinketItem = null;
		if (m_ammoItem == item) m_ammoItem = null;
		item.m_equipped = false;
		UpdateEquipmentStatusEffects();
	}

	/// <summary>
	/// Gives the equip effect of each equipped item and the set effect of each set with at least
	/// m_setSize items equipped, and takes away the ones no longer given.
	/// </summary>
	private void UpdateEquipmentStatusEffects()
	{
		var wanted = new HashSet<StatusEffect>();
		var setCounts = new Dictionary<string, int>();
		List<ItemDrop.ItemData> equipped = m_inventory.GetEquippedItems();
		foreach (ItemDrop.ItemData item in equipped)
		{
			if (item.m_shared.m_equipStatusEffect != null)
				wanted.Add(item.m_shared.m_equipStatusEffect);
			if (!string.IsNullOrEmpty(item.m_shared.m_setName))
				setCounts[item.m_shared.m_setName] = setCounts.TryGetValue(item.m_shared.m_setName, out int n) ? n + 1 : 1;
		}
		foreach (ItemDrop.ItemData item in equipped)
		{
			ItemDrop.ItemData.SharedData s = item.m_shared;
			if (s.m_setStatusEffect != null && !string.IsNullOrEmpty(s.m_setName) && setCounts[s.m_setName] >= s.m_setSize)
				wanted.Add(s.m_setStatusEffect);
		}
		foreach (StatusEffect se in m_equipmentStatusEffects)
			if (!wanted.Contains(se))
				m_seman.RemoveStatusEffect(se.NameHash(), true);
		foreach (StatusEffect se in wanted)
			if (!m_equipmentStatusEffects.Contains(se))
				m_seman.AddStatusEffect(se);
		m_equipmentStatusEffects = wanted;
	}

	// ---- Attacks ----

	public override bool InAttack() => m_currentAttack != null;

	/// <summary>
	/// Starts a copy of the current weapon's primary or secondary attack. False when already
	/// attacking, without a weapon or that attack, or when the attack does not start.
	/// </summary>
	public bool StartAttack(Character target, bool secondaryAttack)
	{
		if (InAttack() || IsDead())
			return false;
		ItemDrop.ItemData weapon = GetCurrentWeapon();
		if (weapon == null)
			return false;
		Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
		if (source == null)
			return false;
		Attack attack = source.Clone();
		float timeSinceLastAttack = Time.time - m_lastAttackTime;
		if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, timeSinceLastAttack, 1f))
			return false;
		m_currentAttack = attack;
		m_currentAttackIsSecondary = secondaryAttack;
		m_lastAttackTime = Time.time;
		return true;
	}

	/// <summary>Advances the current attack by dt and lets it go once it has stopped.</summary>
	public void UpdateAttack(float dt)
	{
		if (m_currentAttack == null)
			return;
		m_currentAttack.Update(dt);
		if (m_currentAttack.IsDone())
		{
			m_previousAttack = m_currentAttack;
			m_currentAttack = null;
		}
	}
}
