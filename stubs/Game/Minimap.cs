// Stand-in for the game's Minimap: the pins on the map, in a public list.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// AddPin appends a PinData built from its arguments to m_pins and RemovePin drops it; instance is
/// the last Minimap awakened.
/// </summary>
public class Minimap : MonoBehaviour
{
	public enum PinType
	{
		None,
	}

	public class PinData
	{
		public string m_name;
		public PinType m_type;
		public Vector3 m_pos;
		public Sprite m_icon;
		public bool m_save;
		public bool m_checked;
		public long m_ownerID;
		public Splatform.PlatformUserID m_author;
		public bool m_animate;
		public bool m_doubleSize;
	}

	private static Minimap s_instance;

	public static Minimap instance => s_instance;

	public readonly List<PinData> m_pins = new();

	private void Awake() => s_instance = this;

	private void OnDestroy()
	{
		if (s_instance == this) s_instance = null;
	}

	public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
	{
		var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
		m_pins.Add(pin);
		return pin;
	}

	public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
