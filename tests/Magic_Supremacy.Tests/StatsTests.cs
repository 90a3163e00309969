// Gear stats (issue 9): the bonuses of the ExtraStats and ItemDropExtendedStats lists, each seen
// with the gear (or effect) and without it.
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// The shared "Game" collection gives every test here the same GameFixture, and xUnit runs the
/// tests of one collection one at a time, so they can change the global player and ObjectDB state
/// in turn.
/// </summary>
[Collection("Game")]
public class StatsTests
{
	/// <summary>
	/// The constructor takes the fixture only so that xUnit creates the game before any test runs;
	/// the tests reach the game through statics.
	/// </summary>
	public StatsTests(GameFixture game) { }

	/// <summary>Runs the test with a fresh local player, then destroys it and puts back the local player.</summary>
	private static void WithPlayer(Action<Player> test)
	{
		// The previous local player is saved here so that the finally block can put it back, even
		// when the test throws.
		Player before = Player.m_localPlayer;
		Player player = GameFixture.SpawnPlayer(Vector3.zero);
		try { test(player); }
		finally
		{
			// The player is destroyed at once, so the next test never meets a leftover player in
			// the scene.
			UnityEngine.Object.DestroyImmediate(player.gameObject);
			Player.m_localPlayer = before;
		}
	}

	/// <summary>
	/// The three out values are packed into a tuple, so one Assert.Equal compares all three totals
	/// exactly and a failure shows the whole triple.
	/// </summary>
	private static (float, float, float) Food(Player player)
	{
		player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
		return (hp, stamina, eitr);
	}

	[Fact]
	public void ListedGearRaisesHealthStaminaAndEitrTotalsUntilUnequipped()
	{
		WithPlayer(player =>
		{
			// The totals are read before any gear goes on, so every later check is a difference
			// from this fresh player and not a fixed number.
			var (hp, stamina, eitr) = Food(player);
			GameFixture.Equip(player, "ArmorBloodcallerCape_DO");
			ItemDrop.ItemData chest = GameFixture.Equip(player, "ArmorFrostcallerChest_DO");
			// The Bloodcaller cape adds +50 health and the Frostcaller chest adds +15 eitr, so
			// only stamina stays at its base value.
			Assert.Equal((hp + 50f, stamina, eitr + 15f), Food(player));

			GameFixture.Equip(player, "ArmorWindcallerCape_DO"); // takes the cape's shoulder slot
			// The cape's +50 health leaves with it and the Windcaller's +20 stamina comes in; the
			// chest's +15 eitr stays.
			Assert.Equal((hp, stamina + 20f, eitr + 15f), Food(player));

			// Both remaining listed items come off first, so the unlisted cape is measured against
			// the bare totals.
			player.UnequipItem(player.m_shoulderItem);
			player.UnequipItem(chest);
			GameFixture.Equip(player, "ArmorStonecallerCape_DO"); // not listed
			Assert.Equal((hp, stamina, eitr), Food(player));

			GameFixture.Equip(player, "ArmorTotemcallerUtility_DO"); // listed through its equip effect
			// Unequipping the Stonecaller cape is not needed, because it adds nothing; only the
			// utility item's +10 health shows.
			Assert.Equal((hp + 10f, stamina, eitr), Food(player));
		});
	}

	[Fact]
	public void AListedStatusEffectRaisesTheTotalsWhileActive()
	{
		WithPlayer(player =>
		{
			var (hp, stamina, eitr) = Food(player);
			int buff = "SE_BloodcallerBuff_DO".GetStableHashCode();
			player.GetSEMan().AddStatusEffect(buff);
			Assert.Equal((hp + 50f, stamina, eitr), Food(player));
			// After one 0.02 s frame, the +50 must also show in GetMaxHealth, not only in the food
			// totals.
			UnityEngine.Engine.RunFrames(1, 0.02f);
			Assert.Equal(hp + 50f, player.GetMaxHealth());

			// Removing the effect drops the bonus from the totals at once, with no frame run.
			player.GetSEMan().RemoveStatusEffect(buff);
			Assert.Equal((hp, stamina, eitr), Food(player));
		});
	}

	[Fact]
	public void SkillBonusesOfEquippedItemsAddUpForTheirSkillOnly()
	{
		WithPlayer(player =>
		{
			// The base level is written straight into the skill table, so the sums below start
			// from a known 10.
			player.GetSkills().m_skillLevels[Skills.SkillType.BloodMagic] = 10f;
			ItemDrop.ItemData cape = GameFixture.Equip(player, "ArmorBloodcallerCape_DO");
			GameFixture.Equip(player, "ArmorBloodcallerTrinket_DO");
			GameFixture.Equip(player, "ArmorFrostcallerHelmet_DO");
			// BloodMagic is 10 base + 20 from the cape + 5 from the trinket = 35; ElementalMagic
			// has no base written here and is read as 6.
			Assert.Equal(10f + 20f + 5f, player.GetSkillLevel(Skills.SkillType.BloodMagic));
			Assert.Equal(6f, player.GetSkillLevel(Skills.SkillType.ElementalMagic));

			player.UnequipItem(cape);
			// Only the cape's 20 leaves, so the trinket's 5 still counts: 10 + 5 = 15.
			Assert.Equal(10f + 5f, player.GetSkillLevel(Skills.SkillType.BloodMagic));
		});
	}

