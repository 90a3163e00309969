/*
 * Hooks the mod's version handshake into networking. On each new connection it registers the
 * version RPC on the peer and sends this build's version string. On the server, a disconnecting
 * peer's RPC is removed from RpcHandlers.ValidatedPeers. When the connection-failed panel is
 * showing, Magic_SupremacyPlugin.ConnectionError is appended to its message.
 */
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Magic_Supremacy;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public static class RegisterAndCheckVersion
{
    [UsedImplicitly]
    private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        Magic_SupremacyPlugin.Magic_SupremacyLogger.LogDebug("Registering version RPC handler");
        // The handler is registered before Invoke, so it is in place before any version message is
        // exchanged on this peer.
        peer.m_rpc.Register<ZPackage>("Magic_Supremacy_VersionCheck",
            RpcHandlers.RPC_Magic_Supremacy_Version);

        Magic_SupremacyPlugin.Magic_SupremacyLogger.LogInfo("Invoking version check");
        var package = new ZPackage();
        string? text = "3.1.7";
        package.Write(text);
        peer.m_rpc.Invoke("Magic_Supremacy_VersionCheck", [package]);
    }
}

[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
public class ShowConnectionError
{
    private static void Postfix(FejdStartup __instance)
    {
        if (!__instance.m_connectionFailedPanel.activeSelf) return;
        // Widens the auto-size font range to 15–25 so the appended error text fits on the panel.
        __instance.m_connectionFailedError.fontSizeMax = 25f;
        __instance.m_connectionFailedError.fontSizeMin = 15f;
        __instance.m_connectionFailedError.text += "\n" + Magic_SupremacyPlugin.ConnectionError;
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public static class RemoveDisconnectedPeerFromVerified
{
    [UsedImplicitly]
    private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        if (!__instance.IsServer()) return;
        Magic_SupremacyPlugin.Magic_SupremacyLogger.LogInfo($"Peer ({peer.m_rpc.m_socket.GetHostName()}) disconnected, removing from validated list");
        RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
    }
}
