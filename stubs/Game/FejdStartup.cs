// Stand-in for the game's FejdStartup: the start menu. Plain: only its connection-failed panel, a
// child object (inactive until shown) with a text; ShowConnectError shows it.
using TMPro;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
	public GameObject m_connectionFailedPanel;
	public TMP_Text m_connectionFailedError;

	private void Awake()
	{
		if (m_connectionFailedPanel == null)
		{
			m_connectionFailedPanel = new GameObject("ConnectionFailed");
			m_connectionFailedPanel.transform.SetParent(transform);
			m_connectionFailedPanel.SetActive(false);
		}
		if (m_connectionFailedError == null)
			m_connectionFailedError = m_connectionFailedPanel.AddComponent<TextMeshProUGUI>();
	}

	/// <summary>Shows the panel with the connection-failed message.</summary>
	public void ShowConnectError()
	{
		m_connectionFailedPanel.SetActive(true);
		m_connectionFailedError.text = "Connection failed";
	}
}
