// The game as the tests run it: the plug-in loaded once through the loader replacement (Harmony
// patches cannot be applied twice in one process), and the game's databases awake. Every test
// class joins the "Game" collection, so they share this one game and run one after another.
using System;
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

public sealed class GameFixture
{
	public static readonly string Root = Path.Combine(Path.GetTempPath(), "magic-supremacy-tests-" + Environment.ProcessId);
	public static string ConfigFilePath => Path.Combine(Paths.ConfigPath, "Solrirex.Magic_Supremacy.cfg");

	/// <summary>Groups switched off in the config file before start, for the content-switch tests.</summary>
	public const string PreStartConfig =
		"[Content - Resources]\nEnable Spirits = Off\n" +
		"[Content - Consumables]\nEnable Potions = Off\n" +
		"[Content - Building]\nEnable Magic Weaver Extensions = Off\n";

	public Magic_SupremacyPlugin Plugin { get; }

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
		new GameObject("_NetScene").AddComponent<ZNetScene>();
		new GameObject("_GameMain").AddComponent<ObjectDB>();
	}

	public ConfigEntryBase Entry(string section, string key) => Plugin.Config[new ConfigDefinition(section, key)];
}
