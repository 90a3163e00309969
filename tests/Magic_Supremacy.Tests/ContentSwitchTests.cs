// The content switches (ContentDisableSystem): the fixture switched Spirits, Potions and the Magic
// Weaver Extensions Off in the config file before start; every other group is On.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using Xunit;
using Toggle = Magic_Supremacy.Magic_SupremacyPlugin.Toggle;

/// <summary>
/// Joins the shared fixture game, so the three switches the fixture set Off hold for every test
/// here. Each test that changes global state (the config file, global keys, drop chances, the
/// server flag) puts it back in a finally block, so later tests still see those pre-start values.
/// </summary>
[Collection("Game")]
public class ContentSwitchTests
{
	private readonly GameFixture _game;
	public ContentSwitchTests(GameFixture game) => _game = game;

	[Fact]
	public void AwakeBindsThirtyFiveSyncedSwitchesOnByDefault()
	{
		// Finds the plug-in's ServerSync registry by its name and keeps only the base entries
		// whose section starts with "Content - ". The count then covers the synced content
		// switches and nothing else.
		var switches = ConfigSync.ConfigSyncs.Single(s => s.Name == "Solrirex.Magic_Supremacy").SyncedConfigEntries
			.Select(e => e.BaseConfig).Where(e => e.Definition.Section.StartsWith("Content - ")).ToList();

		// 35 switch entries in all, and every one defaults to On.
		Assert.Equal(35, switches.Count);
		Assert.All(switches, e => Assert.Equal(Toggle.On, e.DefaultValue));
		// Spirits reads Off from the file written before start, while Core Items is not in that
		// file and keeps its On default.
		Assert.Equal(Toggle.Off, _game.Entry("Content - Resources", "Enable Spirits").BoxedValue);
		Assert.Equal(Toggle.On, _game.Entry("Content - Resources", "Enable Core Items").BoxedValue);
	}

	[Fact]
	public void SwitchedOffRecipesAndPiecesAreGoneWhenObjectDBWakesAndAfterCopyOtherDB()
	{
		ObjectDB db = ObjectDB.instance;
		AssertOnlySwitchedOffContentGone(db);

		// The game fills a database again from another one; the libraries add every recipe and
		// piece again as it fills (here it copies itself, so the game stays as it was).
		db.CopyOtherDB(db);
		AssertOnlySwitchedOffContentGone(db);
	}

	/// <summary>
	/// Checks both sides of each switch. The Potions group removes recipes whose item starts with
	/// PotionEitr, but the item prefab stays registered. The Magic Weaver Extensions group drops
	/// those pieces from the hammer, while the main weaver stays.
	/// </summary>
	private static void AssertOnlySwitchedOffContentGone(ObjectDB db)
	{
		var crafted = db.m_recipes.Select(r => r.m_item.name).ToList();
		Assert.DoesNotContain(crafted, n => n.StartsWith("PotionEitr"));
		Assert.Contains("StaffFrostcallerShotgun_DO", crafted);
		// The potion prefab is still in ObjectDB; only its recipe is gone.
		Assert.NotNull(db.GetItemPrefab("PotionEitrPlains_DO"));

		// The hammer's build table is read through its shared item data, the list of pieces the
		// hammer offers.
		var pieces = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
			.Select(p => p.name).ToList();
		Assert.DoesNotContain(pieces, n => n.StartsWith("MagicWeaverExt"));
		Assert.Contains("MagicWeaver_DO", pieces);
	}

	[Fact]
	public void HaldorStopsSellingPageArcaneWhileCoreItemsIsOffInTheFile()
	{
		// An instance rather than the prefab is used, so it can be destroyed in finally without
		// touching the registered prefab.
		GameObject haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"));
		// Haldor lists the page only while this global key is set, so it is added first and
		// removed in finally.
		ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
		ConfigEntryBase coreItems = _game.Entry("Content - Resources", "Enable Core Items");
		try
		{
			Trader trader = haldor.GetComponent<Trader>();
			Assert.Contains(trader.GetAvailableItems(), t => t.m_prefab.name == "PageArcane_DO");

			// The switch is flipped through the file rather than through Value, so the list read
			// afterwards reflects the plug-in's reload of the file.
			SwitchInFile(coreItems, Toggle.Off);
			Assert.DoesNotContain(trader.GetAvailableItems(), t => t.m_prefab.name == "PageArcane_DO");
		}
		finally
		{
			// Turned back On in finally so later tests see Core Items enabled.
			SwitchInFile(coreItems, Toggle.On);
			ZoneSystem.instance.m_globalKeys.Remove("defeated_eikthyr");
			UnityEngine.Object.DestroyImmediate(haldor);
		}
	}

