// Replacement for the extended-inventory mod's API: answers whether that mod is loaded (the
// loader's plug-in list) and keeps the extra equipment slots that plug-ins add.
using System;
using System.Collections.Generic;

namespace AzuExtendedPlayerInventory
{
	public static class API
	{
		public const string PluginGUID = "Azumatt.AzuExtendedPlayerInventory";

		/// <summary>An extra slot: its label, what it holds for a player, and what may go in it.</summary>
		public sealed class SlotInfo
		{
			public string Name;
			public Func<Player, ItemDrop.ItemData> GetItem;
			public Func<ItemDrop.ItemData, bool> IsValid;
		}

		/// <summary>The slots added, in order; the host may read them back.</summary>
		public static readonly List<SlotInfo> Slots = new();

		public static bool IsLoaded() => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PluginGUID);

		/// <summary>Keeps the slot and returns true; a second slot with the same name is refused (false).</summary>
		public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid)
		{
			if (Slots.Exists(s => s.Name == slotName)) return false;
			Slots.Add(new SlotInfo { Name = slotName, GetItem = getItem, IsValid = isValid });
			return true;
		}
	}
}
