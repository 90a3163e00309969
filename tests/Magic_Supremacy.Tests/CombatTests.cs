/*
 * Checks combat effects of armour sets and staff area effects against the shared game fixture: the
 * Windcaller air jump, the Stormcaller air dash, the upkeep and tooltips of the Stonecaller
 * shield, Totemcaller knockback, the sigil cap and trap hits. Each test builds its actors with the
 * private helpers, advances the game with Engine.RunFrames, and asserts on velocities, stamina,
 * eitr or status effects. Every test saves Player.m_localPlayer first and puts it back in its
 * finally block, after destroying what it made, so later tests start from the same local player.
 */
using UnityEngine;
using Xunit;

/// <summary>
/// Every class in the "Game" collection shares the GameFixture, and xunit runs them one at a time,
/// which these tests need because they touch static game singletons.
/// </summary>
[Collection("Game")]
public class CombatTests
{
	/// <summary>
	/// Forward is +z. It is both the move direction passed to SetControls and the axis along which
	/// walls are placed ahead of a spawn.
	/// </summary>
	private static readonly Vector3 Forward = new(0f, 0f, 1f);

	/// <summary>
	/// The fixture is taken only so xunit builds it before these tests run; everything is reached
	/// through static singletons.
	/// </summary>
	public CombatTests(GameFixture game) { }

	/// <summary>
	/// Status effects are keyed by the stable hash of their name, both in SEMan and in ObjectDB.
	/// </summary>
	private static int Hash(string name) => name.GetStableHashCode();

	/// <summary>A local player wearing a set's chest, legs and helmet who jumped from the ground and let go of jump in the air.</summary>
	private static Player JumpedPlayer(string set, Vector3 position)
	{
		Player player = GameFixture.SpawnPlayer(position);
		// Base and current eitr both start at 100, so a 20-point dash cost reads as eitr 80.
		player.m_baseEitr = 100f;
		player.m_eitr = 100f;
		foreach (string part in new[] { "Chest", "Legs", "Helmet" })
			GameFixture.Equip(player, $"Armor{set}{part}_DO");
		// One frame lets the worn set take effect before any input is given.
		Engine.RunFrames(1);
		player.SetControls(Forward, false, false, false, false, true);
		Engine.RunFrames(4);
		// Letting go of jump here makes the next PressJump a fresh press rather than a held one.
		player.SetControls(Forward, false, false, false, false, false);
		return player;
	}

	/// <summary>
	/// This is the same jump input as the ground jump; given in the air, it is the press the set
	/// abilities respond to.
	/// </summary>
	private static void PressJump(Player player) => player.SetControls(Forward, false, false, false, false, true);

	private static GameObject Spawn(string prefab, Vector3 position)
		=> UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

	/// <summary>
	/// This is a bare Character with its own Rigidbody and capsule, so an Aoe hit can set its
	/// velocity directly.
	/// </summary>
	private static Character Creature(Vector3 position)
	{
		var go = new GameObject("Creature");
		go.transform.position = position;
		go.AddComponent<Rigidbody>();
		go.AddComponent<CapsuleCollider>();
		return go.AddComponent<Character>();
	}

