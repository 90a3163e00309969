// Stand-in for the game's ItemStand: a stand that shows an item. Only its presence is asked for.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
}
