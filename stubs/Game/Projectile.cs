// Stand-in for the game's Projectile: a launched object that flies along its velocity, damages the character it hits and is
// then destroyed.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
	public HitData.DamageTypes m_damage;
	public float m_attackForce;

	public Character m_owner;
	public Vector3 m_vel;
	public ItemDrop.ItemData m_weapon;
	public ItemDrop.ItemData m_ammo;
	/// <summary>The hit this projectile last dealt.</summary>
	public HitData m_lastHit;
	private bool m_didHit;

	public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
	{
		m_owner = owner;
		m_vel = velocity;
		m_weapon = item;
		m_ammo = ammo;
		if (hitData != null)
		{
			m_damage = hitData.m_damage;
			m_attackForce = hitData.m_pushForce;
		}
	}

	/// <summary>Flies one step along its velocity; the nearest collider on the way that is not the owner's is hit.</summary>
	private void FixedUpdate()
	{
		Vector3 step = m_vel * Time.fixedDeltaTime;
		if (m_didHit || step.magnitude <= 0f)
			return;
		RaycastHit hit = default;
		foreach (RaycastHit h in Physics.RaycastAll(transform.position, step, step.magnitude, ~0))
			if ((m_owner == null || h.collider.GetComponentInParent<Character>() != m_owner) && (hit.collider == null || h.distance < hit.distance))
				hit = h;
		if (hit.collider != null)
			OnHit(hit.collider, hit.point, false, hit.normal);
		else
			transform.position += step;
	}

	/// <summary>
	/// Damages the character that owns the collider (never the owner) and destroys the projectile.
	/// A hit on water only destroys it.
	/// </summary>
	public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
	{
		if (m_didHit)
			return;
		m_didHit = true;
		Character target = !water && collider != null ? collider.GetComponentInParent<Character>() : null;
		if (target != null && target != m_owner)
		{
			m_lastHit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_pushForce = m_attackForce };
			target.Damage(m_lastHit);
		}
		Destroy(gameObject);
	}
}
