// Replacement for the PieceManager library: turns each BuildPiece into a piece of the Hammer's piece
// table when ObjectDB fills (its category, its requirements, the station it needs nearby) and into
// a prefab of ZNetScene when that fills. With BuildPiece.ConfigurationEnabled (read when a
// BuildPiece is made) each piece gets entries in the plug-in's config file, read back when the
// piece is set up. It shares the bundle loading and plug-in lookup of the ItemManager replacement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ItemManager;
using UnityEngine;

namespace PieceManager
{
	/// <summary>The game's stations that a piece may need nearby.</summary>
	public enum CraftingTable { Forge }

	public class RequiredItemList
	{
		internal readonly List<(string Name, int Amount, bool Recover)> Requirements = new();
		public void Add(string itemName, int amount, bool recover) => Requirements.Add((itemName, amount, recover));
	}

	public class BuildingPieceCategory
	{
		internal string Name;
		/// <summary>A category of the game by its name, or a category of the library's own.</summary>
		public void Set(string categoryName) => Name = categoryName;
	}

	public class PieceStation
	{
		internal CraftingTable? Table;
		public void Set(CraftingTable craftingTable) => Table = craftingTable;
	}

	public static class PiecePrefabManager
	{
		private static readonly Dictionary<string, Piece.PieceCategory> s_custom = new();

		/// <summary>The game's category of that name, or a custom one numbered after the game's.</summary>
		public static Piece.PieceCategory GetCategory(string name)
		{
			if (Enum.GetNames<Piece.PieceCategory>().Contains(name)) return Enum.Parse<Piece.PieceCategory>(name);
			if (!s_custom.TryGetValue(name, out Piece.PieceCategory category))
			{
				int next = Enum.GetValues<Piece.PieceCategory>().Max(c => (int)c) + 1 + s_custom.Count;
				s_custom[name] = category = (Piece.PieceCategory)next;
			}
			return category;
		}
	}

	public class BuildPiece
	{
		/// <summary>Whether the BuildPieces made from now on get generated config entries.</summary>
		public static bool ConfigurationEnabled = true;
		private static readonly List<BuildPiece> s_pieces = new();
		private static bool s_hooked;

		public readonly GameObject Prefab;
		public readonly RequiredItemList RequiredItems = new();
		public readonly BuildingPieceCategory Category = new();
		public readonly PieceStation Crafting = new();

		private readonly ConfigFile m_config;
		private ConfigEntry<string> m_categoryEntry;
		private ConfigEntry<string> m_costsEntry;
		private ConfigEntry<string> m_stationEntry;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public BuildPiece(string assetBundleFileName, string prefabName)
		{
			Assembly caller = Assembly.GetCallingAssembly();
			Prefab = Library.LoadPrefab(assetBundleFileName, prefabName, caller, "PieceManager");
			if (Prefab == null) return;
			if (ConfigurationEnabled) m_config = Library.PluginConfig(caller);
			s_pieces.Add(this);
			if (s_hooked) return;
			s_hooked = true;
			ZNetScene.Filled += scene => s_pieces.ForEach(p => Library.AddPrefab(scene, p.Prefab));
			ObjectDB.Filled += AddToHammer;
		}

		private static void AddToHammer(ObjectDB db)
		{
			PieceTable table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
			if (table == null)
			{
				Debug.LogError("[PieceManager] ObjectDB has no Hammer with a piece table; build pieces not added.");
				return;
			}
			foreach (BuildPiece piece in s_pieces) piece.SetUp(db, table);
		}

		private void BindConfig()
		{
			if (m_config == null || m_categoryEntry != null) return;
			string section = Prefab.name;
			m_categoryEntry = m_config.Bind(section, "Build Table Category", Category.Name ?? "", "Build-menu category of the piece.");
			m_costsEntry = m_config.Bind(section, "Crafting Costs", Library.FormatCosts(RequiredItems.Requirements.Select(r => (r.Name, r.Amount))),
				"Item costs of the piece, as Item:Amount, separated by commas.");
			m_stationEntry = m_config.Bind(section, "Crafting Station", Crafting.Table?.ToString() ?? "None",
				"Station that must be nearby to build the piece: None or " + string.Join(", ", Enum.GetNames<CraftingTable>()) + ".");
		}

		private void SetUp(ObjectDB db, PieceTable table)
		{
			Piece piece = Prefab.GetComponent<Piece>();
			if (piece == null)
			{
				Debug.LogError($"[PieceManager] {Prefab.name} has no Piece; not added.");
				return;
			}
			BindConfig();
			string category = m_categoryEntry?.Value ?? Category.Name;
			if (!string.IsNullOrEmpty(category)) piece.m_category = PiecePrefabManager.GetCategory(category);

			var costs = m_costsEntry != null
				? Library.ParseCosts(m_costsEntry, Prefab.name)
					.Select(c => (c.Name, c.Amount, RequiredItems.Requirements.Where(r => r.Name == c.Name).Select(r => r.Recover).DefaultIfEmpty(true).First()))
					.ToList()
				: RequiredItems.Requirements;
			var resources = new List<Piece.Requirement>();
			foreach ((string name, int amount, bool recover) in costs)
			{
				ItemDrop resource = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
				if (resource == null)
				{
					Debug.LogWarning($"[PieceManager] {Prefab.name}: required item '{name}' is not in ObjectDB; skipped.");
					continue;
				}
				resources.Add(new Piece.Requirement { m_resItem = resource, m_amount = amount, m_amountPerLevel = 0, m_recover = recover });
			}
			piece.m_resources = resources.ToArray();

			CraftingTable? station = Crafting.Table;
			if (m_stationEntry != null)
				station = Enum.TryParse(m_stationEntry.Value, out CraftingTable parsed) ? parsed : null;
			piece.m_craftingStation = station == null ? null : Library.FindStation(StationPrefab(station.Value), db);
			if (station != null && piece.m_craftingStation == null)
				Debug.LogWarning($"[PieceManager] {Prefab.name}: station {station} not found.");

			if (!table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
		}

		private static string StationPrefab(CraftingTable table) => table switch
		{
			CraftingTable.Forge => "forge",
			_ => table.ToString(),
		};
	}
}
