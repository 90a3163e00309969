/*
 * Tests the plugin's configuration and version handshake against the shared game fixture. The
 * config checks read the written .cfg file and the ConfigSync registry to see which entries are
 * synced. They then edit the file on disk and run frames until the reload shows in the entry or in
 * the captured BepInEx log. The network checks join ZNet objects through local socket pairs and
 * watch the version RPC either validate a peer or drop it, and afterwards call Awake again on the
 * fixture's server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Magic_Supremacy;
using ServerSync;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class ConfigTests
{
	private readonly GameFixture _game;
	public ConfigTests(GameFixture game) => _game = game;

	private sealed class LogCapture : ILogListener, IDisposable
	{
		public readonly List<string> Lines = new();
		public LogCapture() => BepInEx.Logging.Logger.Listeners.Add(this);
		/// <summary>
		/// Both this handler and the test lock Lines before touching it.
		/// </summary>
		public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Lines) Lines.Add($"{eventArgs.Level}: {eventArgs.Data}"); }
		public void Dispose() => BepInEx.Logging.Logger.Listeners.Remove(this);
	}

	/// <summary>Runs frames (the watcher's callbacks run on the main loop) until the condition holds.</summary>
	private static bool RunUntil(Func<bool> condition)
	{
		// At most 800 rounds of a 25 ms sleep plus one frame, about 20 seconds; the condition is
		// checked once more at the end, so the result reflects the last frame.
		for (int i = 0; i < 800 && !condition(); i++)
		{
			Thread.Sleep(25);
			Engine.RunFrame();
		}
		return condition();
	}

	/// <summary>
	/// A plain text replace: if from is not in the file, the file is written back unchanged.
	/// </summary>
	private static void EditFile(string from, string to)
		=> File.WriteAllText(GameFixture.ConfigFilePath, File.ReadAllText(GameFixture.ConfigFilePath).Replace(from, to));

	[Fact]
	public void EntriesMadeThroughConfigCarryTheirSyncFlagAndTheLocalOnesStayLocal()
	{
		string cfg = File.ReadAllText(GameFixture.ConfigFilePath);
		Assert.Contains("## If on, the configuration is locked and can be changed by server admins only. [Synced with Server]", cfg);
		Assert.Contains("Controls availability of this content group. Requires game restart. [Synced with Server]", cfg);
		// No entry in the file is marked as not synced.
		Assert.DoesNotContain("Not Synced with Server", cfg);

		ConfigSync sync = ConfigSync.ConfigSyncs.Single(s => s.Name == "Solrirex.Magic_Supremacy");
		ConfigEntryBase locking = _game.Entry("General", "Lock Configuration");
		Assert.Same(locking, sync.LockingConfigEntry.BaseConfig);
		Assert.True(sync.GetConfigEntry(_game.Entry("Content - Armor", "Enable Totemcaller Set")).SynchronizedConfig);
		foreach (string local in new[] { "Enable Generated Configs", "Use Custom Resources" })
		{
			// These two general entries have no ConfigSync entry and no sync note in their
			// description.
			Assert.Null(sync.GetConfigEntry(_game.Entry("General", local)));
			Assert.DoesNotContain("Synced with Server", _game.Entry("General", local).Description.Description);
		}
	}

	[Fact]
	public void AnEditOfTheFileReachesTheEntryAndAMalformedEditKeepsTheOldValue()
	{
		var entry = (ConfigEntry<Magic_SupremacyPlugin.Toggle>)_game.Entry("General", "Lock Configuration");
		int changes = 0;
		EventHandler counter = (_, _) => changes++;
		entry.SettingChanged += counter;
		using var log = new LogCapture();
		try
		{
			EditFile("Lock Configuration = On", "Lock Configuration = Off");
			Assert.True(RunUntil(() => entry.Value == Magic_SupremacyPlugin.Toggle.Off));
			Assert.True(changes > 0);

			// Maybe is not a Toggle value, so the reload fails and is logged, and the entry keeps
			// Off.
			EditFile("Lock Configuration = Off", "Lock Configuration = Maybe");
			Assert.True(RunUntil(() => { lock (log.Lines) return log.Lines.Any(l => l.Contains("Please check your config entries")); }));
			lock (log.Lines)
				Assert.Contains("Error: There was an issue loading your Solrirex.Magic_Supremacy.cfg", log.Lines);
			Assert.Equal(Magic_SupremacyPlugin.Toggle.Off, entry.Value);
		}
		finally
		{
			entry.SettingChanged -= counter;
			// Setting On writes the file again; the result of the wait until Maybe is gone is
			// ignored.
			entry.Value = Magic_SupremacyPlugin.Toggle.On;
			RunUntil(() => false == File.ReadAllText(GameFixture.ConfigFilePath).Contains("Maybe"));
		}
	}

	[Fact]
	public void PeersWithTheSameVersionAreValidatedUntilTheyDisconnect()
	{
		ZNet client = new GameObject("client").AddComponent<ZNet>();
		client.m_isServer = false;
		try
		{
			ZNet.Connect(_game.Net, client);
			// The connection just made is taken to be the server's last peer.
			ZNetPeer peer = _game.Net.GetPeers().Last();
			Engine.RunFrames(2);
			Assert.Contains(peer.m_rpc, RpcHandlers.ValidatedPeers);
			Assert.Single(client.GetPeers());

			_game.Net.Disconnect(peer);
			// Disconnect drops the peer from the validated set at once, with no frame run.
			Assert.DoesNotContain(peer.m_rpc, RpcHandlers.ValidatedPeers);
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(client.gameObject);
			_game.Net.Awake();
		}
	}

	/// <summary>The other end of a connection, played by the test: it answers with its own version.</summary>
	private static ZNetPeer ConnectToOtherVersion(ZNet net, string version)
	{
		// The given ZNet gets the here end; the test speaks through there, sending only a version
		// string by the RPC.
		ZLocalSocket.CreatePair("here", "there", out ZLocalSocket here, out ZLocalSocket there);
		var peer = new ZNetPeer(here);
		net.OnNewConnection(peer);
		var package = new ZPackage();
		package.Write(version);
		new ZRpc(there).Invoke("Magic_Supremacy_VersionCheck", package);
		Engine.RunFrames(2);
		return peer;
	}

	[Fact]
	public void AnotherVersionIsRefusedOnTheServerAndShownOnTheClient()
	{
		ZNetPeer refused = ConnectToOtherVersion(_game.Net, "3.0.0");
		Assert.DoesNotContain(refused, _game.Net.GetPeers());
		Assert.DoesNotContain(refused.m_rpc, RpcHandlers.ValidatedPeers);

		ZNet client = new GameObject("client").AddComponent<ZNet>();
		client.m_isServer = false;
		FejdStartup menu = new GameObject("menu").AddComponent<FejdStartup>();
		try
		{
			ZNetPeer server = ConnectToOtherVersion(client, "9.9.9");
			Assert.Empty(client.GetPeers());
			Assert.False(server.m_socket.IsConnected());

			menu.ShowConnectError();
			// The error text names both 3.1.7 and the version the other end sent.
			Assert.Contains("3.1.7", menu.m_connectionFailedError.text);
			Assert.Contains("9.9.9", menu.m_connectionFailedError.text);
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(client.gameObject);
			UnityEngine.Object.DestroyImmediate(menu.gameObject);
			_game.Net.Awake();
		}
	}
}