	[Fact]
	public void MushroomcallerCapeRaisesCarryWeightBy20()
	{
		WithPlayer(player =>
		{
			float without = player.GetMaxCarryWeight();
			ItemDrop.ItemData cape = GameFixture.Equip(player, "ArmorMushroomcallerCape_DO");
			Assert.Equal(without + 20f, player.GetMaxCarryWeight());
			player.UnequipItem(cape);
			Assert.Equal(without, player.GetMaxCarryWeight());
		});
	}

	[Fact]
	public void FirecallerCapeRaisesAdrenalineGainBy15Percent()
	{
		WithPlayer(player =>
		{
			// Without the cape, 20 added gives exactly 20.
			player.AddAdrenaline(20f);
			Assert.Equal(20f, player.GetAdrenaline());
			GameFixture.Equip(player, "ArmorFirecallerCape_DO");
			player.AddAdrenaline(20f);
			// With the cape, the second 20 adds 20 × 1.15 = 23. The comparison rounds to 3
			// decimals because the float product may not be exact.
			Assert.Equal(20f + 23f, player.GetAdrenaline(), 3);
		});
	}

	[Fact]
	public void TooltipsOfListedItemsAndEffectsShowTheirBonuses()
	{
		// EndsWith checks that the bonus lines are the last rows, in the order health, then skill.
		Assert.EndsWith("\nHealth: <color=#f27979>+50</color>\n$skill_bloodmagic <color=orange>+20</color>",
			TooltipTests.Tooltip("ArmorBloodcallerCape_DO"));
		Assert.EndsWith("\nStamina: <color=#ffff80>+20</color>", TooltipTests.Tooltip("ArmorWindcallerCape_DO"));
		// The chest's line is matched with Contains, because a blank line and the set-effect
		// section follow it.
		Assert.Contains("\nEitr: <color=#8686ee>+15</color>\n\n$item_seteffect", TooltipTests.Tooltip("ArmorFrostcallerChest_DO"));
		Assert.EndsWith("\n$se_max_carryweight: <color=orange>+20</color>", TooltipTests.Tooltip("ArmorMushroomcallerCape_DO"));
		Assert.EndsWith("\n$se_adrenaline: <color=orange>+15%</color>", TooltipTests.Tooltip("ArmorFirecallerCape_DO"));
		// The unlisted cape ends with the game's armour row, with no bonus lines added.
		Assert.EndsWith("\n$item_armor: <color=orange>0</color>", TooltipTests.Tooltip("ArmorStonecallerCape_DO"));

		// A listed effect puts its bonus lines after its own description text.
		Assert.Equal("Blood pact\nHealth: <color=#f27979>+50</color>", Described("SE_BloodcallerBuff_DO"));
		// With no description text set, the bonus line is the whole tooltip.
		Assert.Equal("Health: <color=#f27979>+50</color>", TooltipTests.Effect("SE_BloodcallerBuff_DO").GetTooltipString());
		Assert.EndsWith("max bonus</color>: <color=#00E0C6>+1</color>\nStamina: <color=#ffff80>+15</color>", Described("SE_WindcallerUtility_DO"));
		// The heal effect is not listed, so it keeps only its text and the newline.
		Assert.Equal("Blood pact\n", Described("SE_BloodcallerHeal_DO"));

		static string Described(string name)
		{
			// The effect is cloned so that setting m_tooltip does not change the ObjectDB instance
			// that other tests read.
			StatusEffect se = TooltipTests.Effect(name).Clone();
			se.m_tooltip = "Blood pact";
			return se.GetTooltipString();
		}
	}

	[Fact]
	public void TheItemBonusLinesGoAboveTheEquipEffectSection()
	{
		// The item comes from a throwaway 1×1 inventory, so it has the prefab's data without
		// touching any player.
		ItemDrop.ItemData cape = new Inventory("tooltip", null, 1, 1).AddItem(ObjectDB.instance.GetItemPrefab("ArmorBloodcallerCape_DO"), 1);
		StatusEffect effect = TooltipTests.Effect("SE_BloodcallerHeal_DO").Clone();
		effect.m_name = "Bleed";
		// The item's shared data is swapped for a fresh shoulder item whose only equip effect is
		// the renamed clone, so the Bleed section can be told apart from the bonus lines.
		cape.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Shoulder, m_equipStatusEffect = effect };

		string tooltip = ItemDrop.ItemData.GetTooltip(cape, 1, false, 0f);
		// The bonus lines come first, then a blank line, then the equip-effect heading.
		Assert.EndsWith("\nHealth: <color=#f27979>+50</color>\n$skill_bloodmagic <color=orange>+20</color>\n\n<color=orange>Bleed</color>\n",
			tooltip);
	}
}
