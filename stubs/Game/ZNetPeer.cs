// Stand-in for the game's ZNetPeer: a connection of ZNet, its RPC and the position it reported.
using UnityEngine;

public class ZNetPeer
{
	public ISocket m_socket;
	public ZRpc m_rpc;
	/// <summary>Where the peer's player is; the host sets it.</summary>
	public Vector3 m_refPos;

	public ZNetPeer(ISocket socket)
	{
		m_socket = socket;
		m_rpc = new ZRpc(socket);
	}
}
