// Inspiration (issue 8): points from the active sources, their sound and HUD icon, attack costs,
// tooltips, the definition lists and packs, the list editor and the overlay, as the game's calls
// reach InspirationSystem, InspirationSystemConfigs and InspirationSystemUI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Magic_Supremacy;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Each test registers an undo action whenever it changes a setting, spawns a player or swaps an
/// icon. Dispose runs these actions newest first, so state comes back in the reverse order of the
/// changes.
/// </summary>
[Collection("Game")]
public class InspirationTests : IDisposable
{
	private const string General = "Inspiration - General", Lists = "Inspiration - Magic Supremacy", UI = "Inspiration - UI";
	/// <summary>
	/// Status effects are looked up by the stable hash of their names.
	/// </summary>
	private static readonly int FrostTome = "SE_FrostcallerTome_DO".GetStableHashCode();
	private static readonly int Icon = "SE_Inspiration_DO".GetStableHashCode();
	private readonly GameFixture _game;
	private readonly List<Action> _undo = new();

	public InspirationTests(GameFixture game) => _game = game;

	public void Dispose()
	{
		// Running the list backwards removes the sounds, then destroys the player, then puts back
		// the previous local player.
		for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
	}

	private void Set<T>(string section, string key, T value)
	{
		var entry = (ConfigEntry<T>)_game.Entry(section, key);
		// The old value is captured before writing. If a test sets the same key twice, the later
		// undo runs first and the earlier one then restores the original.
		T old = entry.Value;
		_undo.Add(() => entry.Value = old);
		entry.Value = value;
	}

	private Player Spawn()
	{
		Player local = Player.m_localPlayer;
		_undo.Add(() => Player.m_localPlayer = local);
		Player player = GameFixture.SpawnPlayer(new Vector3(5f, 0f, 7f));
		_undo.Add(() => Object.DestroyImmediate(player.gameObject));
		// The sounds are searched for when Dispose runs, so sounds spawned after Spawn are also
		// removed.
		_undo.Add(() => PointSounds().ForEach(t => Object.DestroyImmediate(t.gameObject)));
		return player;
	}

	private static List<Transform> PointSounds()
		=> Object.FindObjectsOfType<Transform>().Where(t => t.name == "sfx_inspiration_gain_DO(Clone)").ToList();

	/// <summary>Equips the Frostcaller tome, whose equip effect activates, +30 %, +3 max.</summary>
	private static ItemDrop.ItemData EquipTome(Player player) => GameFixture.Equip(player, "ArmorFrostcallerTome_DO");

	/// <summary>A local player with the tome: 1.3 progress a second, 10 a point, at most 4 points.</summary>
	private Player GainingPlayer()
	{
		Set(General, "Inspiration progress per Point", 10f);
		Player player = Spawn();
		EquipTome(player);
		return player;
	}

	private static InspirationSystem.InspirationController Controller(Player p) => p.GetComponent<InspirationSystem.InspirationController>();

	/// <summary>
	/// Returns the current points and the current max together.
	/// </summary>
	private static (int, int) Points(Player p) => (Controller(p).GetCurrentPoints(), Controller(p).GetCurrentMaxPoints());

	private static void Attack(Player p, bool secondary)
	{
		// Holds the attack input for exactly one frame, then clears every input so the next call
		// starts from released buttons.
		p.SetControls(Vector3.zero, !secondary, false, secondary, false, false);
		Engine.RunFrame();
		p.SetControls(Vector3.zero, false, false, false, false, false);
	}

	private static string Tooltip(string prefab)
	{
		GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
		// Builds the quality-1 tooltip on a clone of the prefab's item, with the prefab linked to
		// it.
		ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
		item.m_dropPrefab = go;
		return ItemDrop.ItemData.GetTooltip(item, 1, false, 1f);
	}

