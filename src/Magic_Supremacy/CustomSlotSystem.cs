using System.Collections.Generic;
using HarmonyLib;

namespace Magic_Supremacy;

/// <summary>
/// The tome's own equipment slot. Where the extended-inventory mod is loaded (Awake then adds the
/// tome slot), a tome that a player equips goes into this slot and not the Utility slot, so the
/// Utility item stays equipped beside it; unequipping takes it out again. Without that mod no
/// patch is applied and tomes keep using the Utility slot.
/// </summary>
public static class CustomSlotSystem
{
	private static readonly Dictionary<Humanoid, ItemDrop.ItemData> TomeSlots = new();
	private static Harmony? _harmony;

	public static void Initialize()
	{
		if (_harmony != null || !AzuExtendedPlayerInventory.API.IsLoaded())
		{
			return;
		}

		_harmony = new Harmony("Solrirex.Magic_Supremacy.CustomSlotSystem");
		_harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)),
			new HarmonyMethod(typeof(CustomSlotSystem), nameof(EquipPrefix)),
			new HarmonyMethod(typeof(CustomSlotSystem), nameof(EquipPostfix)));
		_harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem)),
			new HarmonyMethod(typeof(CustomSlotSystem), nameof(UnequipPrefix)),
			new HarmonyMethod(typeof(CustomSlotSystem), nameof(UnequipPostfix)));
	}

	/// <summary>The tome in the player's own slot, or null.</summary>
	private static ItemDrop.ItemData? GetTome(Humanoid humanoid) =>
		TomeSlots.TryGetValue(humanoid, out ItemDrop.ItemData tome) ? tome : null;

	/// <summary>
	/// The game equips into the Utility slot: the Utility item is set aside while it does, so the
	/// game does not unequip it, and the tome moves to its own slot afterwards.
	/// </summary>
	private static void EquipPrefix(Humanoid __instance, ItemDrop.ItemData item, out (bool tome, ItemDrop.ItemData? utility) __state)
	{
		__state = (false, null);
		if (!Magic_SupremacyPlugin.IsTomeItem(item))
		{
			return;
		}

		__state = (true, __instance.m_utilityItem);
		__instance.m_utilityItem = null;
	}

	private static void EquipPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result,
		(bool tome, ItemDrop.ItemData? utility) __state)
	{
		if (!__state.tome)
		{
			return;
		}

		if (__result)
		{
			// Only once the new tome is in does the one in the slot come off.
			ItemDrop.ItemData? previous = GetTome(__instance);
			if (previous != null && previous != item)
			{
				__instance.UnequipItem(previous, false);
			}

			TomeSlots[__instance] = item;
		}

		__instance.m_utilityItem = __state.utility;
	}

	/// <summary>The tome is put back where the game looks for it, so the game unequips it.</summary>
	private static void UnequipPrefix(Humanoid __instance, ItemDrop.ItemData item, out (bool tome, ItemDrop.ItemData? utility) __state)
	{
		__state = (false, null);
		if (item == null || GetTome(__instance) != item)
		{
			return;
		}

		TomeSlots.Remove(__instance);
		__state = (true, __instance.m_utilityItem);
		__instance.m_utilityItem = item;
	}

	private static void UnequipPostfix(Humanoid __instance, (bool tome, ItemDrop.ItemData? utility) __state)
	{
		if (__state.tome)
		{
			__instance.m_utilityItem = __state.utility;
		}
	}
}
