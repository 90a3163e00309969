// Issue 5: the tome slot (with the extended-inventory mod loaded, as in the fixture), the
// serving-tray foods of the Feaster and the Magic Weaver's base level.
using System.IO;
using System.Linq;
using AzuExtendedPlayerInventory;
using PieceManager;
using UnityEngine;
using Xunit;

/// <summary>
/// Uses the same fixture collection as the other game tests, so these tests run one at a time with
/// them.
/// </summary>
[Collection("Game")]
public class TomeSlotTests
{
	/// <summary>
	/// These are the seven prefabs that the slot must accept.
	/// </summary>
	private static readonly string[] Tomes =
	{
		"ArmorMushroomcallerTome_DO", "ArmorDeathcallerTome_DO", "ArmorFrostcallerTome_DO", "ArmorFirecallerTome_DO",
		"ArmorStonecallerTome_DO", "ArmorLightcallerTome_DO", "ArmorStormcallerTome_DO",
	};

	public TomeSlotTests(GameFixture game) { }

	/// <summary>
	/// Single throws when the slot is missing or registered twice, so every use also checks that
	/// exactly one "$tome_DO" slot exists.
	/// </summary>
	private static API.SlotInfo Slot => API.Slots.Single(s => s.Name == "$tome_DO");

	private static ItemDrop.ItemData Item(string prefab)
	{
		// The clone is not placed in any inventory; a later test relies on this, because the game
		// refuses to equip such an item.
		ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
		item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
		return item;
	}

	[Fact]
	public void AwakeAddsTheTomeSlotWhichTakesOnlyTheSevenTomes()
	{
		// The fixture's log must hold the line written when the extended-inventory mod is found
		// and the slot is added.
		Assert.Contains("[Tome] AzuExtendedPlayerInventory detected. Tome slot added: True",
			File.ReadAllText(Path.Combine(GameFixture.Root, "LogOutput.log")));
		// The tome name is passed as the failure message, so a rejected tome is named in the
		// output.
		Assert.All(Tomes, t => Assert.True(Slot.IsValid(Item(t)), t));
		Assert.False(Slot.IsValid(Item("ArmorWindcallerUtility_DO")));
		Assert.False(Slot.IsValid(Item("StaffFrostcallerShotgun_DO")));
		// A blank ItemData, with no prefab behind it, is refused as well.
		Assert.False(Slot.IsValid(new ItemDrop.ItemData()));
	}

	[Fact]
	public void AnEquippedTomeGoesIntoItsOwnSlotBesideTheUtilityItem()
	{
		// With local: false, the local player is never replaced, so the finally block only has to
		// destroy this player.
		Player player = GameFixture.SpawnPlayer(Vector3.zero, local: false);
		try
		{
			Assert.Null(Slot.GetItem(player));
			ItemDrop.ItemData utility = GameFixture.Equip(player, "ArmorWindcallerUtility_DO");
			ItemDrop.ItemData frost = GameFixture.Equip(player, "ArmorFrostcallerTome_DO");
			// The tome does not take the utility slot, so both items stay equipped side by side.
			Assert.Same(utility, player.m_utilityItem);
			Assert.True(utility.m_equipped && frost.m_equipped);
			Assert.Same(frost, Slot.GetItem(player));

			// An equip that the game refuses (the tome is not in the inventory) keeps the tome in the slot.
			Assert.False(player.EquipItem(Item("ArmorFirecallerTome_DO")));
			Assert.True(frost.m_equipped);

			// A second tome replaces the first in the slot; the Utility item stays.
			ItemDrop.ItemData fire = GameFixture.Equip(player, "ArmorFirecallerTome_DO");
			Assert.False(frost.m_equipped);
			Assert.Same(fire, Slot.GetItem(player));
			Assert.Same(utility, player.m_utilityItem);

			// Unequipping the tome empties the slot and leaves the utility item in place.
			player.UnequipItem(fire);
			Assert.False(fire.m_equipped);
			Assert.Null(Slot.GetItem(player));
			Assert.Same(utility, player.m_utilityItem);
			Assert.True(utility.m_equipped);
		}
		finally
		{
			Object.DestroyImmediate(player.gameObject);
		}
	}
}

[Collection("Game")]
public class ServingTrayFoodTests
{
	public ServingTrayFoodTests(GameFixture game) { }

	/// <summary>
	/// The Feaster's piece table is read fresh on each access, so it reflects any changes a test
	/// makes.
	/// </summary>
	private static PieceTable Feaster =>
		ObjectDB.instance.GetItemPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

