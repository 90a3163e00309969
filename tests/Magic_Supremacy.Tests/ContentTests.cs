// Content registration (issue 4): the items, pieces, effect prefabs, recipes, drops, trade,
// shader swap, translations, resource fallback, texture quality and generated configs that
// Magic_SupremacyPlugin.Awake registers, as the game's databases see them once they wake.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Distant_Origins.Shared;
using Magic_Supremacy;
using PieceManager;
using UnityEngine;
using Xunit;

/// <summary>
/// Asserts the registered content against the game's databases after they wake. Tests that add
/// items, change settings or set global keys undo that in finally.
/// </summary>
[Collection("Game")]
public class ContentTests
{
	private readonly GameFixture _game;
	public ContentTests(GameFixture game) => _game = game;

	/// <summary>
	/// Loads every GameObject of the bundle each time it is read. The tests split them by their
	/// ItemDrop and Piece components.
	/// </summary>
	private static GameObject[] BundleObjects => Magic_SupremacyPlugin.MainAssetBundle.LoadAllAssets<GameObject>();

	/// <summary>
	/// Formats requirements as name:amount/amountPerLevel joined by commas (for example
	/// "Bronze:4/0"), so a whole cost list compares as one string.
	/// </summary>
	private static string Costs(Piece.Requirement[] resources)
		=> string.Join(",", resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}/{r.m_amountPerLevel}"));

	/// <summary>
	/// Single throws if the item has no recipe or more than one.
	/// </summary>
	private static Recipe RecipeOf(string item) => ObjectDB.instance.m_recipes.Single(r => r.m_item.name == item);

	[Fact]
	public void EveryEffectAndCreaturePrefabOfTheBundleIsInZNetScene()
	{
		// Objects with neither ItemDrop nor Piece are the effects and creatures; there are 195,
		// and each must be registered in ZNetScene as the same instance.
		var prefabs = BundleObjects.Where(g => g.GetComponent<ItemDrop>() == null && g.GetComponent<Piece>() == null).ToList();
		Assert.Equal(195, prefabs.Count);
		Assert.All(prefabs, p => Assert.Same(p, ZNetScene.instance.GetPrefab(p.name)));
	}

	[Fact]
	public void EveryItemIsInObjectDBWithItsRecipeAndDrops()
	{
		var items = BundleObjects.Where(g => g.GetComponent<ItemDrop>() != null).ToList();
		Assert.Equal(107, items.Count);
		Assert.All(items, i => Assert.Same(i, ObjectDB.instance.GetItemPrefab(i.name)));

		Recipe shocker = RecipeOf("StaffStormcallerShocker_DO");
		Assert.Equal("MagicWeaver_DO", shocker.m_craftingStation.name);
		Assert.Equal(3, shocker.m_minStationLevel);
		Assert.Equal(1, shocker.m_amount);
		// FlametalNew at 10/0 adds nothing per upgrade level, while the spirits and Eitr scale per
		// level.
		Assert.Equal("GemstoneBlue:1/1,SpiritStorm_DO:14/6,Eitr:16/8,FlametalNew:10/0", Costs(shocker.m_resources));
		Assert.Equal(2, RecipeOf("DimEitr_DO").m_amount);

		List<CharacterDrop.Drop> troll = ZNetScene.instance.GetPrefab("Troll").GetComponent<CharacterDrop>().m_drops;
		CharacterDrop.Drop remnant = troll.Single(d => d.m_prefab.name == "DimEitrRemnant_DO");
		// The tuple compares chance, minimum and maximum in one assert.
		Assert.Equal((0.25f, 1, 3), (remnant.m_chance, remnant.m_amountMin, remnant.m_amountMax));
		Assert.Contains(troll, d => d.m_prefab.name == "SpiritTotem_DO" && d.m_chance == 0.4f);
	}

