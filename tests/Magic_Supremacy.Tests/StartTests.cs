/*
 * Checks what the plug-in's start leaves behind: the general settings written to the file, Harmony
 * patches owned by the plug-in's id, and registered items. It also runs the example program
 * separately and expects it to exit cleanly, log no exception and save its config.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

[Collection("Game")]
public class StartTests
{
	private readonly GameFixture _game;
	public StartTests(GameFixture game) => _game = game;

	[Fact]
	public void AwakeWritesTheGeneralSettingsPatchesTheGameAndRegistersTheItems()
	{
		string cfg = File.ReadAllText(GameFixture.ConfigFilePath);
		Assert.Contains("[General]", cfg);
		Assert.Contains("Lock Configuration = On", cfg);
		Assert.Contains("Enable Generated Configs = Off", cfg);
		Assert.Contains("Use Custom Resources = On", cfg);

		var patched = Harmony.GetAllPatchedMethods()
			.Where(m => Harmony.GetPatchInfo(m).Owners.Contains("Solrirex.Magic_Supremacy")).ToList();
		Assert.Contains(patched, m => m.DeclaringType == typeof(ZNet) && m.Name == nameof(ZNet.OnNewConnection));
		Assert.Contains(patched, m => m.DeclaringType == typeof(Player) && m.Name == "Update");

		Assert.NotNull(ObjectDB.instance.GetItemPrefab("StaffFrostcallerShotgun_DO"));
	}

	[Fact]
	public void TheExampleRunsToItsEndAndLogsAwake()
	{
		string dir = Path.Combine(GameFixture.Root, "example");
		int exitCode = GameFixture.RunExample(dir, out string output);

		Assert.Equal(0, exitCode);
		Assert.DoesNotContain("Exception", output);
		// The extended-inventory mod is registered only in the test process, so the separate run
		// falls back to the Utility slot.
		Assert.Contains("[Tome] AzuExtendedPlayerInventory not detected. Falling back to Utility slot.", output);
		Assert.Contains("Config saved to", output);
	}
}
