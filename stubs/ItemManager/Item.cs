// Replacement for the ItemManager library: loads a plug-in's asset bundle and prefabs, and turns each
// Item into the game's content when the game's databases fill: its prefab into ObjectDB and
// ZNetScene, its recipe into ObjectDB.m_recipes, its drops into creatures' CharacterDrop, its trade
// into a trader's stock; the items' status effects and those of the bundles it loaded go into
// ObjectDB too. MaterialReplacer gives registered objects the game's shaders. With
// Item.ConfigurationEnabled (read when an Item is made) each item's recipe gets entries in the
// plug-in's config file, which are read back when the recipe is built.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemManager
{
	[Flags]
	public enum Trader { None = 0, Haldor = 1 }

	public class RequiredResourceList
	{
		internal readonly List<(string Name, int Amount)> Requirements = new();
		public void Add(string itemName, int amount) => Requirements.Add((itemName, amount));
	}

	public class CraftingStationList
	{
		internal readonly List<(string Station, int Level)> Stations = new();
		/// <summary>The station's prefab name (or station name) and the minimum station level.</summary>
		public void Add(string customStationName, int level) => Stations.Add((customStationName, level));
	}

	public class DropTargets
	{
		internal readonly List<(string Creature, float Chance, int Min, int Max)> Drops = new();
		/// <summary>The creature's prefab name, the chance from 0 to 1, and the amount range.</summary>
		public void Add(string creatureName, float chance, int min, int max) => Drops.Add((creatureName, chance, min, max));
	}

	public class Trade
	{
		/// <summary>Who sells the item; None: nobody.</summary>
		public Trader Trader = Trader.None;
		public int Price;
		public int Stack = 1;
		/// <summary>The world's global key that must be set before it is sold (empty: always).</summary>
		public string RequiredGlobalKey = "";
	}

	public class Item
	{
		/// <summary>Whether the Items made from now on get generated config entries.</summary>
		public static bool ConfigurationEnabled = true;
		internal static readonly List<Item> registeredItems = new();

		public readonly GameObject Prefab;
		public readonly CraftingStationList Crafting = new();
		public readonly RequiredResourceList RequiredItems = new();
		/// <summary>The cost of each quality level above the first.</summary>
		public readonly RequiredResourceList RequiredUpgradeItems = new();
		public int CraftAmount = 1;
		public readonly DropTargets DropsFrom = new();
		public readonly Trade Trade = new();

		private readonly ConfigFile m_config;
		private ConfigEntry<string> m_stationEntry;
		private ConfigEntry<int> m_levelEntry;
		private ConfigEntry<string> m_costsEntry;
		private ConfigEntry<string> m_upgradeCostsEntry;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Item(string assetBundleFileName, string prefabName)
		{
			Assembly caller = Assembly.GetCallingAssembly();
			Prefab = Library.LoadPrefab(assetBundleFileName, prefabName, caller, "ItemManager");
			if (Prefab == null) return;
			if (ConfigurationEnabled) m_config = Library.PluginConfig(caller);
			registeredItems.Add(this);
			Library.Hook();
		}

		/// <summary>Binds the generated entries once, with the values the code set as defaults.</summary>
		private void BindConfig()
		{
			if (m_config == null || m_stationEntry != null) return;
			if (Crafting.Stations.Count == 0 && RequiredItems.Requirements.Count == 0 && RequiredUpgradeItems.Requirements.Count == 0) return;
			string section = Prefab.name;
			var first = Crafting.Stations.Count > 0 ? Crafting.Stations[0] : ("", 1);
			m_stationEntry = m_config.Bind(section, "Crafting Station", first.Item1,
				"Prefab name of the crafting station this item is made at; empty: none.");
			m_levelEntry = m_config.Bind(section, "Crafting Station Level", first.Item2, "Minimum level of the crafting station.");
			m_costsEntry = m_config.Bind(section, "Crafting Costs", Library.FormatCosts(RequiredItems.Requirements),
				"Item costs of one craft, as Item:Amount, separated by commas.");
			m_upgradeCostsEntry = m_config.Bind(section, "Upgrading Costs", Library.FormatCosts(RequiredUpgradeItems.Requirements),
				"Item costs of each quality level above the first, as Item:Amount, separated by commas.");
		}

		internal void AddRecipes(ObjectDB db)
		{
			BindConfig();
			var stations = m_stationEntry != null ? new List<(string, int)> { (m_stationEntry.Value, m_levelEntry.Value) } : Crafting.Stations;
			var costs = m_costsEntry != null ? Library.ParseCosts(m_costsEntry, Prefab.name) : RequiredItems.Requirements;
			var upgrades = m_upgradeCostsEntry != null ? Library.ParseCosts(m_upgradeCostsEntry, Prefab.name) : RequiredUpgradeItems.Requirements;
			if (stations.Count == 0 && costs.Count == 0 && upgrades.Count == 0) return;
			if (stations.Count == 0) stations = new List<(string, int)> { ("", 1) };

			ItemDrop itemDrop = Prefab.GetComponent<ItemDrop>();
			if (itemDrop == null)
			{
				Debug.LogError($"[ItemManager] {Prefab.name} has no ItemDrop; no recipe.");
				return;
			}
			for (int i = 0; i < stations.Count; i++)
			{
				(string stationName, int level) = stations[i];
				CraftingStation station = null;
				if (!string.IsNullOrEmpty(stationName))
				{
					station = Library.FindStation(stationName, db);
					if (station == null)
					{
						Debug.LogWarning($"[ItemManager] {Prefab.name}: crafting station '{stationName}' not found; recipe skipped.");
						continue;
					}
				}
				var recipe = ScriptableObject.CreateInstance<Recipe>();
				recipe.name = "Recipe_" + Prefab.name + (i > 0 ? "_" + i : "");
				recipe.m_item = itemDrop;
				recipe.m_amount = CraftAmount;
				recipe.m_enabled = true;
				recipe.m_craftingStation = station;
				recipe.m_minStationLevel = level;
				recipe.m_resources = Requirements(db, costs, upgrades);
				db.m_recipes.RemoveAll(r => r != null && r.name == recipe.name);
				db.m_recipes.Add(recipe);
			}
		}

		/// <summary>One requirement per item name: the first-craft amount and the amount per quality level.</summary>
		private Piece.Requirement[] Requirements(ObjectDB db, List<(string Name, int Amount)> costs, List<(string Name, int Amount)> upgrades)
		{
			var result = new List<Piece.Requirement>();
			foreach (string name in costs.Select(c => c.Name).Concat(upgrades.Select(u => u.Name)).Distinct())
			{
				ItemDrop resource = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
				if (resource == null)
				{
					Debug.LogWarning($"[ItemManager] {Prefab.name}: required item '{name}' is not in ObjectDB; skipped.");
					continue;
				}
				result.Add(new Piece.Requirement
				{
					m_resItem = resource,
					m_amount = costs.Where(c => c.Name == name).Sum(c => c.Amount),
					m_amountPerLevel = upgrades.Where(u => u.Name == name).Sum(u => u.Amount),
					m_recover = true,
				});
			}
			return result.ToArray();
		}

		internal void AddDropsAndTrades(ZNetScene scene)
		{
			foreach (var drop in DropsFrom.Drops)
			{
				GameObject creature = scene.GetPrefab(drop.Creature);
				if (creature == null)
				{
					Debug.LogWarning($"[ItemManager] {Prefab.name}: creature '{drop.Creature}' not found; drop skipped.");
					continue;
				}
				CharacterDrop characterDrop = creature.GetComponent<CharacterDrop>() ?? creature.AddComponent<CharacterDrop>();
				characterDrop.m_drops.RemoveAll(d => d.m_prefab == Prefab);
				characterDrop.m_drops.Add(new CharacterDrop.Drop
				{
					m_prefab = Prefab, m_chance = drop.Chance, m_amountMin = drop.Min, m_amountMax = drop.Max,
				});
			}

			ItemDrop itemDrop = Prefab.GetComponent<ItemDrop>();
			foreach (Trader who in Enum.GetValues<Trader>())
			{
				if (who == Trader.None || !Trade.Trader.HasFlag(who)) continue;
				global::Trader trader = scene.GetPrefab(who.ToString())?.GetComponent<global::Trader>();
				if (trader == null || itemDrop == null)
				{
					Debug.LogWarning($"[ItemManager] {Prefab.name}: trader '{who}' not found or item without ItemDrop; trade skipped.");
					continue;
				}
				trader.m_items.RemoveAll(t => t.m_prefab == itemDrop);
				trader.m_items.Add(new global::Trader.TradeItem
				{
					m_prefab = itemDrop, m_price = Trade.Price, m_stack = Trade.Stack, m_requiredGlobalKey = Trade.RequiredGlobalKey ?? "",
				});
			}
		}
	}

	public static class PrefabManager
	{
		internal static readonly Dictionary<string, AssetBundle> s_bundles = new();
		internal static readonly List<GameObject> s_prefabs = new();

		/// <summary>Loads the bundle file of that name beside the calling plug-in (or in its Assets folder); cached by name.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static AssetBundle RegisterAssetBundle(string assetBundleFileName)
			=> LoadBundle(assetBundleFileName, Assembly.GetCallingAssembly());

		internal static AssetBundle LoadBundle(string name, Assembly caller)
		{
			if (s_bundles.TryGetValue(name, out AssetBundle bundle)) return bundle;
			bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == name);
			string dir = Path.GetDirectoryName(caller.Location) ?? "";
			foreach (string path in new[] { Path.Combine(dir, name), Path.Combine(dir, "Assets", name) })
				bundle ??= AssetBundle.LoadFromFile(path);
			if (bundle == null)
				throw new FileNotFoundException($"[ItemManager] Asset bundle '{name}' is neither in '{dir}' nor in its Assets folder.");
			return s_bundles[name] = bundle;
		}

		/// <summary>Makes the bundle's prefab of that name a prefab of ZNetScene when it fills.</summary>
		public static GameObject RegisterPrefab(AssetBundle assets, string prefabName)
		{
			GameObject prefab = assets.LoadAsset<GameObject>(prefabName);
			if (prefab == null)
			{
				Debug.LogError($"[ItemManager] Prefab '{prefabName}' is not in asset bundle '{assets.name}'.");
				return null;
			}
			if (!s_prefabs.Contains(prefab)) s_prefabs.Add(prefab);
			Library.Hook();
			return prefab;
		}
	}

	public static class MaterialReplacer
	{
		public enum ShaderType { UseUnityShader }

		private static readonly List<GameObject> s_objects = new();

		/// <summary>Once the game's shaders are loaded, each material of the object's renderers gets the game's shader of the same name.</summary>
		public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType shaderType)
		{
			if (go == null)
			{
				Debug.LogWarning("[ItemManager] RegisterGameObjectForShaderSwap got no object.");
				return;
			}
			if (!s_objects.Contains(go)) s_objects.Add(go);
			Library.Hook();
		}

		internal static void SwapShaders()
		{
			foreach (GameObject go in s_objects)
			foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
			foreach (Material material in renderer.sharedMaterials)
			{
				if (material?.shader == null) continue;
				Shader gameShader = Shader.Find(material.shader.name);
				if (gameShader != null) material.shader = gameShader;
			}
		}
	}

	/// <summary>The library's hooks into the game's databases, and helpers shared with the PieceManager replacement.</summary>
	internal static class Library
	{
		private static bool s_hooked;

		internal static void Hook()
		{
			if (s_hooked) return;
			s_hooked = true;
			ZNetScene.Filled += OnZNetSceneFilled;
			ObjectDB.Filled += OnObjectDBFilled;
		}

		private static void OnZNetSceneFilled(ZNetScene scene)
		{
			foreach (GameObject prefab in PrefabManager.s_prefabs.Concat(Item.registeredItems.Select(i => i.Prefab)))
				AddPrefab(scene, prefab);
			foreach (Item item in Item.registeredItems) item.AddDropsAndTrades(scene);
			MaterialReplacer.SwapShaders();
		}

		private static void OnObjectDBFilled(ObjectDB db)
		{
			foreach (Item item in Item.registeredItems)
				if (db.GetItemPrefab(item.Prefab.name) == null) db.m_items.Add(item.Prefab);
			foreach (Item item in Item.registeredItems) item.AddRecipes(db);
			IEnumerable<StatusEffect> effects = Item.registeredItems
				.Select(i => i.Prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared)
				.SelectMany(s => s == null ? Array.Empty<StatusEffect>() : new[] { s.m_equipStatusEffect, s.m_setStatusEffect })
				.Concat(PrefabManager.s_bundles.Values.SelectMany(b => b.LoadAllAssets<StatusEffect>()));
			foreach (StatusEffect effect in effects)
				if (effect != null && !db.m_StatusEffects.Any(e => e != null && e.name == effect.name)) db.m_StatusEffects.Add(effect);
			MaterialReplacer.SwapShaders();
		}

		/// <summary>The prefab of that name in the bundle (beside the caller), or null (logged).</summary>
		internal static GameObject LoadPrefab(string bundleName, string prefabName, Assembly caller, string library)
		{
			GameObject prefab = PrefabManager.LoadBundle(bundleName, caller).LoadAsset<GameObject>(prefabName);
			if (prefab == null) Debug.LogError($"[{library}] Prefab '{prefabName}' is not in asset bundle '{bundleName}'.");
			return prefab;
		}

		internal static void AddPrefab(ZNetScene scene, GameObject prefab)
		{
			if (prefab != null && scene.GetPrefab(prefab.name) == null) scene.m_prefabs.Add(prefab);
		}

		/// <summary>The config file of the plug-in that the assembly holds, or null (logged).</summary>
		internal static ConfigFile PluginConfig(Assembly assembly)
		{
			BaseUnityPlugin plugin = Chainloader.PluginInfos.Values.Select(i => i.Instance).FirstOrDefault(p => p != null && p.GetType().Assembly == assembly)
				?? UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>().FirstOrDefault(p => p.GetType().Assembly == assembly);
			if (plugin == null) Debug.LogWarning($"[ItemManager] No plug-in of {assembly.GetName().Name} found; no generated config entries.");
			return plugin?.Config;
		}

		/// <summary>A station by its prefab name or station name: among ZNetScene's prefabs, the pieces of the tools in ObjectDB, then the loaded asset bundles.</summary>
		internal static CraftingStation FindStation(string name, ObjectDB db)
		{
			IEnumerable<GameObject> candidates = (ZNetScene.instance?.m_prefabs ?? Enumerable.Empty<GameObject>())
				.Concat(db.m_items.SelectMany(i => i?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces?.m_pieces ?? Enumerable.Empty<GameObject>()))
				.Concat(AssetBundle.GetAllLoadedAssetBundles().SelectMany(b => b.LoadAllAssets<GameObject>()));
			foreach (GameObject go in candidates)
			{
				CraftingStation station = go != null ? go.GetComponent<CraftingStation>() : null;
				if (station != null && (go.name == name || station.m_name == name)) return station;
			}
			return null;
		}

		internal static string FormatCosts(IEnumerable<(string Name, int Amount)> costs)
			=> string.Join(",", costs.Select(c => c.Name + ":" + c.Amount));

		/// <summary>Reads "Item:Amount,Item:Amount"; a malformed part is logged and skipped.</summary>
		internal static List<(string Name, int Amount)> ParseCosts(ConfigEntry<string> entry, string owner)
		{
			var result = new List<(string, int)>();
			foreach (string part in entry.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				string[] pieces = part.Split(':');
				if (pieces.Length >= 2 && int.TryParse(pieces[1], out int amount)) result.Add((pieces[0].Trim(), amount));
				else Debug.LogWarning($"[ItemManager] {owner}: '{part}' in '{entry.Definition}' is not Item:Amount; skipped.");
			}
			return result;
		}
	}
}