	[Fact]
	public void HaldorSellsArcanePagesOnceEikthyrIsDefeatedAndNobodySellsTheSpoon()
	{
		Trader haldor = ZNetScene.instance.GetPrefab("Haldor").GetComponent<Trader>();
		HashSet<string> keys = ZoneSystem.instance.m_globalKeys;
		// Without the key the page is not offered. With it, the page costs 200, and the key is
		// removed in finally.
		Assert.DoesNotContain(haldor.GetAvailableItems(), t => t.m_prefab.name == "PageArcane_DO");
		keys.Add("defeated_eikthyr");
		try
		{
			Assert.Equal(200, haldor.GetAvailableItems().Single(t => t.m_prefab.name == "PageArcane_DO").m_price);
		}
		finally { keys.Remove("defeated_eikthyr"); }
		// Scans the full item list of every trader prefab, not only the currently available items,
		// so no condition could hide the spoon.
		Assert.DoesNotContain(ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Trader>()).Where(t => t != null)
			.SelectMany(t => t.m_items), t => t.m_prefab.name == "SpoonMouse_DO");
	}

	[Fact]
	public void TheStationsAreHammerPiecesOfTheirOwnCategoryWithRecoverableCosts()
	{
		PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
		Piece weaver = hammer.m_pieces.Single(p => p.name == "MagicWeaver_DO").GetComponent<Piece>();
		Piece cauldron = hammer.m_pieces.Single(p => p.name == "EssenceCauldron_DO").GetComponent<Piece>();

		// PieceManager gives the category by name. Its value lies outside the enum's defined
		// members, so it is a category added at runtime.
		Piece.PieceCategory category = PiecePrefabManager.GetCategory("Distant Origins");
		Assert.False(System.Enum.IsDefined(category));
		Assert.Equal(category, weaver.m_category);
		Assert.Equal(category, cauldron.m_category);
		Assert.Equal("Bronze:4/0,CrystalRoseheart_DO:1/0,DimEitrRemnant_DO:1/0,Dandelion:10/0", Costs(weaver.m_resources));
		Assert.Equal("Bronze:5/0,SpoonMouse_DO:1/0,Ruby:2/0,DimEitr_DO:2/0", Costs(cauldron.m_resources));
		// Every requirement of both stations is marked recoverable.
		Assert.All(weaver.m_resources.Concat(cauldron.m_resources), r => Assert.True(r.m_recover));
		// The weaver needs the forge as its station; the cauldron needs none.
		Assert.Same(ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>(), weaver.m_craftingStation);
		Assert.Null(cauldron.m_craftingStation);
	}

	[Fact]
	public void EveryItemAndPieceDrawsWithTheGamesShaders()
	{
		var objects = BundleObjects.Where(g => g.GetComponent<ItemDrop>() != null || g.GetComponent<Piece>() != null).ToList();
		Assert.Equal(112, objects.Count);
		Assert.All(objects, go =>
		{
			Material[] materials = go.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToArray();
			Assert.NotEmpty(materials);
			// Shader.Find by name returning the very same shader shows the material points at the
			// game's loaded shader, not a copy from the bundle.
			Assert.All(materials, m => Assert.Same(Shader.Find(m.shader.name), m.shader));
		});
	}

	[Fact]
	public void TheKeysOfTheCodeResolveInTheGamesLocalization()
	{
		foreach (string key in new[] { "$tome_DO", "$msg_not_enough_inspiration_DO", "$encounter_riko_ashlands_text_5_DO", "$shield_auto_recharge_DO" })
			Assert.False(Localization.instance.Localize(key).Contains('$'), key);
	}

	[Fact]
	public void ACustomResourceStaysOnlyWhileItsItemIsThereAndTheSettingIsOn()
	{
		ObjectDB db = ObjectDB.instance;
		// A local function, so each call reads the recipe again after CopyOtherDB rebuilds the
		// recipes.
		string Helmet() => Costs(RecipeOf("ArmorTotemcallerHelmet_DO").m_resources);
		// By default the fourth cost is Bronze, because FittingsBronze_DO is not in ObjectDB.
		Assert.Equal("SpiritTotem_DO:6/3,DimEitr_DO:4/2,RoundLog:10/0,Bronze:5/0", Helmet());
		Assert.EndsWith("FlametalNew:45/0", Costs(RecipeOf("ArmorStormcallerChest_DO").m_resources));

		// Another mod provides the fittings: the recipes are built again (as CopyOtherDB does).
		var fittings = new GameObject("FittingsBronze_DO");
		fittings.AddComponent<ItemDrop>();
		// Adding a bare ItemDrop object under that name makes the custom resource present for the
		// next rebuild.
		db.m_items.Add(fittings);
		try
		{
			db.CopyOtherDB(db);
			Assert.Equal("SpiritTotem_DO:6/3,DimEitr_DO:4/2,RoundLog:10/0,FittingsBronze_DO:5/0", Helmet());
			// With the setting off, Bronze comes back even though the item exists.
			RecipeResourceFallback.UseCustomResources = false;
			db.CopyOtherDB(db);
			Assert.Equal("SpiritTotem_DO:6/3,DimEitr_DO:4/2,RoundLog:10/0,Bronze:5/0", Helmet());
		}
		finally
		{
			// The setting is restored, the item removed and the recipes rebuilt, so later tests
			// see Bronze again.
			RecipeResourceFallback.UseCustomResources = true;
			db.m_items.Remove(fittings);
			db.CopyOtherDB(db);
			Object.DestroyImmediate(fittings);
		}
		Assert.Null(db.GetItemPrefab("FittingsBronze_DO"));
	}

	[Fact]
	public void TheTextureQualityIsALocalPreferenceAppliedToTheBundlesTextures()
	{
		// Cast to the typed entry so its enum Value can be set.
		var quality = (ConfigEntry<TextureQualitySystem.TextureQuality>)_game.Entry("Client", "Texture Quality");
		// No ConfigSync holds this entry, so the value stays local to each client.
		Assert.All(ServerSync.ConfigSync.ConfigSyncs, sync => Assert.Null(sync.GetConfigEntry(quality)));
		Texture2D texture = Magic_SupremacyPlugin.PinSprites["PinRiko_DO"].texture;
		Assert.Equal(0, texture.requestedMipmapLevel);
		// Full leaves mip level 0. Quarter asks for level 2, because each level halves each side,
		// and the request is applied when Finish runs.
		quality.Value = TextureQualitySystem.TextureQuality.Quarter;
		try
		{
			TextureQualitySystem.Finish();
			Assert.Equal(2, texture.requestedMipmapLevel);
		}
		finally
		{
			quality.Value = TextureQualitySystem.TextureQuality.Full;
			TextureQualitySystem.Finish();
		}
	}

	[Fact]
	public void GeneratedConfigsAreOffByDefault()
	{
		// Generated entries are only bound when enabled, so by default no key with their names
		// exists.
		Assert.DoesNotContain(_game.Plugin.Config.Keys, d => d.Key is "Crafting Costs" or "Build Table Category");
	}

	/// <summary>A restart with Generated Configs On: the entries are written, and edited ones read back.</summary>
	[Fact]
	public void WithGeneratedConfigsOnTheRecipesAndPiecesGetEntriesThatAreReadBack()
	{
		// A separate root keeps this run's config apart from the fixture's file.
		string root = Path.Combine(GameFixture.Root, "content-generated");
		string cfg = Path.Combine(root, "config", "Solrirex.Magic_Supremacy.cfg");
		Directory.CreateDirectory(Path.GetDirectoryName(cfg));
		// Turns generation on, sets Half quality, and gives two cost lines that each name an item
		// ObjectDB does not have.
		File.WriteAllText(cfg, "[General]\nEnable Generated Configs = On\n[Client]\nTexture Quality = Half\n" +
			"[StaffStormcallerShocker_DO]\nCrafting Costs = GemstoneBlue:1,Unknown_DO:2\n" +
			"[MagicWeaver_DO]\nCrafting Costs = Bronze:4,Bogus_DO:1\n");
		// A fresh process starts with this config, so Awake reads it from its first step.
		int exitCode = GameFixture.RunExample(root, out string output);

		Assert.Equal(0, exitCode);
		// Unknown items are reported by recipe and item name, and the run still exits with 0.
		Assert.Contains("StaffStormcallerShocker_DO: required item 'Unknown_DO' is not in ObjectDB", output);
		Assert.Contains("MagicWeaver_DO: required item 'Bogus_DO' is not in ObjectDB", output);
		Assert.Contains("Texture quality Half: 1 textures set to mip level 1.", output);
		string saved = File.ReadAllText(cfg);
		// The written lines match the helmet's recipe: crafting amounts 6, 4, 10 and 5, and
		// upgrading amounts 3 and 2 from the per-level values. Costs with zero per level are left
		// out of the upgrading line.
		Assert.Contains("Crafting Costs = SpiritTotem_DO:6,DimEitr_DO:4,RoundLog:10,FittingsBronze_DO:5", saved);
		Assert.Contains("Upgrading Costs = SpiritTotem_DO:3,DimEitr_DO:2", saved);
		Assert.Contains("Build Table Category = Distant Origins", saved);
	}
}