	[Fact]
	public void PointsGrowFromTheActiveSourcesUpToTheirCapAndClearWithoutAnActivator()
	{
		Set(General, "Inspiration progress per Point", 10f);
		Player p = Spawn();
		GameFixture.Equip(p, "ArmorInspirationTrinketAshlands_DO"); // item source: +20 %, +1 max, activates nothing
		// For 20 s only the trinket is worn. It adds speed and max but activates nothing, so the
		// controller stays inactive.
		Engine.RunFrames(20, 1f);
		Assert.False(Controller(p).IsActive());

		ItemDrop.ItemData tome = EquipTome(p);
		Engine.RunFrames(7, 1f); // 7 s at 1.5/s: one point (the base rate, or one bonus alone, gives none)
		Assert.Equal((1, 5), Points(p));
		Engine.RunFrames(60, 1f);
		// After 60 more seconds the points reach the cap and stop there.
		Assert.Equal((5, 5), Points(p));
		Set(General, "Inspiration base max Points", 6);
		Engine.RunFrames(60, 1f);
		// Raising the base setting lifts the cap, and the points fill up to the new cap.
		Assert.Equal((8, 8), Points(p));

		// Removing the only activator clears the points at once rather than draining them.
		p.UnequipItem(tome);
		Engine.RunFrame(1f);
		Assert.False(Controller(p).IsActive());
		Assert.Equal(0, Controller(p).GetCurrentPoints());
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void EachPointGainedSoundsAtThePlayerUnlessSwitchedOff(bool sound)
	{
		Set(General, "Enable Inspiration Point gain sound", sound);
		Player p = GainingPlayer();
		Engine.RunFrames(16, 1f); // two points
		List<Transform> sfx = PointSounds();
		// One sound per point gained, each placed at the player's position.
		Assert.Equal(sound ? 2 : 0, sfx.Count);
		Assert.All(sfx, t => Assert.Equal(p.transform.position, t.position));
	}

	[Fact]
	public void WhileActiveTheHudIconShowsPointsOfMax()
	{
		Player p = GainingPlayer();
		// 10 s at 1.3 per second is 13 progress: one point, shown against the max of 4.
		Engine.RunFrames(10, 1f);
		StatusEffect icon = p.GetSEMan().GetStatusEffect(Icon);
		Assert.Equal("1/4", icon.GetIconText());
		Assert.Equal("Se inspiration tooltip\n1/4", icon.GetTooltipString());

		// Removing the tome's effect leaves no activator, and the icon effect is gone after the
		// next frame.
		p.GetSEMan().RemoveStatusEffect(FrostTome);
		Engine.RunFrame(1f);
		Assert.False(p.GetSEMan().HaveStatusEffect(Icon));
	}

	[Fact]
	public void AConsumerAttackIsRefusedWithoutEnoughPointsAndSpendsThemWhenItStarts()
	{
		Player p = GainingPlayer();
		GameFixture.Equip(p, "StaffFrostcallerShotgun_DO"); // primary free, secondary 4
		// Counts the messages already on the HUD so only those from this attack are compared.
		int shown = MessageHud.instance.m_messages.Count;
		Attack(p, secondary: true);
		// The refused secondary starts no attack. The primary costs nothing, so it starts.
		Assert.Null(p.m_currentAttack);
		Assert.Equal(new[] { "$msg_not_enough_inspiration_DO" }, MessageHud.instance.m_messages.Skip(shown));
		Assert.Equal(MessageHud.MessageType.Center, MessageHud.instance.m_lastMessageType);
		Attack(p, secondary: false);
		Assert.NotNull(p.m_currentAttack);

		// 40 s give 52 progress, capped at 4 points, exactly the secondary's cost. Starting the
		// attack then spends all four.
		Engine.RunFrames(40, 1f);
		Assert.Equal((4, 4), Points(p));
		Attack(p, secondary: true);
		Assert.True(p.m_currentAttackIsSecondary);
		Assert.Equal(0, Controller(p).GetCurrentPoints());
	}

	[Fact]
	public void SwitchedOffTheSystemClearsThePointsAndTheIconAndChargesNoAttack()
	{
		Player p = GainingPlayer();
		GameFixture.Equip(p, "StaffFrostcallerShotgun_DO");
		Engine.RunFrames(10, 1f);
		// With the system off, the secondary below starts with zero points, so no cost is charged.
		Set(General, "Enable Inspiration System", false);
		Engine.RunFrames(40, 1f);
		Assert.False(Controller(p).IsActive());
		Assert.Equal(0, Controller(p).GetCurrentPoints());
		Assert.False(p.GetSEMan().HaveStatusEffect(Icon));
		Attack(p, secondary: true);
		Assert.True(p.m_currentAttackIsSecondary);
	}

	[Fact]
	public void ItemTooltipsOfSourcesGetTheirLinesAndOfConsumersTheCosts()
	{
		Assert.Contains("\n<color=#FFFFFF>Inspiration gain speed</color>: <color=#00E0C6>+20%</color>" +
			"\n<color=#FFFFFF>Inspiration max bonus</color>: <color=#00E0C6>+1</color>", Tooltip("ArmorInspirationTrinketAshlands_DO"));
		Assert.EndsWith("\n\n<color=#00E0C6>Inspiration costs</color>" +
			"\n<color=#FFFFFF>Secondary attack</color>: <color=#00E0C6>4</color>", Tooltip("StaffFrostcallerShotgun_DO"));
	}

	[Theory]
	[InlineData(typeof(StatusEffect))]
	[InlineData(typeof(SE_Stats))]
	[InlineData(typeof(SE_Shield))]
	public void StatusEffectTooltipsOfSourcesGetTheirLines(Type kind)
	{
		// The same lines are expected for the base type and both subclasses, each created under
		// the tome effect's name.
		var se = (StatusEffect)ScriptableObject.CreateInstance(kind);
		se.name = "SE_FrostcallerTome_DO";
		Assert.Contains("<color=#00E0C6>Inspiration activates</color>" +
			"\n<color=#FFFFFF>Inspiration gain speed</color>: <color=#00E0C6>+30%</color>" +
			"\n<color=#FFFFFF>Inspiration max bonus</color>: <color=#00E0C6>+3</color>", se.GetTooltipString());
	}

	[Fact]
	public void AChangedListRebuildsTheDefinitionsAtOnceSkippingMalformedLines()
	{
		// The first source line lacks a field, so its display name is read as the type; the first consumer line lacks two.
		Set(Lists, "Sources", "Ring|Item|ArmorInspirationTrinketAshlands_DO|true|50\nRing|Item|ArmorInspirationTrinketAshlands_DO|false|0|3");
		Set(Lists, "Consumers", "StaffFrostcallerShotgun_DO|5\nFrostspike|StaffFrostcallerShotgun_DO|2|0");
		// The ring keeps only its well-formed line: it does not activate, its zero speed gets no
		// line, and its max bonus is +3.
		string ring = Tooltip("ArmorInspirationTrinketAshlands_DO");
		Assert.DoesNotContain("activates", ring);
		Assert.DoesNotContain("gain speed", ring);
		Assert.Contains("Inspiration max bonus</color>: <color=#00E0C6>+3</color>", ring);
		// The staff's well-formed line gives the main attack 2. Its secondary cost of 0 gets no
		// line.
		Assert.EndsWith("costs</color>\n<color=#FFFFFF>Main attack</color>: <color=#00E0C6>2</color>", Tooltip("StaffFrostcallerShotgun_DO"));
	}

	[Fact]
	public void ADefinitionPackAtStartGetsItsEditableCopyAndItsEntriesInTheMainConfig()
	{
		string root = Path.Combine(GameFixture.Root, "inspiration-packs");
		string folder = Path.Combine(root, "config", "SolvaVio", "Inspiration");
		Directory.CreateDirectory(Path.Combine(folder, "Definitions"));
		// A pack has a comment line plus [Sources] and [Consumers] sections. The [Other] section
		// and its line are expected to be skipped.
		const string pack = "# a pack\n[Sources]\nCool Ring|Item|CoolRing_DO|true|10|2\n[Other]\nskipped\n[Consumers]\nCool Staff|CoolStaff_DO|1|2\n";
		File.WriteAllText(Path.Combine(folder, "Definitions", "Cool_Mod.Inspiration.cfg"), pack);
		// Both files hold the same text and differ only by name, so any difference in their
		// handling comes from the file name.
		File.WriteAllText(Path.Combine(folder, "Definitions", "YourModName.Inspiration.cfg"), pack);

		int exitCode = GameFixture.RunExample(root, out string output);
		// The run's output is the failure message, so a failed start shows its log.
		Assert.True(exitCode == 0 && Directory.Exists(Path.Combine(folder, "Configs")), output);

		string copy = File.ReadAllText(Path.Combine(folder, "Configs", "Cool_Mod.Inspiration.cfg"));
		// The copy's sections carry the pack file's name. The main config's section turns the
		// underscore into a space.
		Assert.Contains("[Inspiration - Cool_Mod.Inspiration - Sources]", copy);
		Assert.Contains("Sources = Cool Ring|Item|CoolRing_DO|true|10|2" + Environment.NewLine, copy);
		Assert.Contains("Consumers = Cool Staff|CoolStaff_DO|1|2" + Environment.NewLine, copy);
		Assert.False(File.Exists(Path.Combine(folder, "Configs", "YourModName.Inspiration.cfg")));
		Assert.Contains("[Inspiration - Cool Mod]", File.ReadAllText(Path.Combine(root, "config", "Solrirex.Magic_Supremacy.cfg")));
	}

	/// <summary>The configuration manager's window: each frame it calls the entry's CustomDrawer.</summary>
	private sealed class ConfigWindow : MonoBehaviour
	{
		public ConfigEntryBase Entry;

		/// <summary>
		/// Finds, by reflection, the one tag with a CustomDrawer field and calls it with the entry.
		/// Single fails if no tag, or more than one, has such a field.
		/// </summary>
		private void OnGUI()
			=> Entry.Description.Tags.Select(t => t?.GetType().GetField("CustomDrawer")?.GetValue(t))
				.OfType<Action<ConfigEntryBase>>().Single()(Entry);
	}

	[Fact]
	public void TheListEditorDrawsTheRowsAndItsButtonsEditAddDeleteAndRestoreThem()
	{
		var sources = (ConfigEntry<string>)_game.Entry(Lists, "Sources");
		// Setting the entry to its own value registers an undo, so every edit below is reverted.
		Set(Lists, "Sources", sources.Value);
		var window = new GameObject("ConfigurationManager").AddComponent<ConfigWindow>();
		_undo.Add(() => Object.DestroyImmediate(window.gameObject));
		window.Entry = sources;
		// Rows are the newline-separated lines of the entry's value.
		string Row(int i) => sources.Value.Split('\n')[i];

		Engine.RunFrame();
		// A collapsed row shows name, type, Activates, speed and max, separated by bars.
		Assert.Contains(GUI.Drawn, d => d.Text == "Frostcaller Tome  |  StatusEffect  |  Activates  |  +30%  |  +3 Max");
		GUI.Press("▶");
		Engine.RunFrame();
		GUI.Type(3, "5"); // the first row's Max Bonus
		Engine.RunFrame();
		// The typed 5 replaces only the last field of row 0.
		Assert.Equal("Inspiration Ring SE|StatusEffect|SE_InspirationTrinket_DO|false|600|5", Row(0));
		GUI.Press("R");
		Engine.RunFrame();
		// R restores the row's default, which ends in 600|0.
		Assert.EndsWith("|600|0", Row(0));
		GUI.Press("X");
		GUI.Press("+ Add Source");
		Engine.RunFrame();
		// X deletes the first row, so the next one moves up, and the add button appends a default
		// line at the end.
		Assert.StartsWith("Inspiration Ring Mistlands|", Row(0));
		Assert.EndsWith("\nNew Source|StatusEffect|Prefab or Status Effect|false|0|0", sources.Value);
		GUI.Press("Restore All Defaults");
		Engine.RunFrame();
		Assert.Equal(sources.DefaultValue, sources.Value);
	}

	[Fact]
	public void TheOverlayDrawsTheIconAndTheProgressTextAsTheSettingsOfEachFrameSay()
	{
		StatusEffect se = InspirationSystem.GetVisualStatusEffect();
		Sprite blank = se.m_icon;
		// A named 64 by 64 texture gives the icon an image that the drawn texture can be matched
		// against.
		se.m_icon = Sprite.Create(new Texture2D(64, 64) { name = "InspirationIcon" });
		_undo.Add(() => se.m_icon = blank);
		Player p = GainingPlayer();
		Engine.RunFrames(12, 1f); // one point of 4, 5.6 of 10 toward the next
		(GUIDrawn icon, GUIDrawn text) Frame()
		{
			// A tiny frame time redraws without adding noticeable progress.
			Engine.RunFrame(0.0001f);
			return (GUI.Drawn.SingleOrDefault(d => d.Kind == "Texture"), GUI.Drawn.SingleOrDefault(d => d.Kind == "Label"));
		}

		var (icon, text) = Frame();
		Assert.Same(se.m_icon.texture, icon.Image);
		// 5.6 of 10 progress shows as the rounded percent 56%.
		Assert.Equal("56%", text.Text);

		Set(UI, "InspirationUiPosX", 10f);
		Set(UI, "InspirationUiPosY", 20f);
		Set(UI, "InspirationUiIconScale", 1f);
		Set(UI, "InspirationUiTextOffsetX", 5f);
		Set(UI, "InspirationUiTextOffsetY", 6f);
		Set(UI, "InspirationUiTextFontSize", 20);
		Set(UI, "InspirationUiTextColor", "#FF0000");
		Set(UI, "InspirationUiProgressTextMode", "Fraction");
		(icon, text) = Frame();
		// Scale 1 draws 32 by 32, and Y counts from the screen's bottom: height minus 20 minus 32
		// gives height minus 52.
		Assert.Equal(new Rect(10f, Screen.height - 52f, 32f, 32f), icon.Place);
		// The text sits at the icon's position plus its offsets: x is 10 + 5 = 15, and y is height
		// − 52 − 6 = height − 58. Fraction mode shows the 5.6 progress as 6/10.
		Assert.Equal(("6/10", new Rect(15f, Screen.height - 58f, 32f, 32f)), (text.Text, text.Place));
		Assert.Equal((20, new Color(1f, 0f, 0f, 1f)), (text.Style.fontSize, text.Style.normal.textColor));
		Set(UI, "InspirationUiProgressTextMode", "Points");
		Assert.Equal("1/4", Frame().text.Text);
		Set(UI, "InspirationUiProgressTextMode", "Hidden");
		(icon, text) = Frame();
		Assert.NotNull(icon);
		Assert.Null(text);

		// With the UI off, nothing is drawn. Once it is back on, it still draws nothing after the
		// activator is gone.
		Set(UI, "EnableCustomUi", false);
		Frame();
		Assert.Empty(GUI.Drawn);
		Set(UI, "EnableCustomUi", true);
		p.GetSEMan().RemoveStatusEffect(FrostTome);
		Engine.RunFrame(1f);
		Assert.Empty(GUI.Drawn);
	}
}
