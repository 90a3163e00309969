// Stand-in for the game's Chat: what NPCs say over their heads. Plain: each line is recorded in a
// public list.
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
	public class NpcText
	{
		public GameObject m_talker;
		public Vector3 m_offset;
		public float m_cullDistance;
		public float m_ttl;
		public string m_topic;
		public string m_text;
		public bool m_useLargeDialog;
	}

	private static Chat s_instance;

	public static Chat instance => s_instance;

	/// <summary>Every NPC line said, in order.</summary>
	public readonly List<NpcText> m_npcTexts = new();

	private void Awake() => s_instance = this;

	private void OnDestroy()
	{
		if (s_instance == this) s_instance = null;
	}

	public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
	{
		m_npcTexts.Add(new NpcText
		{
			m_talker = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl,
			m_topic = topic, m_text = text, m_useLargeDialog = large,
		});
	}
}
