// Stand-in for the game's VisEquipment: what a character shows it holds and wears. The stand-in shows nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
}
