// Stand-in for the game's Aoe: an area effect that damages the characters it hits and may launch
// them towards its centre.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour, IProjectile
{
	public HitData.DamageTypes m_damage;
	public float m_attackForce;
	public bool m_hitOwner;
	/// <summary>When set, a hit character's body is given m_launchForce against the launch direction.</summary>
	public bool m_launchCharacters;
	public float m_launchForce = 10f;

	public Character m_owner;
	public ItemDrop.ItemData m_itemData;
	public ItemDrop.ItemData m_ammo;

	public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
	{
		m_owner = owner;
		m_itemData = item;
		m_ammo = ammo;
		if (hitData != null)
		{
			m_damage = hitData.m_damage;
			m_attackForce = hitData.m_pushForce;
		}
	}

	/// <summary>
	/// Hits the character that owns the collider (the owner only with m_hitOwner): damage and push
	/// along the direction from the area's centre to the character, and a launch against it.
	/// True when a character was hit.
	/// </summary>
	public bool OnHit(Collider collider, Vector3 hitPoint)
	{
		Character character = collider != null ? collider.GetComponentInParent<Character>() : null;
		if (character == null || (character == m_owner && !m_hitOwner))
			return false;
		Vector3 dir = DirTo(transform.position, character.transform.position);
		character.Damage(new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = dir, m_pushForce = m_attackForce });
		if (m_launchCharacters && character.m_body != null)
			character.m_body.linearVelocity -= dir * m_launchForce;
		return true;
	}

	/// <summary>The unit direction from one point to another.</summary>
	private static Vector3 DirTo(Vector3 from, Vector3 to) => (to - from).normalized;
}
