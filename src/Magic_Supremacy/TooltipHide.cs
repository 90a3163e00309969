/*
 * Edits item tooltip text after the game builds it. A Harmony postfix on GetTooltip takes the
 * item's drop prefab name and looks it up in a fixed table of prefab/stat pairs. For each pair
 * that matches, it removes one tooltip line that begins with that stat's token. The TooltipStat
 * enum names the stats, StatTokens maps each stat to its line prefix, and RemoveLine edits the
 * text. To hide another row, add a HiddenStats entry whose stat has a token.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Magic_Supremacy;

/// <summary>
/// Hides specific vanilla tooltip stat rows on Magic Supremacy items.
/// This patch only removes tooltip text lines so the underlying item data stays intact.
/// </summary>
public static class TooltipHide
{
	public enum TooltipStat
	{
		Weight,
		Quality,
		Durability,
		RepairLevel,
		Value,
		Armor,
		Damage,
		Blunt,
		Slash,
		Pierce,
		Fire,
		Frost,
		Lightning,
		Poison,
		Spirit,
		BlockArmor,
		BlockForce,
		ParryBonus,
		ParryAdrenaline,
		Knockback,
		Backstab,
		EitrRegen
	}

	/// <summary>
	/// Scans from the last line upward and removes only the last line that starts with the token,
	/// using an ordinal, case-sensitive match. If no line matches, the input string is returned
	/// unchanged. For example, "a\n$item_weight: 5\nb" with "$item_weight:" gives "a\nb".
	/// </summary>
	private static string RemoveLine(string tooltip, string token)
	{
		string[] lines = tooltip.Split(new char[] { '\n' });
		for (int i = lines.Length - 1; i >= 0; i--)
		{
			if (lines[i].StartsWith(token, StringComparison.Ordinal))
			{
				List<string> list = new List<string>(lines);
				list.RemoveAt(i);
				return string.Join("\n", list);
			}
		}
		return tooltip;
	}

	/// <summary>
	/// Entries match by exact ordinal prefab name, and a prefab appears once for each row it hides.
	/// </summary>
	private static readonly (string Prefab, TooltipStat Stat)[] HiddenStats = new(string, TooltipHide.TooltipStat)[]
	{
		("StaffTotemcallerTotem_DO", TooltipStat.Weight),
		("StaffTotemcallerTotem_DO", TooltipStat.ParryBonus),
		("StaffTotemcallerTotem_DO", TooltipStat.ParryAdrenaline),
		("StaffWindcallerBuff_DO", TooltipStat.Weight),
		("StaffWindcallerBuff_DO", TooltipStat.ParryBonus),
		("StaffWindcallerBuff_DO", TooltipStat.ParryAdrenaline),
		("StaffBloodcallerShotgun_DO", TooltipStat.Weight),
		("StaffBloodcallerShotgun_DO", TooltipStat.ParryBonus),
		("StaffBloodcallerShotgun_DO", TooltipStat.ParryAdrenaline)
	};

	private static readonly Dictionary<TooltipStat, string> StatTokens = new Dictionary<TooltipStat, string>
	{
		{
			TooltipStat.Weight,
			"$item_weight:"
		},
		{
			TooltipStat.Quality,
			"$item_quality:"
		},
		{
			TooltipStat.Durability,
			"$item_durability:"
		},
		{
			TooltipStat.RepairLevel,
			"$item_repairlevel:"
		},
		{
			TooltipStat.Value,
			"$item_value:"
		},
		{
			TooltipStat.Armor,
			"$item_armor:"
		},
		{
			TooltipStat.Damage,
			"$inventory_damage:"
		},
		{
			TooltipStat.Blunt,
			"$inventory_blunt:"
		},
		{
			TooltipStat.Slash,
			"$inventory_slash:"
		},
		{
			TooltipStat.Pierce,
			"$inventory_pierce:"
		},
		{
			TooltipStat.Fire,
			"$inventory_fire:"
		},
		{
			TooltipStat.Frost,
			"$inventory_frost:"
		},
		{
			TooltipStat.Lightning,
			"$inventory_lightning:"
		},
		{
			TooltipStat.Poison,
			"$inventory_poison:"
		},
		{
			TooltipStat.Spirit,
			"$inventory_spirit:"
		},
		{
			TooltipStat.BlockArmor,
			"$item_blockarmor:"
		},
		{
			TooltipStat.BlockForce,
			"$item_blockforce:"
		},
		{
			TooltipStat.ParryBonus,
			"$item_parrybonus:"
		},
		{
			TooltipStat.ParryAdrenaline,
			"$item_parryadrenaline:"
		},
		{
			TooltipStat.Knockback,
			"$item_knockback:"
		},
		{
			TooltipStat.Backstab,
			"$item_backstab:"
		},
		{
			TooltipStat.EitrRegen,
			"$item_eitrregen_modifier:"
		}
	};

	/// <summary>
	/// The Type array picks the GetTooltip overload with these six parameters, so only that
	/// overload is patched.
	/// </summary>
	[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[]
	{
		typeof(ItemDrop.ItemData),
		typeof(int),
		typeof(bool),
		typeof(float),
		typeof(int),
		typeof(bool)
	})]
	private static class ItemData_GetTooltip_Patch
	{
		private static void Postfix(ItemDrop.ItemData item, ref string __result)
		{
			// Items with no drop prefab, and empty tooltips, are left as the game produced them.
			GameObject prefab = ((item == null) ? null : item.m_dropPrefab);
			if (prefab == null || string.IsNullOrEmpty(__result))
			{
				return;
			}
			string prefabName = Utils.GetPrefabName(prefab);
			(string, TooltipHide.TooltipStat)[] hiddenStats = HiddenStats;
			for (int i = 0; i < hiddenStats.Length; i++)
			{
				(string, TooltipHide.TooltipStat) entry = hiddenStats[i];
				string hiddenPrefab = entry.Item1;
				TooltipStat stat = entry.Item2;
				if (string.Equals(hiddenPrefab, prefabName, StringComparison.Ordinal))
				{
					string token;
					// A stat with no token is skipped. Each removal works on the previous result,
					// so one tooltip can lose several rows.
					if (StatTokens.TryGetValue(stat, out token))
					{
						__result = RemoveLine(__result, token);
					}
				}
			}
		}
	}
}
