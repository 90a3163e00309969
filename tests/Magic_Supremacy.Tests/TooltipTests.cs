// Tooltips (issue 11): the attack sections, the armour-type label, the hidden rows and the lilac
// set text, each on a listed item or effect and an unlisted one.
using Xunit;

[Collection("Game")]
public class TooltipTests
{
	public TooltipTests(GameFixture game) { }

	/// <summary>The tooltip the game shows for one item of that prefab.</summary>
	public static string Tooltip(string prefab, int quality = 1, bool appending = false)
	{
		// Each call builds a fresh 1×1 inventory, so the item carries only the prefab's data. The
		// quality and appending flags go straight to GetTooltip.
		ItemDrop.ItemData item = new Inventory("tooltip", null, 1, 1).AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
		return ItemDrop.ItemData.GetTooltip(item, quality, false, 0f, -1, appending);
	}

	/// <summary>
	/// Looks the effect up by the stable hash of its name and returns the shared ObjectDB instance,
	/// which callers clone before changing.
	/// </summary>
	public static StatusEffect Effect(string name) => ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());

	[Fact]
	public void StaffTooltipsGetMainAndSecondaryAttackSectionsWithTheirEffectsAtTheItemQuality()
	{
		StatusEffect heal = Effect("SE_BloodcallerHeal_DO"), buff = Effect("SE_BloodcallerBuff_DO");
		string tooltip = Tooltip("StaffBloodcallerHeal_DO", quality: 3);

		// The expected text is built from the effects' own names and tooltip strings, so it
		// follows their current content.
		string sections = "\n\n<color=#FFC654>Main attack</color>\n<color=orange>" + heal.m_name + "</color>\n" + heal.GetTooltipString()
			+ "\n\n<color=#FFC654>Secondary attack</color>\n<color=orange>" + buff.m_name + "</color>\n" + buff.GetTooltipString();
		// TrimEnd drops trailing whitespace from the expected sections, so the check does not
		// depend on how the tooltip ends.
		Assert.Contains("<color=orange>1x</color>" + sections.TrimEnd(), tooltip); // right after the game's last row
		Assert.Contains("Health: <color=#f27979>+50</color>", sections);
		// Building the quality-3 tooltip leaves item level 3 on both shared effects.
		Assert.Equal(3, heal.m_itemLevel);
		Assert.Equal(3, buff.m_itemLevel);

		// An unlisted staff gets no attack headings at all.
		Assert.DoesNotContain("<color=#FFC654>", Tooltip("StaffFirecallerBlaster_DO"));
	}

	[Fact]
	public void AnEffectMissingFromObjectDBDropsOnlyItsOwnLine()
	{
		var effects = ObjectDB.instance.m_StatusEffects;
		StatusEffect slow = Effect("SE_MushroomcallerSlow_DO");
		// The index is saved so that the finally block can put the effect back in the same place.
		int at = effects.IndexOf(slow);
		// With the effect present, a coloured effect name follows the "Aoe trap damage" line.
		Assert.Contains("Aoe trap damage\n \n<color=orange>", Tooltip("StaffMushroomcallerMushroom_DO"));
		effects.RemoveAt(at);
		try
		{
			// With the effect removed, only its line disappears, and the secondary section still
			// follows.
			Assert.Contains("<color=#FFC654>Main attack</color>\nAoe trap damage\n \n\n<color=#FFC654>Secondary attack</color>\nAoe area light",
				Tooltip("StaffMushroomcallerMushroom_DO"));
		}
		finally { effects.Insert(at, slow); }
	}

	[Theory]
	[InlineData("ArmorBloodcallerChest_DO", "<align=center><color=#AD438C>[ Armor mage blood ]</color></align>\n")]
	[InlineData("ArmorFrostcallerHelmet_DO", "<align=center><color=#7959C9>[ Armor mage elemental ]</color></align>\n")]
	[InlineData("ArmorBloodcallerCape_DO", "")]
	public void MageArmourTooltipsBeginWithTheirTypeLabelUnlessAppending(string prefab, string label)
	{
		// The label is added only when not appending; the cape's label is empty, so both of its
		// tooltips match.
		Assert.Equal(label + Tooltip(prefab, appending: true), Tooltip(prefab));
	}

	[Fact]
	public void ListedStavesLoseTheWeightAndParryRows()
	{
		// The Totemcaller staff is listed and the Firecaller staff is not, so they give the hidden
		// and shown cases.
		string hidden = Tooltip("StaffTotemcallerTotem_DO"), shown = Tooltip("StaffFirecallerBlaster_DO");
		foreach (string row in new[] { "\n$item_weight:", "\n$item_parrybonus:", "\n$item_parryadrenaline:" })
		{
			Assert.DoesNotContain(row, hidden);
			Assert.Contains(row, shown);
		}
		// The block-force row stays, so only the three named rows are dropped.
		Assert.Contains("\n$item_blockforce:", hidden);
	}

	[Fact]
	public void ArmourSetEffectDescriptionsAreTintedLilac()
	{
		StatusEffect armor = Effect("SE_BloodcallerArmor_DO").Clone(), other = Effect("SE_BloodcallerHeal_DO").Clone();
		((SE_Stats)armor).m_addMaxCarryWeight = 10f;
		armor.m_tooltip = other.m_tooltip = "Blood set";
		Assert.Equal("<color=#f0bdff>Blood set</color>\n$se_max_carryweight: <color=orange>+10</color>\n", armor.GetTooltipString());
		// The heal effect is not an armour-set effect, so its text stays untinted.
		Assert.Equal("Blood set\n", other.GetTooltipString());
	}
}
