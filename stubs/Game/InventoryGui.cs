// Stand-in for the game's InventoryGui: the inventory window and the container open in it. Plain:
// Show opens a container (marking it in use), Hide closes it.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
	private static InventoryGui s_instance;

	public static InventoryGui instance => s_instance;

	public Container m_currentContainer;
	private bool m_visible;

	private void Awake() => s_instance = this;

	private void OnDestroy()
	{
		if (s_instance == this) s_instance = null;
	}

	/// <summary>Opens the window on a container (null for the player's own inventory).</summary>
	public void Show(Container container)
	{
		m_visible = true;
		m_currentContainer = container;
		if (container != null) container.SetInUse(true);
	}

	public void Hide()
	{
		if (!m_visible) return;
		m_visible = false;
		if (m_currentContainer != null)
		{
			m_currentContainer.SetInUse(false);
			m_currentContainer = null;
		}
	}
}
