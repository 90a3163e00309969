// Stand-in for the game's MessageHud: shows messages to the local player; the stand-in records them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
	public enum MessageType
	{
		TopLeft = 1,
		Center = 2,
	}

	public static MessageHud instance;

	/// <summary>Every message shown, oldest first.</summary>
	public List<string> m_messages = new List<string>();
	public string m_lastMessage = "";
	public MessageType m_lastMessageType;

	private void Awake()
	{
		instance = this;
		m_messages = new List<string>();
	}

	private void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
	{
		m_lastMessageType = type;
		m_lastMessage = text;
		m_messages.Add(text);
	}
}
