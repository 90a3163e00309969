// Stand-in for the game's ZNet: the network of this process. Plain: whether this process is the
// server (and a dedicated one) are settings the host sets; the peers are the connections made by
// ZNet.Connect; ZNet time is Time.time seconds after a fixed date. Awake makes the ZDOMan.
// Each frame Update delivers what the peers sent; while it does, ZNet.instance is this ZNet, so
// two ZNets in one process (a server and a client) each handle their own messages.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
	private static ZNet s_instance;
	private static readonly DateTime s_timeStart = new(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	public static ZNet instance => s_instance;

	public bool m_isServer = true;
	public bool m_isDedicated;

	private readonly List<ZNetPeer> m_peers = new();
	private ZDOMan m_zdoMan;

	public void Awake()
	{
		s_instance = this;
		if (ZDOMan.instance == null) m_zdoMan = new ZDOMan();
	}

	private void OnDestroy()
	{
		if (s_instance == this) s_instance = null;
		m_zdoMan?.ShutDown();
	}

	public bool IsServer() => m_isServer;
	public bool IsDedicated() => m_isDedicated;
	public List<ZNetPeer> GetPeers() => m_peers;
	public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
	public DateTime GetTime() => s_timeStart.AddSeconds(Time.time);

	/// <summary>A connection was made: the peer joins the list.</summary>
	public void OnNewConnection(ZNetPeer peer)
	{
		if (!m_peers.Contains(peer)) m_peers.Add(peer);
	}

	/// <summary>The peer leaves the list and its connection is closed.</summary>
	public void Disconnect(ZNetPeer peer)
	{
		m_peers.Remove(peer);
		peer.m_socket.Close();
	}

	private void Update()
	{
		ZNet previous = s_instance;
		s_instance = this;
		try
		{
			foreach (ZNetPeer peer in m_peers.ToList())
			{
				peer.m_rpc.Update();
				if (m_peers.Contains(peer) && !peer.m_socket.IsConnected()) Disconnect(peer);
			}
		}
		finally
		{
			s_instance = previous;
		}
	}

	/// <summary>Connects a client ZNet to a server ZNet: a socket pair, a peer on each side, and
	/// OnNewConnection on the server, then on the client.</summary>
	public static void Connect(ZNet server, ZNet client)
	{
		ZLocalSocket.CreatePair(server.gameObject.name, client.gameObject.name, out ZLocalSocket serverEnd, out ZLocalSocket clientEnd);
		server.OnNewConnection(new ZNetPeer(serverEnd));
		client.OnNewConnection(new ZNetPeer(clientEnd));
	}
}
