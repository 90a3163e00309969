// Combat jobs 7 to 11 of the combat issue: life steal, buff limit, death triggers, Crystaldraw, health-cost block.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public class CombatTests2
{
	/// <summary>
	/// The shared Game fixture is accepted and not kept; the tests use GameFixture's static helpers
	/// instead.
	/// </summary>
	public CombatTests2(GameFixture game) { }

	/// <summary>
	/// A bare creature at the given point, with a capsule collider so the physics queries can find
	/// it, in the ForestMonsters faction.
	/// </summary>
	private static Character SpawnCreature(Vector3 position)
	{
		var go = new GameObject("Greydwarf");
		go.transform.position = position;
		go.AddComponent<CapsuleCollider>();
		var creature = go.AddComponent<Character>();
		creature.m_faction = Character.Faction.ForestMonsters;
		return creature;
	}

	/// <summary>
	/// Objects already destroyed or null fail the bool test and are skipped; a component takes its
	/// whole GameObject with it, and DestroyImmediate removes it at once, without waiting for a
	/// frame.
	/// </summary>
	private static void Destroy(IEnumerable<Object> objects)
	{
		foreach (Object o in objects)
			if (o) Object.DestroyImmediate(o is Component c ? c.gameObject : o);
	}

	private static ItemDrop.ItemData.SharedData Weapon(ItemDrop.ItemData.ItemType type, Attack attack, Attack secondary = null)
		=> new() { m_itemType = type, m_attack = attack, m_secondaryAttack = secondary };

	[Theory]
	[InlineData(false, 11.5f)]
	[InlineData(true, 10f)] // a tamed creature is no enemy
	public void ABloodcallerShotgunHitOnAnEnemyHealsTheShooter(bool tamed, float healthAfter)
	{
		// Each test works at its own x (3000 to 3400), far from the others' objects.
		var at = new Vector3(3000f, 0f, 0f);
		Player owner = GameFixture.SpawnPlayer(at, local: false);
		Character target = SpawnCreature(at + Vector3.forward * 6f);
		target.m_tamed = tamed;
		// The shot starts 1 ahead of the owner and the target 6 ahead, both on the forward axis
		// the shot is launched along.
		GameObject shot = Object.Instantiate(ZNetScene.instance.GetPrefab("projectile_bloodcaller_staff_shotgun_DO"), at + Vector3.forward, Quaternion.identity);
		try
		{
			// From 10, the untamed case expects 11.5, a gain of 1.5; the tamed case expects no
			// change.
			owner.SetHealth(10f);
			shot.GetComponent<Projectile>().Setup(owner, Vector3.forward * 100f, 0f, null, null, null);
			Engine.RunFrames(5);
			// The projectile counts as false once destroyed, so this checks it was used up within
			// the five frames.
			Assert.False(shot);
			Assert.Equal(healthAfter, owner.GetHealth());
		}
		finally { Destroy(new Object[] { owner, target, shot }); }
	}

	[Fact]
	public void AMainBuffOrShieldPastTheLimitRemovesTheOldest()
	{
		Player player = GameFixture.SpawnPlayer(new Vector3(3100f, 0f, 0f), local: false);
		var staffShield = ScriptableObject.CreateInstance<SE_Shield>();
		staffShield.name = "Staff_shield";
		try
		{
			SEMan seman = player.GetSEMan();
			// Assert.Equal on arrays checks order too, so the lists below also fix the order of
			// the effects.
			string[] Names() => seman.GetStatusEffects().Select(se => se.name).ToArray();
			// Added in this order; the first assertion shows the Firecaller orbit is the one
			// removed, while the Deathcaller debuff stays.
			foreach (string se in new[] { "SE_DeathcallerDebuff_DO", "SE_FirecallerOrbit_DO", "SE_TotemcallerOrbit_DO", "SE_StormcallerOrbit_DO" })
				seman.AddStatusEffect(se.GetStableHashCode());
			Assert.Equal(new[] { "SE_DeathcallerDebuff_DO", "SE_TotemcallerOrbit_DO", "SE_StormcallerOrbit_DO" }, Names());

			// Since the Totemcaller orbit is the one the next add removes, the refresh neither
			// evicts anything nor makes it newer.
			seman.AddStatusEffect("SE_TotemcallerOrbit_DO".GetStableHashCode(), resetTime: true); // a refresh evicts nothing
			seman.AddStatusEffect("SE_WindcallerShield_DO".GetStableHashCode());
			Assert.Equal(new[] { "SE_DeathcallerDebuff_DO", "SE_StormcallerOrbit_DO", "SE_WindcallerShield_DO" }, Names());

			// The shield group takes the Windcaller shield, so the main group has room for the staff shield.
			seman.AddStatusEffect(staffShield);
			Assert.Equal(new[] { "SE_DeathcallerDebuff_DO", "SE_StormcallerOrbit_DO", "Staff_shield" }, Names());
		}
		finally { Destroy(new Object[] { player, staffShield }); }
	}

	/// <summary>Gives the creature the marker (if any), kills it and returns the area effects its death spawned.</summary>
	private static Aoe[] Kill(Character creature, string marker)
	{
		if (marker != null)
			creature.GetSEMan().AddStatusEffect(marker.GetStableHashCode());
		// Snapshot before the kill; Except then keeps only the area effects that appeared after
		// it.
		Aoe[] before = Object.FindObjectsOfType<Aoe>();
		// If 1000 damage does not kill, the IsDead assertion fails the test here.
		creature.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
		Assert.True(creature.IsDead());
		return Object.FindObjectsOfType<Aoe>().Except(before).ToArray();
	}

	[Fact]
	public void ACreatureDyingWithADeathMarkerLeavesItsAreaEffect()
	{
		var at = new Vector3(3200f, 0f, 0f);
		// Players at distances 3, 10 and 11 from the creature: the heal case expects the first
		// two, so 10 counts as in range and 11 does not.
		var players = new[] { at + new Vector3(3f, 0f, 0f), at + new Vector3(0f, 0f, -10f), at + new Vector3(11f, 0f, 0f) }
			.Select(p => GameFixture.SpawnPlayer(p, local: false)).ToArray();
		var spawned = new List<Object>(players);
		try
		{
			Character poisoned = SpawnCreature(at);
			spawned.Add(poisoned);
			Aoe[] poison = Kill(poisoned, "SE_DeathcallerDebuff_DO");
			spawned.AddRange(poison);
			Aoe cloud = Assert.Single(poison);
			Assert.Equal("aoe_deathcaller_death_poison_DO(Clone)", cloud.gameObject.name);
			Assert.Equal(at, cloud.transform.position);
			// The cloud's owner is players[0], the nearest at 3.
			Assert.Same(players[0], cloud.m_owner);

			Character bled = SpawnCreature(at);
			spawned.Add(bled);
			Aoe[] heal = Kill(bled, "SE_BloodcallerDebuff_DO");
			spawned.AddRange(heal);
			// One for each player within 10 (the edge included), each at its player.
			Assert.Equal(new[] { players[0], players[1] }, heal.Select(a => a.m_owner).OrderBy(p => p.transform.position.z < 0f));
			Assert.All(heal, a => Assert.Equal(("aoe_bloodcaller_death_heal_DO(Clone)", a.m_owner.transform.position), (a.gameObject.name, a.transform.position)));
		}
		finally { Destroy(spawned); }
	}

	[Fact]
	public void ACreatureDyingWithoutADeathMarkerLeavesNothing()
	{
		var at = new Vector3(3250f, 0f, 0f);
		Player player = GameFixture.SpawnPlayer(at + Vector3.right, local: false);
		Character creature = SpawnCreature(at);
		try
		{
			Assert.Empty(Kill(creature, null));
		}
		finally { Destroy(new Object[] { player, creature }); }
	}

	[Theory]
	[InlineData("BowFrostcallerIce_DO", true)]
	[InlineData("Bow", false)] // other bows draw with the primary button only
	public void HoldingSecondaryWithCrystaldrawDrawsTheBowAndFiresItsSecondaryOnRelease(string bow, bool fired)
	{
		// SpawnPlayer is called without local: false here, and the finally puts the previous local
		// player back.
		Player previous = Player.m_localPlayer;
		Player player = GameFixture.SpawnPlayer(new Vector3(3300f, 0f, 0f));
		var otherBow = new GameObject("Bow");
		// A plain bow whose primary and secondary attacks both draw, for the case that must not
		// fire.
		otherBow.AddComponent<ItemDrop>().m_itemData.m_shared = Weapon(ItemDrop.ItemData.ItemType.Bow, new Attack { m_bowDraw = true }, new Attack { m_bowDraw = true });
		try
		{
			player.EquipItem(player.GetInventory().AddItem(bow == "Bow" ? otherBow : ObjectDB.instance.GetItemPrefab(bow), 1));
			player.SetControls(Vector3.zero, false, false, true, true, false);
			Engine.RunFrames(5);
			// Held for five frames, the bow is still drawing, so no attack has started.
			Assert.Null(player.m_currentAttack); // drawing
			// Clearing every flag is the release; the Frostcaller bow then has an attack, the
			// plain bow none.
			player.SetControls(Vector3.zero, false, false, false, false, false);
			Engine.RunFrames(1);
			Assert.Equal(fired, player.m_currentAttack != null);
		}
		finally
		{
			Destroy(new Object[] { player, otherBow });
			Player.m_localPlayer = previous;
		}
	}

	[Theory]
	[InlineData("StaffBloodcallerShotgun_DO", 10f, false)]
	[InlineData("StaffBloodcallerShotgun_DO", 25f, true)]
	[InlineData("Staff", 10f, true)] // another weapon that costs health is left to the game
	public void ABloodcallerStaffAttackCostingMoreHealthThanThePlayerHasIsRefused(string weapon, float health, bool starts)
	{
		Player previous = Player.m_localPlayer;
		Player player = GameFixture.SpawnPlayer(new Vector3(3400f, 0f, 0f));
		var otherStaff = new GameObject("Staff");
		otherStaff.AddComponent<ItemDrop>().m_itemData.m_shared = Weapon(ItemDrop.ItemData.ItemType.TwoHandedWeapon,
			new Attack { m_attackHealth = 20f, m_attackHealthLowBlockUse = true });
		// Baseline for the health flash, which only a refused attack should add one to.
		int flashes = Hud.instance.m_healthFlashCount;
		try
		{
			player.EquipItem(player.GetInventory().AddItem(weapon == "Staff" ? otherStaff : ObjectDB.instance.GetItemPrefab(weapon), 1));
			player.SetHealth(health);
			player.SetControls(Vector3.zero, true, true, false, false, false);
			Engine.RunFrames(1);
			Assert.Equal(starts, player.InAttack());
			// Worked: 25 health pays 20 and keeps 5; the plain staff at 10 would go to -10 and is
			// held at 1 by Max; a refused attack leaves health as it was.
			Assert.Equal(starts ? Mathf.Max(1f, health - 20f) : health, player.GetHealth());
			Assert.Equal(flashes + (starts ? 0 : 1), Hud.instance.m_healthFlashCount);
		}
		finally
		{
			Destroy(new Object[] { player, otherStaff });
			Player.m_localPlayer = previous;
		}
	}
}
