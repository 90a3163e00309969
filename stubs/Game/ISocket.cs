// Stand-in for the game's ISocket: one end of a connection that carries packages.
public interface ISocket
{
	/// <summary>The host name of the other end.</summary>
	string GetHostName();
	bool IsConnected();
	void Send(ZPackage pkg);
	/// <summary>The next package that arrived, or null.</summary>
	ZPackage Recv();
	void Close();
}