	private static GameObject Wall(Vector3 position)
	{
		// The 10 x 10 x 1 box lies across the z axis, so its near face is half a metre before its
		// position along Forward.
		var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("static_solid") };
		wall.transform.position = position;
		wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 1f);
		return wall;
	}

	/// <summary>
	/// Each component's whole GameObject is destroyed. Nulls are skipped, which covers unset slots
	/// and Unity objects that were already destroyed and so compare equal to null.
	/// </summary>
	private static void Destroy(params Component[] parts)
	{
		foreach (Component c in parts)
			if (c != null) UnityEngine.Object.DestroyImmediate(c.gameObject);
	}

	[Fact]
	public void WindcallerSecondJumpInTheAirLiftsAndSpendsStaminaUnlessTooLittle()
	{
		Player before = Player.m_localPlayer;
		Player player = JumpedPlayer("Windcaller", new Vector3(300f, 20f, 300f));
		Player tired = JumpedPlayer("Windcaller", new Vector3(310f, 20f, 300f));
		try
		{
			// With enough stamina, the air jump sets the upward speed to 14 and leaves stamina at
			// 60.
			PressJump(player);
			Assert.Equal(14f, player.m_body.linearVelocity.y);
			Assert.Equal(60f, player.GetStamina());

			// With only 10 stamina the lift is refused: the vertical speed is not raised to 14,
			// stamina stays at 10, and the HUD stamina bar flashes exactly once.
			tired.m_stamina = 10f;
			int flashes = Hud.instance.m_staminaFlashCount;
			PressJump(tired);
			Assert.Equal(10f, tired.m_body.linearVelocity.y);
			Assert.Equal(10f, tired.GetStamina());
			Assert.Equal(flashes + 1, Hud.instance.m_staminaFlashCount);
		}
		finally
		{
			Destroy(player, tired);
			Player.m_localPlayer = before;
		}
	}

	/// <summary>
	/// Speeds are z values after 0.15 s; for example, 11 m / 0.15 s = 73.3. With the wall 5 m ahead
	/// its face is at 4.5 m, and 25.2 x 0.15 = 3.78 m of travel stops short of it.
	/// </summary>
	[Theory]
	[InlineData(0f, 100f, 73.3f)]   // open air: the full 11 m in 0.15 s
	[InlineData(5f, 100f, 25.2f)]   // a wall 5 m ahead: up to the wall less the capsule and the buffer
	[InlineData(1f, 100f, 5f)]      // a wall 1 m ahead: refused, and the eitr kept
	[InlineData(0f, 10f, 5f)]       // too little eitr: refused
	public void StormcallerAirDashGoesForwardUpToAWallAndSpendsEitr(float wallAhead, float eitr, float speedAfter)
	{
		Player before = Player.m_localPlayer;
		Vector3 start = new(600f, 20f, 600f);
		GameObject wall = wallAhead > 0f ? Wall(start + Forward * wallAhead) : null;
		Player player = JumpedPlayer("Stormcaller", start);
		try
		{
			player.m_eitr = eitr;
			// The speed is set so that a refused dash leaves z at exactly 5, while a dash
			// overwrites it; the eitr assertion relies on this split.
			player.m_body.linearVelocity = new Vector3(0f, -2f, 5f);
			PressJump(player);
			Assert.Equal(speedAfter, player.m_body.linearVelocity.z, 0.1f);
			Assert.Equal(speedAfter > 5f ? 80f : eitr, player.GetEitr());   // spent only by a dash
		}
		finally
		{
			Destroy(player);
			if (wall != null) UnityEngine.Object.DestroyImmediate(wall);
			Player.m_localPlayer = before;
		}
	}

	[Fact]
	public void ArmourShieldIsPutOnAndBackThirtySecondsAfterItIsLostWhileTheArmourIsWorn()
	{
		Player before = Player.m_localPlayer;
		Player player = GameFixture.SpawnPlayer(new Vector3(900f, 0f, 900f));
		SEMan seman = player.GetSEMan();
		int shield = Hash("SE_StonecallerShield_DO");
		try
		{
			GameFixture.Equip(player, "ArmorStonecallerLegs_DO");
			GameFixture.Equip(player, "ArmorStonecallerHelmet_DO");
			// Six frames give the set check time to run. Only two pieces of the set are worn here.
			Engine.RunFrames(6);
			Assert.False(seman.HaveStatusEffect(shield));   // two pieces of three
			ItemDrop.ItemData chest = GameFixture.Equip(player, "ArmorStonecallerChest_DO");
			Engine.RunFrames(6);
			Assert.True(seman.HaveStatusEffect(shield));

			seman.RemoveStatusEffect(shield);   // broken by a hit
			// 58 frames of 0.5 s make 29 s, still without the shield. Four more make 31 s, by
			// which the shield is back, bracketing the 30 s recharge shown in the tooltip.
			Engine.RunFrames(58, 0.5f);
			Assert.False(seman.HaveStatusEffect(shield));
			Engine.RunFrames(4, 0.5f);
			Assert.True(seman.HaveStatusEffect(shield));

			// Taking off the chest breaks the set, so the shield is removed and not reapplied.
			player.UnequipItem(chest);
			Engine.RunFrames(6);
			Assert.False(seman.HaveStatusEffect(shield));
		}
		finally
		{
			Destroy(player);
			Player.m_localPlayer = before;
		}
	}

	[Fact]
	public void ArmourTooltipShowsTheRechargeTimeAndTheStonecallerShieldStrength()
	{
		// Tooltips are read from the ObjectDB status-effect templates, so no player is needed.
		string stone = ObjectDB.instance.GetStatusEffect(Hash("SE_StonecallerArmor_DO")).GetTooltipString();
		string totem = ObjectDB.instance.GetStatusEffect(Hash("SE_TotemcallerArmor_DO")).GetTooltipString();
		string wind = ObjectDB.instance.GetStatusEffect(Hash("SE_WindcallerArmor_DO")).GetTooltipString();
		Assert.Contains("Shield auto recharge</color>: <color=#a19165>30</color> <color=#FFFFFF>Seconds", stone);
		Assert.Contains("$se_shield_damage</color> <color=#a19165>100</color>", stone);
		Assert.Contains("Reactive auto recharge</color>: <color=#a19165>12</color> <color=#FFFFFF>Seconds", totem);
		Assert.DoesNotContain("$se_shield_damage", totem);
		Assert.DoesNotContain("recharge", wind);
	}

	[Fact]
	public void TotemcallerShieldBreakLaunchesAwayFromItsCentreAndThePullTowardsIt()
	{
		Vector3 centre = new(1200f, 0f, 1200f);
		// The creature sits 5 m from the centre along (0.6, 0, 0.8).
		Character creature = Creature(centre + new Vector3(3f, 0f, 4f));
		Aoe shieldBreak = Spawn("aoe_totemcaller_shield_break_DO", centre).GetComponent<Aoe>();
		Aoe pull = Spawn("aoe_totemcaller_staff_pull_DO", centre).GetComponent<Aoe>();
		try
		{
			Assert.True(shieldBreak.OnHit(creature.GetCollider(), creature.transform.position));
			// The shield break sets the velocity to 10 along the outward direction: (0.6, 0, 0.8)
			// x 10 = (6, 0, 8).
			Assert.Equal(new Vector3(6f, 0f, 8f), creature.m_body.linearVelocity);

			// Velocity is zeroed so that the pull's effect is measured on its own; it gives the
			// exact opposite vector.
			creature.m_body.linearVelocity = Vector3.zero;
			Assert.True(pull.OnHit(creature.GetCollider(), creature.transform.position));
			Assert.Equal(new Vector3(-6f, 0f, -8f), creature.m_body.linearVelocity);
		}
		finally
		{
			Destroy(creature, shieldBreak, pull);
		}
	}

	[Fact]
	public void PastTheCapOfAPlayersSigilsTheOldestIsDestroyed()
	{
		Player before = Player.m_localPlayer;
		Player owner = GameFixture.SpawnPlayer(new Vector3(1500f, 0f, 1500f), false);
		Player other = GameFixture.SpawnPlayer(new Vector3(1510f, 0f, 1500f), false);
		var sigils = new Aoe[5];
		try
		{
			for (int i = 0; i < sigils.Length; i++)
			{
				sigils[i] = Spawn("aoe_lightcaller_staff_sigil_DO", owner.transform.position).GetComponent<Aoe>();
				// The first four sigils belong to owner and the fifth to other. Four sigils from
				// one owner leave three, so only the oldest, sigils[0], goes.
				sigils[i].Setup(i < 4 ? owner : other, Vector3.zero, 0f, null, null, null);
			}
			Engine.RunFrames(1);
			// Unity's overloaded == makes a destroyed Aoe compare equal to null.
			Assert.True(sigils[0] == null);
			Assert.All(sigils[1..], s => Assert.True(s != null));   // the other player's sigil counts for him alone
		}
		finally
		{
			Destroy(sigils);
			Destroy(owner, other);
			Player.m_localPlayer = before;
		}
	}

	[Fact]
	public void ATrapSpawnsItsHitEffectAndGoesAwayAfterItsFirstHitOnly()
	{
		Vector3 at = new(1800f, 0f, 1800f);
		Character creature = Creature(at);
		GameObject wall = Wall(at + Forward * 3f);
		Aoe trap = Spawn("aoe_mushroomcaller_staff_trap_DO", at).GetComponent<Aoe>();
		GameObject fx = null;
		try
		{
			// A hit on a plain wall collider does not count, and the trap stays for the next
			// frame.
			Assert.False(trap.OnHit(wall.GetComponent<Collider>(), wall.transform.position));
			Engine.RunFrames(1);
			Assert.True(trap != null);

			// The first hit on a Character counts, and the trap is gone one frame later.
			Assert.True(trap.OnHit(creature.GetCollider(), at));
			Engine.RunFrames(1);
			Assert.True(trap == null);
			// The effect is found by its clone name, and it must sit at the hit point passed to
			// OnHit.
			fx = GameObject.Find("fx_mushroomcaller_staff_trap_hit_DO(Clone)");
			Assert.Equal(at, fx.transform.position);
		}
		finally
		{
			Destroy(creature, trap);
			UnityEngine.Object.DestroyImmediate(wall);
			if (fx != null) UnityEngine.Object.DestroyImmediate(fx);
		}
	}
}
