// Stand-in for the game's HitData: one hit's damage, point, direction and push.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
	/// <summary>Stand-in for the game's HitData.DamageTypes: the amount of each kind of damage.</summary>
	[Serializable]
	public struct DamageTypes
	{
		public float m_damage;
		public float m_blunt;
		public float m_slash;
		public float m_pierce;
		public float m_fire;
		public float m_frost;
		public float m_lightning;
		public float m_poison;
		public float m_spirit;

		public float GetTotalDamage()
			=> m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
	}

	public DamageTypes m_damage;
	public Vector3 m_point;
	public Vector3 m_dir;
	public float m_pushForce;

	public float GetTotalDamage() => m_damage.GetTotalDamage();
}
