// Replacement for the ServerSync library: keeps which config entries are synced and which entry is
// the lock. There is no networking: with no server connected, this machine is its own source of
// truth, so its local values are the ones in force.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace ServerSync
{
	public class ConfigSync
	{
		/// <summary>Every ConfigSync made, in order; the host may read them back.</summary>
		public static readonly List<ConfigSync> ConfigSyncs = new();

		/// <summary>The sync channel id (the plug-in GUID).</summary>
		public readonly string Name;
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;

		private readonly List<OwnConfigEntryBase> m_entries = new();
		private OwnConfigEntryBase m_lockingEntry;

		public ConfigSync(string name)
		{
			Name = name;
			ConfigSyncs.Add(this);
		}

		/// <summary>The locking entry, or null while none is registered.</summary>
		public OwnConfigEntryBase LockingConfigEntry => m_lockingEntry;

		/// <summary>The registered entries whose SynchronizedConfig is true.</summary>
		public IEnumerable<OwnConfigEntryBase> SyncedConfigEntries
		{
			get
			{
				foreach (OwnConfigEntryBase entry in m_entries)
					if (entry.SynchronizedConfig) yield return entry;
			}
		}

		/// <summary>The registration of this config entry, or null if it was never added.</summary>
		public OwnConfigEntryBase GetConfigEntry(ConfigEntryBase configEntry)
			=> m_entries.Find(e => e.BaseConfig == configEntry);

		/// <summary>Registers the entry (synced by default). Adding the same entry again returns the first registration.</summary>
		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
		{
			if (configEntry == null) throw new ArgumentNullException(nameof(configEntry));
			if (GetConfigEntry(configEntry) is SyncedConfigEntry<T> existing) return existing;
			var synced = new SyncedConfigEntry<T>(configEntry);
			m_entries.Add(synced);
			return synced;
		}

		/// <summary>Registers the lock. Only one locking entry may be registered per ConfigSync.</summary>
		public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
		{
			if (m_lockingEntry != null)
				throw new InvalidOperationException("A ConfigSync has only one locking config entry.");
			SyncedConfigEntry<T> entry = AddConfigEntry(lockingConfig);
			m_lockingEntry = entry;
			return entry;
		}
	}

	/// <summary>A registered config entry, whatever its value type.</summary>
	public abstract class OwnConfigEntryBase
	{
		public abstract ConfigEntryBase BaseConfig { get; }
		/// <summary>True (the default): a server's value would replace the local one.</summary>
		public bool SynchronizedConfig = true;
	}

	public class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public readonly ConfigEntry<T> SourceConfig;
		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
		public override ConfigEntryBase BaseConfig => SourceConfig;
	}
}
