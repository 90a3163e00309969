// Stand-in for the game's PieceTable: the build pieces a tool (hammer, feaster...) offers.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
	public List<GameObject> m_pieces = new();
}
