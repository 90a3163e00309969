// Stand-in for the game's BaseAI, reduced to deciding who is an enemy of whom.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
	/// <summary>Characters of different factions are enemies; a tamed creature sides with the players.</summary>
	public static bool IsEnemy(Character a, Character b)
	{
		if (a == null || b == null || a == b)
			return false;
		return Side(a) != Side(b);
	}

	private static Character.Faction Side(Character c) => c.IsTamed() ? Character.Faction.Players : c.m_faction;
}