	[Fact]
	public void TheSixteenFoodsArePiecesOfTheFeasterInFoodCostingOneOfThemselves()
	{
		// Every ObjectDB item whose name starts with "FoodEitr" counts, and there must be exactly
		// 16.
		var foods = ObjectDB.instance.m_items.Where(i => i.name.StartsWith("FoodEitr")).ToList();
		Assert.Equal(16, foods.Count);
		foreach (GameObject food in foods)
		{
			Assert.Contains(food, Feaster.m_pieces);
			Piece piece = food.GetComponent<Piece>();
			Assert.Equal(PiecePrefabManager.GetCategory("Food"), piece.m_category);
			// Assert.Single fails unless the piece has exactly one requirement, and it returns
			// that requirement.
			Piece.Requirement cost = Assert.Single(piece.m_resources);
			// The piece costs one of its own food item, and that item is given back when the piece
			// is removed.
			Assert.Same(food.GetComponent<ItemDrop>(), cost.m_resItem);
			Assert.Equal(1, cost.m_amount);
			Assert.True(cost.m_recover);
		}
	}

	[Fact]
	public void AFoodWithoutItsPieceIsLoggedAndSkippedAndTheOthersStillRegister()
	{
		GameObject cookie = ObjectDB.instance.GetItemPrefab("FoodEitrMoonCookieRiko_DO");
		GameObject drink = ObjectDB.instance.GetItemPrefab("FoodEitrSwampDrink_DO");
		// The old Piece is kept so that the finally block can copy its fields onto a new one.
		Piece old = cookie.GetComponent<Piece>();
		// The cookie's index is saved so that it can be put back in the same place.
		int cookieAt = Feaster.m_pieces.IndexOf(cookie);
		Feaster.m_pieces.Remove(cookie);
		Feaster.m_pieces.Remove(drink);
		// Now the cookie has no Piece while the drink still has one; both are out of the table.
		Object.DestroyImmediate(old);
		try
		{
			// Running Awake again re-registers the foods: the cookie is logged and skipped, and
			// the drink is added back.
			ObjectDB.instance.Awake();
			Assert.Contains("[Error] [Magic Supremacy:ServingTrayFood] Prefab 'FoodEitrMoonCookieRiko_DO' has no Piece.", Debug.Lines);
			Assert.DoesNotContain(cookie, Feaster.m_pieces);
			Assert.Contains(drink, Feaster.m_pieces);
		}
		finally
		{
			// A new Piece gets the four copied fields, since the old component was destroyed.
			Piece back = cookie.AddComponent<Piece>();
			(back.m_name, back.m_category, back.m_resources, back.m_craftingStation) =
				(old.m_name, old.m_category, old.m_resources, old.m_craftingStation);
			// The Contains check keeps the cookie from being listed twice if Awake added it back
			// anyway.
			if (!Feaster.m_pieces.Contains(cookie)) Feaster.m_pieces.Insert(cookieAt, cookie);
		}
	}
}

[Collection("Game")]
public class CraftingStationBaseLevelTests
{
	public CraftingStationBaseLevelTests(GameFixture game) { }

	[Theory]
	[InlineData("MagicWeaver_DO", 0, 4)]
	[InlineData("MagicWeaver_DO", 2, 6)]
	[InlineData("forge", 2, 3)]
	public void TheMagicWeaverAnswersAtLeastFourPlusItsExtensionsOtherStationsAreUnchanged(string prefab, int extensions, int level)
	{
		GameObject original = ZNetScene.instance.GetPrefab(prefab);
		// The prefab is cloned, so the added extensions never touch the registered prefab.
		GameObject clone = Object.Instantiate(original);
		// The extensions are plain empty GameObjects; only their count in the list matters here.
		var parts = Enumerable.Range(0, extensions).Select(i => new GameObject("Extension")).ToList();
		try
		{
			CraftingStation station = clone.GetComponent<CraftingStation>();
			station.m_attachedExtensions.AddRange(parts);
			// The Magic Weaver with 0 extensions gives 4, and with 2 it gives 6; the forge with 2
			// gives 3, its normal level.
			Assert.Equal(level, station.GetLevel());
			// Only with no extensions is the prefab itself checked too, since it has none
			// attached.
			if (extensions == 0) Assert.Equal(level, original.GetComponent<CraftingStation>().GetLevel());
		}
		finally
		{
			parts.ForEach(Object.DestroyImmediate);
			Object.DestroyImmediate(clone);
		}
	}
}