	/// <summary>Edits the switch in the config file and runs frames until the plug-in's watcher has reloaded it.</summary>
	private static void SwitchInFile(ConfigEntryBase entry, Toggle value)
	{
		string line = entry.Definition.Key + " = ";
		string text = File.ReadAllText(GameFixture.ConfigFilePath);
		// The replacement matches the written form "Key = CurrentValue". For example, "Enable Core
		// Items = On" becomes "Enable Core Items = Off". If the text differs, nothing changes, the
		// wait below runs out and the final assert fails.
		File.WriteAllText(GameFixture.ConfigFilePath, text.Replace(line + entry.BoxedValue, line + value));
		var clock = Stopwatch.StartNew();
		// Frames are run so the reload can reach the entry. The loop ends as soon as the entry
		// holds the new value, or after 10 seconds.
		while (!value.Equals(entry.BoxedValue) && clock.Elapsed < TimeSpan.FromSeconds(10))
		{
			Engine.RunFrame();
			Thread.Sleep(10);
		}
		Assert.Equal(value, entry.BoxedValue);
	}

	[Fact]
	public void ATrollDropsNoSpiritsButItsSpoon()
	{
		GameObject troll = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"));
		var drops = troll.GetComponent<CharacterDrop>().m_drops;
		// The original chances are saved by index so finally can restore them in the same order.
		float[] chances = drops.Select(d => d.m_chance).ToArray();
		try
		{
			// Every chance is set to 1 so no roll can hide an entry. A Spirit entry is still in
			// the table, so its absence from the generated drops shows the items are filtered when
			// drops are made.
			drops.ForEach(d => d.m_chance = 1f);
			Assert.Contains(drops, d => d.m_prefab.name.StartsWith("Spirit"));

			var dropped = troll.GetComponent<CharacterDrop>().GenerateDropList().Select(d => d.Key.name).ToList();
			Assert.DoesNotContain(dropped, n => n.StartsWith("Spirit"));
			Assert.Contains("SpoonMouse_DO", dropped);
		}
		finally
		{
			for (int i = 0; i < chances.Length; i++) drops[i].m_chance = chances[i];
			UnityEngine.Object.DestroyImmediate(troll);
		}
	}

	/// <summary>
	/// A server that owns the ZDO leaves spirits out. A client owner, or a server that does not own
	/// it, keeps them.
	/// </summary>
	[Theory]
	[InlineData(true, true, false)]
	[InlineData(false, true, true)]
	[InlineData(true, false, true)]
	public void RikoLootLeavesSpiritsOutOnTheOwningServerOnly(bool server, bool owner, bool spiritsKept)
	{
		GameObject prefab = ZNetScene.instance.GetPrefab("EncounterCreatureRikoBlackforest_DO");
		// The copy shares the prefab's drop table, which the mod rewrites as the copy wakes.
		var prefabLoot = prefab.GetComponent<Container>().m_defaultItems.m_drops;
		var prefabLootBefore = prefabLoot.ToList();
		GameObject riko = UnityEngine.Object.Instantiate(prefab);
		ZDO zdo = riko.GetComponent<ZNetView>().GetZDO();
		try
		{
			// The fixture's ZNet is the server. This flips it for each case, and finally sets it
			// back to true.
			_game.Net.m_isServer = server;
			// Offsetting the owner id by 1000 makes the ZDO belong to a different peer than this
			// one.
			if (!owner) zdo.SetOwner(zdo.m_owner + 1000);
			var container = riko.GetComponent<Container>();
			// A fresh table replaces the shared one, so the test controls exactly two entries: a
			// spirit item and an item that must always stay.
			container.m_defaultItems = new DropTable();
			foreach (string item in new[] { "SpiritTotem_DO", "DimEitrRemnant_DO" })
				container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(item), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });

			// The loot is read right after AddDefaultItems, the call in which this test expects
			// the filter to run.
			container.AddDefaultItems();

			var loot = container.m_defaultItems.m_drops.Select(d => d.m_item.name).ToList();
			Assert.Equal(spiritsKept, loot.Any(n => n.StartsWith("Spirit")));
			Assert.Contains("DimEitrRemnant_DO", loot);
		}
		finally
		{
			_game.Net.m_isServer = true;
			// The prefab's list is refilled in place, because the wake rewrote that shared list
			// object.
			prefabLoot.Clear();
			prefabLoot.AddRange(prefabLootBefore);
			ZDOMan.instance.DestroyZDO(zdo);
			UnityEngine.Object.DestroyImmediate(riko);
		}
	}
}
