// A plain socket for the game stand-in: two ends in the same process; what one end sends waits in
// the other end's inbox until it is received. Closing either end closes both.
using System.Collections.Generic;

public class ZLocalSocket : ISocket
{
	private readonly string m_remoteHostName;
	private readonly Queue<byte[]> m_inbox = new();
	private ZLocalSocket m_other;
	private bool m_connected;

	private ZLocalSocket(string remoteHostName) => m_remoteHostName = remoteHostName;

	/// <summary>Two connected ends: endA is held by hostA (its other end is hostB) and endB by hostB.</summary>
	public static void CreatePair(string hostA, string hostB, out ZLocalSocket endA, out ZLocalSocket endB)
	{
		endA = new ZLocalSocket(hostB) { m_connected = true };
		endB = new ZLocalSocket(hostA) { m_connected = true };
		endA.m_other = endB;
		endB.m_other = endA;
	}

	public string GetHostName() => m_remoteHostName;
	public bool IsConnected() => m_connected;

	public void Send(ZPackage pkg)
	{
		if (m_connected) m_other.m_inbox.Enqueue(pkg.GetArray());
	}

	public ZPackage Recv() => m_inbox.Count > 0 ? new ZPackage(m_inbox.Dequeue()) : null;

	public void Close()
	{
		m_connected = false;
		if (m_other != null) m_other.m_connected = false;
	}
}
