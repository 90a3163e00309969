// Stand-in for the game's ItemDrop: the component of an item prefab, holding the item's data
// (ItemDrop.ItemData) and the data that every copy of that item shares (ItemData.SharedData).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new ItemData();

	private void Awake()
	{
		// A copy made by Instantiate gets its own item data; the shared data stays shared.
		m_itemData = m_itemData.Clone();
		if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
			m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
	}

	[Serializable]
	public class ItemData
	{
		public enum ItemType
		{
			None = 0,
			Material = 1,
			Consumable = 2,
			OneHandedWeapon = 3,
			Bow = 4,
			Shield = 5,
			Helmet = 6,
			Chest = 7,
			Ammo = 9,
			Legs = 11,
			TwoHandedWeapon = 14,
			Torch = 15,
			Misc = 16,
			Shoulder = 17,
			Utility = 18,
			Tool = 19,
			TwoHandedWeaponLeft = 22,
			Trinket = 24,
		}

		[Serializable]
		public class SharedData
		{
			public string m_name = "";
			public string m_description = "";
			public ItemType m_itemType = ItemType.Misc;
			public int m_maxQuality = 1;
			public float m_weight = 1f;
			public int m_value;
			public float m_armor;
			public HitData.DamageTypes m_damages;
			public float m_blockPower;
			public float m_deflectionForce;
			public float m_timedBlockBonus = 1.5f;
			public float m_perfectBlockAdrenaline;
			public float m_attackForce;
			public float m_backstabBonus = 1f;
			/// <summary>Change to eitr regeneration while equipped, as a fraction (0.1 = +10%).</summary>
			public float m_eitrRegenModifier;
			public Skills.SkillType m_skillType = Skills.SkillType.None;
			public Attack m_attack = new Attack();
			public Attack m_secondaryAttack = new Attack();
			/// <summary>Added to the wearer while the item is equipped.</summary>
			public StatusEffect m_equipStatusEffect;
			/// <summary>Added to the wearer while m_setSize items of the set m_setName are equipped.</summary>
			public StatusEffect m_setStatusEffect;
			public string m_setName = "";
			public int m_setSize;
			public PieceTable m_buildPieces;
		}

		public int m_stack = 1;
		public int m_quality = 1;
		public bool m_equipped;
		public SharedData m_shared = new SharedData();
		public GameObject m_dropPrefab;

		public ItemData Clone() => (ItemData)MemberwiseClone();

		public bool IsWeapon()
			=> m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft
				or ItemType.Bow or ItemType.Torch or ItemType.Tool;

		public float GetWeight() => m_shared.m_weight * m_stack;

		/// <summary>
		/// The item's tooltip: its description, then one row a stat, each row a line that starts with
		/// the game's "$" token ("$item_weight: ..."), then the equip effect and the set effect.
		/// </summary>
		public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
		{
			SharedData s = item.m_shared;
			var sb = new StringBuilder();
			sb.Append(s.m_description);
			sb.Append("\n");
			int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
			Row(sb, "$item_weight", (s.m_weight * stack).ToString("0.0", CultureInfo.InvariantCulture));
			if (s.m_maxQuality > 1)
				Row(sb, "$item_quality", qualityLevel.ToString());
			if (s.m_value > 0)
				Row(sb, "$item_value", s.m_value.ToString());
			bool weapon = item.IsWeapon();
			if (s.m_itemType is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder)
				Row(sb, "$item_armor", s.m_armor.ToString("0"));
			if (weapon || s.m_itemType == ItemType.Ammo)
			{
				HitData.DamageTypes d = s.m_damages;
				if (d.m_damage != 0f) Row(sb, "$inventory_damage", d.m_damage.ToString("0"));
				if (d.m_blunt != 0f) Row(sb, "$inventory_blunt", d.m_blunt.ToString("0"));
				if (d.m_slash != 0f) Row(sb, "$inventory_slash", d.m_slash.ToString("0"));
				if (d.m_pierce != 0f) Row(sb, "$inventory_pierce", d.m_pierce.ToString("0"));
				if (d.m_fire != 0f) Row(sb, "$inventory_fire", d.m_fire.ToString("0"));
				if (d.m_frost != 0f) Row(sb, "$inventory_frost", d.m_frost.ToString("0"));
				if (d.m_lightning != 0f) Row(sb, "$inventory_lightning", d.m_lightning.ToString("0"));
				if (d.m_poison != 0f) Row(sb, "$inventory_poison", d.m_poison.ToString("0"));
				if (d.m_spirit != 0f) Row(sb, "$inventory_spirit", d.m_spirit.ToString("0"));
			}
			if (weapon || s.m_itemType == ItemType.Shield)
			{
				Row(sb, "$item_blockarmor", s.m_blockPower.ToString("0"));
				Row(sb, "$item_blockforce", s.m_deflectionForce.ToString("0"));
				Row(sb, "$item_parrybonus", s.m_timedBlockBonus.ToString("0.#", CultureInfo.InvariantCulture) + "x");
				Row(sb, "$item_parryadrenaline", s.m_perfectBlockAdrenaline.ToString("0"));
			}
			if (weapon)
			{
				Row(sb, "$item_knockback", s.m_attackForce.ToString("0"));
				Row(sb, "$item_backstab", s.m_backstabBonus.ToString("0.#", CultureInfo.InvariantCulture) + "x");
			}
			if (s.m_eitrRegenModifier != 0f)
				Row(sb, "$item_eitrregen_modifier", (s.m_eitrRegenModifier * 100f).ToString("+0;-0") + "%");

			float skillLevel = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillLevel(s.m_skillType) : 0f;
			string seTooltip = item.GetStatusEffectTooltip(qualityLevel, skillLevel);
			if (seTooltip.Length > 0)
				sb.Append("\n\n" + seTooltip);
			string chainTooltip = item.GetChainTooltip(qualityLevel, skillLevel);
			if (chainTooltip.Length > 0)
				sb.Append("\n\n" + chainTooltip);
			sb.Append(item.GetSetStatusEffectTooltip(qualityLevel, skillLevel));
			return sb.ToString();
		}

		private static void Row(StringBuilder sb, string token, string value)
			=> sb.Append("\n" + token + ": <color=orange>" + value + "</color>");

		/// <summary>The equip effect's name and tooltip at that quality and skill level, or "" without one.</summary>
		public string GetStatusEffectTooltip(int quality, float skillLevel)
		{
			StatusEffect se = m_shared.m_equipStatusEffect;
			if (se == null)
				return "";
			se.SetLevel(quality, skillLevel);
			return "<color=orange>" + se.m_name + "</color>\n" + se.GetTooltipString();
		}

		/// <summary>The tooltip of the effect chained to the item's hits; the stand-in's items chain none.</summary>
		public string GetChainTooltip(int quality, float skillLevel)
		{
			return "";
		}

		/// <summary>"\n\n$item_seteffect ..." with the set effect's tooltip, or "" when the item belongs to no set.</summary>
		public string GetSetStatusEffectTooltip(int quality, float skillLevel)
		{
			StatusEffect se = m_shared.m_setStatusEffect;
			if (se == null)
				return "";
			se.SetLevel(quality, skillLevel);
			return "\n\n$item_seteffect (<color=orange>" + m_shared.m_setSize + "</color> $item_parts):<color=orange>"
				+ se.m_name + "</color>\n" + se.GetTooltipString();
		}
	}
}
