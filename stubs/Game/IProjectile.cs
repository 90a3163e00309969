// Stand-in for the game's IProjectile: something launched by a character (a projectile or an area effect).
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IProjectile
{
	void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}
