// Stand-in for the game's RandomSpeak: a creature that now and then says one of its lines when the
// local player is near. Start repeats Speak every m_interval seconds; Speak rolls m_chance, checks
// the player's distance, then plays the effects and puts a random line of m_texts into the Chat.
// The item-stand and time-of-day fields are only read by mods.
using UnityEngine;

public class RandomSpeak : MonoBehaviour
{
	public float m_interval = 5f;
	public float m_chance = 1f;
	public float m_triggerDistance = 5f;
	public float m_cullDistance = 10f;
	public float m_ttl = 10f;
	public Vector3 m_offset = new(0f, 2f, 0f);
	public EffectList m_speakEffects = new();
	public bool m_useLargeDialog;
	public bool m_onlyOnItemStand;
	public bool m_invertTod;
	public float m_minTOD;
	public float m_maxTOD = 1f;
	public string m_topic = "";
	public string[] m_texts = new string[0];

	private void Start()
	{
		InvokeRepeating("Speak", Random.Range(0f, m_interval), m_interval);
	}

	public void Speak()
	{
		if (Random.value > m_chance || m_texts.Length == 0) return;
		if (Player.m_localPlayer == null) return;
		if (Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) > m_triggerDistance) return;
		string text = m_texts[Random.Range(0, m_texts.Length)];
		m_speakEffects.Create(transform.position, transform.rotation, null, 1f);
		if (Chat.instance != null)
			Chat.instance.SetNpcText(gameObject, m_offset, m_cullDistance, m_ttl, m_topic, text, m_useLargeDialog);
	}
}
