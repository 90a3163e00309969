// The game as the tests run it: the plug-in loaded once through the loader replacement (Harmony
// patches cannot be applied twice in one process), and the game's databases awake. Every test
// class joins the "Game" collection, so they share this one game and run one after another.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Magic_Supremacy;
using UnityEngine;
using Xunit;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

public sealed class GameFixture : IDisposable
{
	public static readonly string Root = Path.Combine(Path.GetTempPath(), "magic-supremacy-tests-" + Environment.ProcessId);
	public static string ConfigFilePath => Path.Combine(Paths.ConfigPath, "Solrirex.Magic_Supremacy.cfg");

	/// <summary>Groups switched off in the config file before start, for the content-switch tests.</summary>
	public const string PreStartConfig =
		"[Content - Resources]\nEnable Spirits = Off\n" +
		"[Content - Consumables]\nEnable Potions = Off\n" +
		"[Content - Building]\nEnable Magic Weaver Extensions = Off\n";

	public Magic_SupremacyPlugin Plugin { get; }
	/// <summary>This process is the server of a local game.</summary>
	public ZNet Net { get; }

	public GameFixture()
	{
		Paths.BepInExRootPath = Root;
		Directory.CreateDirectory(Paths.ConfigPath);
		File.WriteAllText(ConfigFilePath, PreStartConfig);
		// The extended-inventory mod is loaded before this plug-in, as its soft dependency asks.
		const string azu = "Azumatt.AzuExtendedPlayerInventory";
		Chainloader.PluginInfos[azu] = new PluginInfo(new BepInPlugin(azu, "AzuExtendedPlayerInventory", "1.0.0"));
		UnityEngine.Random.InitState(1);
		Plugin = (Magic_SupremacyPlugin)Chainloader.LoadPlugins(typeof(Magic_SupremacyPlugin).Assembly).Single();
		Net = new GameObject("_ZNet").AddComponent<ZNet>();
		new GameObject("_NetScene").AddComponent<ZNetScene>();
		var main = new GameObject("_GameMain");
		main.AddComponent<ObjectDB>();
		main.AddComponent<ZoneSystem>();
		main.AddComponent<Chat>();
		main.AddComponent<EnvMan>();
		main.AddComponent<Hud>();
		main.AddComponent<MessageHud>();
		main.AddComponent<Minimap>();
		main.AddComponent<InventoryGui>();
		WorldGenerator.instance = new WorldGenerator();
	}

	/// <summary>A player as the game's player prefab makes one: body, collider, network view, animation.</summary>
	public static Player SpawnPlayer(Vector3 position, bool local = true)
	{
		var go = new GameObject("Player");
		go.transform.position = position;
		go.AddComponent<Rigidbody>();
		go.AddComponent<CapsuleCollider>();
		go.AddComponent<ZNetView>();
		go.AddComponent<ZSyncAnimation>();
		go.AddComponent<CharacterAnimEvent>();
		Player player = go.AddComponent<Player>();
		if (local) Player.m_localPlayer = player;
		return player;
	}

	/// <summary>Gives the player an item of the ObjectDB and equips it.</summary>
	public static ItemDrop.ItemData Equip(Player player, string prefabName)
	{
		ItemDrop.ItemData item = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefabName), 1);
		player.EquipItem(item);
		return item;
	}

	/// <summary>Runs the start (the example program) as its own process, with root as the loader's folder.</summary>
	public static int RunExample(string root, out string output)
	{
		var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" \"{root}\"")
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		using Process run = Process.Start(start);
		output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
		run.WaitForExit();
		return run.ExitCode;
	}

	public void Dispose()
	{
		try { Directory.Delete(Root, true); }
		catch (IOException) { }
	}

	public ConfigEntryBase Entry(string section, string key) => Plugin.Config[new ConfigDefinition(section, key)];
}
