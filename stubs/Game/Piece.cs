// Stand-in for the game's Piece: a build piece's name, build-menu category, cost and required station.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
	/// <summary>The game's build-menu categories; mod libraries number their own categories after these.</summary>
	public enum PieceCategory { Misc, Crafting, Building, Furniture }

	[Serializable]
	public class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
		/// <summary>The cost of each quality level above the first (for items; recipes share this type).</summary>
		public int m_amountPerLevel = 1;
		/// <summary>Given back when the piece is removed.</summary>
		public bool m_recover = true;
	}

	public string m_name = "";
	public PieceCategory m_category;
	public Requirement[] m_resources = new Requirement[0];
	/// <summary>The station that must be near to build this piece (null: none).</summary>
	public CraftingStation m_craftingStation;
}
