// Stand-in for the game's own content: the vanilla prefabs and shaders that ship with the game and
// that the mod names (recipe materials, loot, the Hammer and Feaster with their piece tables, the
// Forge, the creatures it drops from, the trader Haldor). Built once, on the first wake of ObjectDB
// or ZNetScene, as prefabs (outside the scene); each value is blank. The host may change the lists
// before that wake, or call Reset for a fresh game.
using System.Collections.Generic;
using UnityEngine;

public static class GameContent
{
	public static readonly List<string> ItemNames = new()
	{
		"AncientSeed", "AskHide", "BarleyFlour", "BlackCore", "BlackMetal", "Blueberries", "Bronze", "Carrot", "CelestialFeather",
		"Chain", "CharcoalResin", "Cloudberry", "Coal", "Coins", "Crystal", "Dandelion", "DeerHide", "DragonTear", "DvergrNeedle",
		"Ectoplasm", "Eitr", "Entrails", "Feathers", "FlametalNew", "Flax", "FreezeGland", "FrostCore", "Frostwood",
		"GemstoneBlue", "GemstoneGreen", "GiantBloodSack", "Gold", "Grausten", "GreydwarfEye", "Guck", "Honey", "Ice", "Iron",
		"JuteBlue", "JuteRed", "LeatherScraps", "LinenThread", "LoxPelt", "MoltenCore", "MooseHide", "MorgenSinew", "Mushroom",
		"MushroomJotunPuffs", "MushroomYellow", "Needle", "NornThread", "Obsidian", "Onion", "Ooze", "OrbThunderBlood",
		"RoundLog", "RoyalJelly", "Ruby", "ScaleHide", "Silver", "Softtissue", "Stone", "SurtlingCore", "Tankard_dvergr", "Tar",
		"Thistle", "TrollHide", "TrophyDraugrElite", "TrophyFrostTroll", "TrophyGjall", "TrophyGoblinBrute", "TrophyGoblinShaman",
		"TrophyHatchling", "TrophySeeker", "TrophySkeleton", "Turnip", "Wisp", "WolfFang", "WolfHairBundle", "WolfPelt", "Wood",
		"YggdrasilWood",
	};

	/// <summary>Tool items, each with its own (empty) piece table named "_" + tool + "PieceTable".</summary>
	public static readonly List<string> ToolNames = new() { "Hammer", "Feaster" };

	/// <summary>Crafting stations by prefab name, with their station name; they are pieces of the Hammer.</summary>
	public static readonly Dictionary<string, string> StationNames = new() { ["forge"] = "$piece_forge" };

	public static readonly List<string> CreatureNames = new()
	{
		"Abomination", "Asksvin", "Barka", "Bat", "Blob", "BlobElite", "BlobLava", "BlobMork", "BlobMorkMini", "BlobTar", "Boar",
		"Bonemass", "BonemawSerpent", "Charred_Archer", "Charred_Mage", "Charred_Melee", "Charred_Twitcher", "Deathsquito", "Deer",
		"Dragon", "Draugr", "Draugr_Elite", "Draugr_Ranged", "Dverger", "DvergerMage", "Eikthyr", "Elaking", "ElakingLantern",
		"ElakingMole", "Fader", "FallenValkyrie", "FallenWarrior", "Fenring", "Fenring_Cultist", "Fenring_Cultist_Hildir",
		"FrozenKing_p3", "Ghost", "Gjall", "Goblin", "GoblinArcher", "GoblinBrute", "GoblinBruteBros", "GoblinBrute_Hildir",
		"GoblinKing", "GoblinShaman", "GoblinShaman_Hildir", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Frozen",
		"Greydwarf_Shaman", "Greydwarf_Shaman_Frozen", "Greyling", "Hare", "Hatchling", "JotunWarrior", "JotunWarriorDualWield",
		"JotunWitch", "Leech", "Lox", "Moose", "Morgen", "Neck", "Seeker", "SeekerBrute", "SeekerQueen", "Seeker_Brood",
		"Skeleton", "Skeleton_DeepNorth", "Skeleton_Hildir", "Skeleton_Poison", "StoneGolem", "Surtling", "Tick", "Troll",
		"TrollFrost", "Ulv", "Volture", "Wolf", "Wraith", "gd_king",
	};

	public static readonly List<string> TraderNames = new() { "Haldor" };

	/// <summary>The game's shaders, made known to Shader.Find when the content is built.</summary>
	public static readonly List<string> ShaderNames = new() { "Standard" };

	private static List<GameObject> s_items;
	private static List<GameObject> s_prefabs;

	/// <summary>The item prefabs (ObjectDB.m_items of the game).</summary>
	public static List<GameObject> Items { get { Build(); return s_items; } }

	/// <summary>Every prefab of the game (ZNetScene.m_prefabs): the items, stations, creatures and traders.</summary>
	public static List<GameObject> Prefabs { get { Build(); return s_prefabs; } }

	/// <summary>Forgets the built prefabs: the next wake builds fresh ones.</summary>
	public static void Reset()
	{
		s_items = null;
		s_prefabs = null;
	}

	private static void Build()
	{
		if (s_items != null) return;
		foreach (string shader in ShaderNames) Shader.Register(shader);
		s_items = new List<GameObject>();
		s_prefabs = new List<GameObject>();
		foreach (string name in ItemNames)
		{
			var go = new GameObject(name, false);
			go.AddComponent<ItemDrop>();
			s_items.Add(go);
		}
		var stations = new List<GameObject>();
		foreach (var pair in StationNames)
		{
			var go = new GameObject(pair.Key, false);
			go.AddComponent<Piece>().m_name = pair.Value;
			go.AddComponent<CraftingStation>().m_name = pair.Value;
			stations.Add(go);
		}
		foreach (string name in ToolNames)
		{
			var table = new GameObject("_" + name + "PieceTable", false).AddComponent<PieceTable>();
			if (name == "Hammer") table.m_pieces.AddRange(stations);
			var go = new GameObject(name, false);
			go.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
			s_items.Add(go);
		}
		s_prefabs.AddRange(s_items);
		s_prefabs.AddRange(stations);
		foreach (string name in CreatureNames)
		{
			var go = new GameObject(name, false);
			go.AddComponent<CharacterDrop>();
			s_prefabs.Add(go);
		}
		foreach (string name in TraderNames)
		{
			var go = new GameObject(name, false);
			go.AddComponent<Trader>();
			s_prefabs.Add(go);
		}
	}
}
