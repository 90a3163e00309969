using System.Collections.Generic;

namespace Magic_Supremacy;

/// <summary>
/// Answers the version packet that each side sends when a peer connects (see Version_check.cs).
/// </summary>
public static class RpcHandlers
{
	/// <summary>
	/// Server only: the connections whose version matched. A peer leaves the list when it
	/// disconnects.
	/// </summary>
	public static readonly List<ZRpc> ValidatedPeers = new();

	public static void RPC_Magic_Supremacy_Version(ZRpc rpc, ZPackage pkg)
	{
		string version = pkg.ReadString();
		bool isServer = ZNet.instance.IsServer();
		Magic_SupremacyPlugin.Magic_SupremacyLogger.LogInfo(
			$"Version check, local: {Magic_SupremacyPlugin.ModVersion}, remote: {version}");
		if (version == Magic_SupremacyPlugin.ModVersion)
		{
			if (!isServer) return;
			Magic_SupremacyPlugin.Magic_SupremacyLogger.LogInfo($"Adding peer ({rpc.m_socket.GetHostName()}) to validated list");
			ValidatedPeers.Add(rpc);
			return;
		}

		if (isServer)
		{
			Magic_SupremacyPlugin.Magic_SupremacyLogger.LogWarning(
				$"Peer ({rpc.m_socket.GetHostName()}) has {Magic_SupremacyPlugin.ModName} {version}, this server needs {Magic_SupremacyPlugin.ModVersion}: disconnecting");
		}
		else
		{
			// Shown under the failed-connection text by the FejdStartup.ShowConnectError postfix.
			Magic_SupremacyPlugin.ConnectionError =
				$"{Magic_SupremacyPlugin.ModName} installed: {Magic_SupremacyPlugin.ModVersion}\nNeeded by the server: {version}";
			Magic_SupremacyPlugin.Magic_SupremacyLogger.LogError(Magic_SupremacyPlugin.ConnectionError);
		}
		ZNetPeer? peer = ZNet.instance.GetPeer(rpc);
		if (peer != null) ZNet.instance.Disconnect(peer);
	}
}
