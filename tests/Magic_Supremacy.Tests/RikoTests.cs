// Riko encounters (issue 7): the settings and their loot-table editor, the server's spawning around
// players with its refusals, the container size and loot, the vanishing of a looted Riko, the
// despawn of old unloaded ones, the map pin, the spawn settling, the speech and the new-world reset.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Magic_Supremacy;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public class RikoTests
{
	/// <summary>
	/// This is the Black Forest Riko prefab; ForestSection is the config section holding its
	/// settings.
	/// </summary>
	private const string Forest = "EncounterCreatureRikoBlackforest_DO";
	private const string ForestSection = "Riko - Black Forest";
	private readonly GameFixture _game;
	public RikoTests(GameFixture game) => _game = game;

	/// <summary>
	/// A new server world of one biome: flat terrain whose top is at Ground around Home, a player at
	/// Home, and (when hot) the section's Riko checked every second with certainty. Dispose removes
	/// every Riko and what was made, restores the settings and the world generator, and starts a
	/// new world again so that the spawner keeps no state of the test.
	/// </summary>
	private sealed class World : IDisposable
	{
		public const float Ground = 30f;
		public static readonly Vector3 Home = new(500f, Ground, 500f);
		private readonly GameFixture _game;
		/// <summary>
		/// Each Set records the value it replaced. Dispose restores these in reverse, so a key set
		/// twice ends at its value from before the test.
		/// </summary>
		private readonly List<(ConfigEntryBase entry, object value)> _saved = new();
		private readonly List<GameObject> _made = new();
		private readonly (float height, Heightmap.Biome biome, float lava) _generator;
		/// <summary>
		/// The local player is captured before the constructor spawns anyone, so Dispose can
		/// restore the one from outside the test.
		/// </summary>
		private readonly Player _localBefore = Player.m_localPlayer;
		public readonly GameObject Terrain;

		public World(GameFixture game, Heightmap.Biome biome = Heightmap.Biome.BlackForest, string section = ForestSection,
			bool hot = true, bool player = true, bool localPlayer = false)
		{
			_game = game;
			WorldGenerator generator = WorldGenerator.instance;
			// Generator height, biome and lava are saved, then forced to Ground, the test biome
			// and 0 for the world being built.
			_generator = (generator.m_height, generator.m_biome, generator.m_lava);
			(generator.m_height, generator.m_biome, generator.m_lava) = (Ground, biome, 0f);
			// The 1 m thick box centred 0.5 m below Home puts the terrain's top exactly at Ground
			// (30).
			Terrain = Make("Terrain", Home + Vector3.down * 0.5f, "terrain");
			Terrain.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
			if (hot)
			{
				// With a 1 s check interval and a chance of 1, a spawn is attempted every second
				// and never lost to the roll.
				Set(section, "Spawn Check Interval", 1f);
				Set(section, "Spawn Chance", 1f);
			}
			// A fixed seed makes spawn positions repeat from run to run.
			UnityEngine.Random.InitState(7);
			// The new world starts only after the settings and the seed are in place.
			game.Net.Awake();
			if (player) _made.Add(GameFixture.SpawnPlayer(Home, localPlayer).gameObject);
		}

		public GameObject Make(string name, Vector3 position, string layer = "Default")
		{
			var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
			go.transform.position = position;
			_made.Add(go);
			return go;
		}

		public void Set(string section, string key, object value)
		{
			// _game.Entry finds the plugin's config entry by section and key. The old value is
			// stored before it is overwritten.
			ConfigEntryBase entry = _game.Entry(section, key);
			_saved.Add((entry, entry.BoxedValue));
			entry.BoxedValue = value;
		}

		/// <summary>A Riko of the Black Forest loaded into the world, as the game makes one from its prefab.</summary>
		public static GameObject Load(Vector3 position)
			=> Object.Instantiate(ZNetScene.instance.GetPrefab(Forest), position, Quaternion.identity);

		/// <summary>
		/// Every Transform is scanned, children included. Matching is by prefix because instances
		/// are named with "(Clone)".
		/// </summary>
		public static List<GameObject> Named(string prefix)
			=> Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name.StartsWith(prefix)).ToList();

		public static List<GameObject> Rikos => Named("EncounterCreatureRiko");

		/// <summary>Every Riko of the world goes, loaded or not, and every vanish effect.</summary>
		public static void Clear()
		{
			string[] ids = { "Blackforest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" };
			// ZDOs store the stable hash of their prefab name, so Riko ZDOs of every biome can be
			// matched, including unloaded ones with no GameObject.
			var hashes = ids.Select(id => ("EncounterCreatureRiko" + id + "_DO").GetStableHashCode()).ToHashSet();
			// ToList copies the matches, so destroying ZDOs does not change the collection being
			// enumerated.
			foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => hashes.Contains(z.m_prefab)).ToList())
				ZDOMan.instance.DestroyZDO(zdo);
			foreach (GameObject go in Rikos.Concat(Named("fx_riko_disappear_DO")))
				Object.DestroyImmediate(go);
		}

		public void Dispose()
		{
			// Rikos are cleared while the test settings still apply. Restoring the settings and
			// the generator comes next, and the fresh world starts last.
			Clear();
			foreach (GameObject go in _made) Object.DestroyImmediate(go);
			for (int i = _saved.Count - 1; i >= 0; i--) _saved[i].entry.BoxedValue = _saved[i].value;
			WorldGenerator generator = WorldGenerator.instance;
			(generator.m_height, generator.m_biome, generator.m_lava) = _generator;
			Player.m_localPlayer = _localBefore;
			_game.Net.Awake();
		}
	}

	private static ZDO ZdoOf(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

	private static void Empty(Inventory inventory)
	{
		// The removal loop iterates a copy of the items, so each removal leaves the sequence being
		// walked unchanged.
		foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList()) inventory.RemoveItem(item);
	}

	[Fact]
	public void InitBindsEachBiomesSettingsAndTheLootTableEditorWritesItsRowsBack()
	{
		Assert.Equal(Magic_SupremacyPlugin.Toggle.On, _game.Entry("Riko - General", "Enabled").BoxedValue);
		foreach (string biome in new[] { "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" })
		{
			// Each biome section holds twelve settings, and its default loot table begins with
			// FoodEitr.
			Assert.Equal(12, _game.Plugin.Config.Keys.Count(d => d.Section == "Riko - " + biome));
			Assert.StartsWith("FoodEitr", (string)_game.Entry("Riko - " + biome, "Loot Table").BoxedValue);
		}
		Assert.Equal(10f, _game.Entry("Riko - Mountain", "Spawn Min Altitude").BoxedValue);

		ConfigEntryBase loot = _game.Entry("Riko - Swamp", "Loot Table");
		object before = loot.BoxedValue;
		object attributes = loot.Description.Tags.Single();
		// The editor is the CustomDrawer delegate on the entry's single description tag, read by
		// reflection.
		var draw = (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes);
		try
		{
			// The comment line is dropped, and "broken" is kept verbatim without being drawn as
			// fields.
			loot.BoxedValue = "# a note\nTar,1,2,3\nChain,1,1,1\nbroken";
			GUI.BeginFrame();
			// Typing "9" into the fourth text field changes Tar's last column from 3. Pressing the
			// second X deletes the Chain row.
			GUI.Type(3, "9");
			GUI.Press("X", 1);
			draw(loot);
			// The deleted row is still drawn in the frame where its button is pressed; only the
			// value written back loses it.
			Assert.Equal(new[] { "Tar", "1", "2", "9", "Chain", "1", "1", "1" },
				GUI.Drawn.Where(d => d.Kind == "TextField").Select(d => d.Text));
			Assert.Equal("Tar,1,2,9\nbroken", loot.BoxedValue);

			GUI.BeginFrame();
			// Adding an entry appends the template row "ItemPrefab,1,1,1" after the existing
			// lines.
			GUI.Press("+ Add Entry");
			draw(loot);
			Assert.Equal("Tar,1,2,9\nbroken\nItemPrefab,1,1,1", loot.BoxedValue);
		}
		finally { loot.BoxedValue = before; }
	}

	[Fact]
	public void TheServerSpawnsRikosOnTheGroundAroundAPlayerInTheirBiomeUpToTheCap()
	{
		using var world = new World(_game);
		world.Set(ForestSection, "Spawn Max In World", 2);
		world.Set(ForestSection, "Spawn Min Distance", 20f);
		world.Set(ForestSection, "Spawn Max Distance", 25f);
		// 60 frames of 0.5 s give 30 s of spawn checks, yet no more than the cap of two appear.
		Engine.RunFrames(60, 0.5f);

		List<GameObject> rikos = World.Rikos;
		Assert.Equal(2, rikos.Count);
		Assert.All(rikos, riko =>
		{
			Assert.Equal(Forest + "(Clone)", riko.name);
			Vector3 offset = riko.transform.position - World.Home;
			Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 20f, 25f);
			// Rikos stand on the terrain top, at most 0.1 m above Ground.
			Assert.InRange(offset.y, 0f, 0.1f);
		});
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void OnAHostAndADedicatedServerRikosSpawnOnOpenMistlandsGround(bool dedicated)
	{
		using var world = new World(_game, Heightmap.Biome.Mistlands, "Riko - Mistlands");
		world.Set("Riko - Mistlands", "Spawn Max In World", 1);
		// Net is shared, so the dedicated flag is cleared again in finally.
		_game.Net.m_isDedicated = dedicated;
		try
		{
			Engine.RunFrames(60, 0.5f);
			Assert.Equal(World.Ground, World.Rikos.Single().transform.position.y, 0.1f);
		}
		finally { _game.Net.m_isDedicated = false; }
	}

	[Theory]
	[InlineData("water")]
	[InlineData("ocean")]
	[InlineData("altitude")]
	[InlineData("lava")]
	[InlineData("off")]
	public void NoRikoSpawnsOnWetOceanLavaOrTooLowGroundNorWhenRikoIsOff(string refusal)
	{
		bool lava = refusal == "lava";
		using var world = new World(_game, lava ? Heightmap.Biome.AshLands : Heightmap.Biome.BlackForest,
			lava ? "Riko - Ashlands" : ForestSection);
		switch (refusal)
		{
			case "water":
				GameObject water = world.Make("Water", World.Home, "Water");
				water.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
				// The water surface lies 0.5 m above the ground, so the ground counts as
				// underwater.
				water.AddComponent<WaterVolume>().m_surfaceHeight = World.Ground + 0.5f;
				break;
			case "ocean":
				Heightmap map = world.Make("Heightmap", World.Home).AddComponent<Heightmap>();
				(map.m_size, map.m_biome, map.m_oceanDepth) = (400f, Heightmap.Biome.BlackForest, 2f);
				break;
			case "altitude":
				// The minimum altitude of 31 is above the ground height of 30.
				world.Set(ForestSection, "Spawn Min Altitude", World.Ground + 1f);
				break;
			case "lava":
				// The lava refusal uses the Ashlands section, because lava is set on an Ashlands
				// generator.
				WorldGenerator.instance.m_lava = 0.9f;
				break;
			case "off":
				world.Set("Riko - General", "Enabled", Magic_SupremacyPlugin.Toggle.Off);
				break;
		}
		Engine.RunFrames(60, 0.5f);
		Assert.Empty(World.Rikos);
	}

	[Fact]
	public void ASpawnedRikoHasTheConfiguredSizeAndItsLootFromTheValidLinesOfItsTable()
	{
		using var world = new World(_game);
		world.Set(ForestSection, "Spawn Max In World", 1);
		world.Set(ForestSection, "Container Width", 3);
		world.Set(ForestSection, "Container Height", 2);
		world.Set(ForestSection, "Container Loot Min", 3);
		world.Set(ForestSection, "Container Loot Max", 3);
		world.Set(ForestSection, "Loot Table",
			"# a comment\n// another\nPageArcane_DO,1,2\nPageArcane_DO,x,2,5\nPageArcane_DO,1,2,many\nNoSuchItem_DO,1,1,50\r\nDimEitrRemnant_DO,2,2,1");
		Engine.RunFrames(60, 0.5f);

		Inventory inventory = World.Rikos.Single().GetComponent<Container>().GetInventory();
		Assert.Equal((3, 2), (inventory.m_width, inventory.m_height));
		Assert.All(inventory.GetAllItems(), item => Assert.Equal("DimEitrRemnant_DO", item.m_dropPrefab.name));
		// Three loot rolls of the only valid row, each a stack of 2, make 6 items.
		Assert.Equal(3 * 2, inventory.GetAllItems().Sum(item => item.m_stack));

		// A Riko loaded later takes the size configured by then.
		world.Set(ForestSection, "Container Width", 5);
		// The container size is read when a Riko loads, not when it was spawned.
		inventory = World.Load(World.Home).GetComponent<Container>().GetInventory();
		Assert.Equal((5, 2), (inventory.m_width, inventory.m_height));
	}

	[Fact]
	public void ClosingAnEmptiedRikoPlaysTheVanishEffectAndDestroysItASecondLater()
	{
		using var world = new World(_game, player: false);
		GameObject riko = World.Load(World.Home);
		ZDO zdo = ZdoOf(riko);
		Container container = riko.GetComponent<Container>();
		InventoryGui.instance.Show(container);
		InventoryGui.instance.Hide();
		// Opening and closing a Riko that still holds loot leaves it there after 1.5 s, with no
		// vanish effect.
		Engine.RunFrames(15, 0.1f);
		Assert.True(riko);
		Assert.Empty(World.Named("fx_riko_disappear_DO"));

		InventoryGui.instance.Show(container);
		Empty(container.GetInventory());
		InventoryGui.instance.Hide();
		Assert.True(riko);
		// Closing it emptied plays the effect at once but keeps the Riko for now.
		Assert.Single(World.Named("fx_riko_disappear_DO"));
		// After 1.2 s both the object and its ZDO are gone.
		Engine.RunFrames(12, 0.1f);
		Assert.False(riko);
		Assert.False(zdo.IsValid());
	}

	[Fact]
	public void TheEmptyWatcherRemovesARikoEmptiedWithoutBeingClosed()
	{
		using var world = new World(_game, player: false);
		GameObject riko = World.Load(World.Home);
		Empty(riko.GetComponent<Container>().GetInventory());
		// Within 1.5 s, a Riko emptied without any opening or closing is removed with the vanish
		// effect.
		Engine.RunFrames(15, 0.1f);
		Assert.False(riko);
		Assert.Single(World.Named("fx_riko_disappear_DO"));
	}

	[Fact]
	public void AMarkedRikoThatLoadsAgainLaterIsDestroyed()
	{
		using var world = new World(_game, player: false);
		GameObject riko = World.Load(World.Home);
		ZDO zdo = ZdoOf(riko);
		Container container = riko.GetComponent<Container>();
		InventoryGui.instance.Show(container);
		Empty(container.GetInventory());
		InventoryGui.instance.Hide();
		// Destroying only the GameObject unloads it. Its marked ZDO outlives the 1.5 s wait.
		Object.DestroyImmediate(riko);
		Engine.RunFrames(15, 0.1f);
		Assert.True(zdo.IsValid());

		// Setting m_initZDO makes the next ZNetView adopt the saved ZDO, as when the Riko loads
		// again.
		ZNetView.m_initZDO = zdo;
		GameObject again = World.Load(World.Home);
		// The marked ZDO is destroyed during the load itself; the GameObject goes a frame later.
		Assert.False(zdo.IsValid());
		Engine.RunFrame();
		Assert.False(again);
	}

	[Fact]
	public void UnloadedRikosArePurgedOnceTheyAreTwentyMinutesOldAndUnseen()
	{
		// The player is in a biome without Riko, far from them. Two lie in other sectors, which the
		// purge reads a frame each, while a loaded one at home keeps the destroy scan running.
		using var world = new World(_game, Heightmap.Biome.None, hot: false);
		World.Load(World.Home);
		List<ZDO> zdos = new[] { -300f, 150f }.Select(x =>
		{
			GameObject riko = World.Load(World.Home + new Vector3(x, 0f, 0f));
			ZDO zdo = ZdoOf(riko);
			Object.DestroyImmediate(riko);
			return zdo;
		}).ToList();
		// 300 frames of 2 s make 600 s, half of the twenty minutes, and both ZDOs survive.
		Engine.RunFrames(300, 2f);
		Assert.All(zdos, zdo => Assert.True(zdo.IsValid()));
		// At 2 s a frame, the remaining 600 s take 300 more frames; the cap of 375 leaves
		// headroom, and the loop stops once either ZDO goes.
		for (int i = 0; i < 375 && zdos.All(zdo => zdo.IsValid()); i++) Engine.RunFrame(2f);
		Assert.All(zdos, zdo => Assert.False(zdo.IsValid()));   // both in the same pass
	}

	[Fact]
	public void ALoadedRikoShowsItsPinOnTheMinimapUntilItGoesOrRikoIsSwitchedOff()
	{
		using var world = new World(_game, player: false);
		Sprite icon = Magic_SupremacyPlugin.PinSprites["PinRiko_DO"];
		GameObject first = World.Load(World.Home);
		GameObject second = World.Load(World.Home + new Vector3(10f, 0f, 0f));
		Engine.RunFrame();
		List<Minimap.PinData> pins = Minimap.instance.m_pins.Where(p => p.m_icon == icon).ToList();
		// The pins appear in load order at each Riko's position and are not saved with the map.
		Assert.Equal(new[] { first.transform.position, second.transform.position }, pins.Select(p => p.m_pos));
		Assert.All(pins, p => Assert.False(p.m_save));

		Object.DestroyImmediate(first);
		// The first pin goes as soon as its Riko is destroyed, with no frame needed.
		Assert.Equal(new[] { pins[1] }, Minimap.instance.m_pins.Where(p => p.m_icon == icon));
		world.Set("Riko - General", "Enabled", Magic_SupremacyPlugin.Toggle.Off);
		// Switching Riko off removes all remaining pins on the next frame.
		Engine.RunFrame();
		Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_icon == icon);
	}

	[Fact]
	public void ANewRikoIsSetBackOntoTheGroundWhileItSettles()
	{
		using var world = new World(_game);
		world.Set(ForestSection, "Spawn Max In World", 1);
		// This waits up to 400 frames of 0.05 s, 20 s in all, for the first spawn.
		for (int i = 0; i < 400 && World.Rikos.Count == 0; i++) Engine.RunFrame(0.05f);
		GameObject riko = World.Rikos.Single();
		// The terrain under it loads in higher just after the spawn.
		world.Terrain.transform.position += Vector3.up * 0.4f;
		Engine.RunFrames(10, 0.05f);
		// Within 0.5 s the Riko follows the raised ground, to Ground + 0.4 + 0.05, checked to
		// three decimals.
		Assert.Equal(World.Ground + 0.4f + 0.05f, riko.transform.position.y, 3);
	}

	[Fact]
	public void ARikoGreetsOnceThenSaysEachOfItsLinesOnceKeepingItsPlaceInItsZdo()
	{
		// Speech is tested with a local player 2 m from the Riko, and without timed spawning.
		using var world = new World(_game, hot: false, localPlayer: true);
		Vector3 near = World.Home + new Vector3(2f, 0f, 0f);
		List<string> Said(GameObject talker, int times)
		{
			// Each call speaks the given number of times, then returns every chat line that talker
			// has said so far.
			for (int i = 0; i < times; i++) talker.GetComponent<RandomSpeak>().Speak();
			return Chat.instance.m_npcTexts.Where(t => t.m_talker == talker).Select(t => t.m_text).ToList();
		}

		GameObject riko = World.Load(near);
		// The first line is the greeting; the other five come from the pool.
		List<string> first = Said(riko, 6);
		ZDO zdo = ZdoOf(riko);
		Object.DestroyImmediate(riko);
		// Reloading onto the same ZDO continues the speaker's place in its lines rather than
		// restarting it.
		ZNetView.m_initZDO = zdo;
		List<string> later = Said(World.Load(near), 12);

		Assert.Equal("$encounter_riko_blackforest_text_1_DO", first[0]);
		var expected = Enumerable.Range(2, 4).Select(i => $"$encounter_riko_blackforest_text_{i}_DO")
			.Concat(Enumerable.Range(1, 12).Select(i => $"$encounter_riko_general_text_{i}_DO"));
		// The pool holds 4 biome lines and 12 general ones. The 5 lines after the greeting plus
		// the first 11 after reload cover all 16 exactly once.
		Assert.Equal(expected.OrderBy(t => t), first.Skip(1).Concat(later.Take(11)).OrderBy(t => t));
		// The twelfth line after reload begins a new round drawn from the same pool, without the
		// greeting.
		Assert.Contains(later[11], expected);

		GameObject boar = world.Make("Boar", near);
		// An ordinary RandomSpeak on any other object still says its own texts.
		boar.AddComponent<RandomSpeak>().m_texts = new[] { "$boar_grunt" };
		Assert.Equal(new[] { "$boar_grunt" }, Said(boar, 1));
	}

	[Fact]
	public void ANewWorldRestartsTheSpawnTimersWithTheirStartGrace()
	{
		using var world = new World(_game);
		for (int i = 0; i < 60 && World.Rikos.Count == 0; i++) Engine.RunFrame(0.5f);
		Assert.NotEmpty(World.Rikos);

		World.Clear();
		// Starting a new world resets the spawn timers the Clear left behind.
		_game.Net.Awake();
		// No Riko appears within 9 s of the restart, but one appears within a further 10 s.
		Engine.RunFrames(18, 0.5f);
		Assert.Empty(World.Rikos);
		Engine.RunFrames(20, 0.5f);
		Assert.NotEmpty(World.Rikos);
	}
}
