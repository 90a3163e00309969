// Replacement for the BepInEx configuration: entries bound to a real .cfg file, saved on change,
// reloaded from disk (a reload that fails to parse changes nothing), raising SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
	public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
	{
		public string Section { get; }
		public string Key { get; }
		/// <summary>
		/// Section and key are stored as given; BepInEx rejects ones holding characters such as
		/// '=', brackets or quotes, which this stub accepts and would write into the file
		/// unchanged.
		/// </summary>
		public ConfigDefinition(string section, string key) { Section = section; Key = key; }
		public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
		public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
		public override int GetHashCode() => HashCode.Combine(Section, Key);
		public override string ToString() => Section + "." + Key;
	}

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public object[] Tags { get; }
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
		{
			Description = description ?? "";
			AcceptableValues = acceptableValues;
			Tags = tags ?? Array.Empty<object>();
		}
	}

	public abstract class AcceptableValueBase
	{
		public Type ValueType { get; }
		protected AcceptableValueBase(Type valueType) => ValueType = valueType;
		public abstract object Clamp(object value);
		public abstract bool IsValid(object value);
		public abstract string ToDescriptionString();
	}

	public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
	{
		public virtual T[] AcceptableValues { get; }
		/// <summary>
		/// An empty list is accepted here and fails only at the first Clamp, which the entry's
		/// constructor already makes; BepInEx throws at construction.
		/// </summary>
		public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) => AcceptableValues = acceptableValues;
		public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
		public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
		public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => a.ToString()));
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }
		public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
		public override object Clamp(object value)
		{
			if (MinValue.CompareTo(value) > 0) return MinValue;
			if (MaxValue.CompareTo(value) < 0) return MaxValue;
			return value;
		}
		public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
		public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
	}

	public struct KeyboardShortcut
	{
		public static readonly KeyboardShortcut Empty = new();
		private readonly KeyCode[] m_keys;
		public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => m_keys = new[] { mainKey }.Concat(modifiers).ToArray();
		public KeyCode MainKey => m_keys is { Length: > 0 } ? m_keys[0] : KeyCode.None;
		public IEnumerable<KeyCode> Modifiers => m_keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
		public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", m_keys);
		public static KeyboardShortcut Deserialize(string str)
		{
			// An unknown key name throws here, and Parse turns that into a FormatException;
			// BepInEx catches it and gives an empty shortcut instead.
			KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
			return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
		}
	}

	/// <summary>Turns values into the text of the file and back; throws on text that does not parse.</summary>
	public static class TomlTypeConverter
	{
		public static string ConvertToString(object value, Type type)
		{
			if (type == typeof(string)) return Escape((string)value ?? "");
			if (type == typeof(bool)) return value.ToString().ToLowerInvariant();
			if (type == typeof(KeyboardShortcut)) return value.ToString();
			if (type == typeof(Color))
				return "#" + ColorUtility.ToHtmlStringRGB((Color)value);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static object ConvertToValue(string value, Type type)
		{
			if (type == typeof(string)) return Unescape(value);
			if (type.IsEnum)
			{
				if (!Enum.TryParse(type, value, true, out object e) || !Enum.IsDefined(type, e))
					throw new FormatException($"'{value}' is not a value of {type.Name}");
				return e;
			}
			if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
			if (type == typeof(Color))
				return ColorUtility.TryParseHtmlString(value, out Color c) ? c : throw new FormatException($"'{value}' is not a colour");
			if (type == typeof(bool)) return bool.Parse(value);
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		private static string Escape(string s)
			=> s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

		private static string Unescape(string s)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
				char c = s[++i];
				sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
			}
			return sb.ToString();
		}
	}

	public sealed class SettingChangedEventArgs : EventArgs
	{
		public ConfigEntryBase ChangedSetting { get; }
		public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
	}

	public abstract class ConfigEntryBase
	{
		public ConfigFile ConfigFile { get; }
		public ConfigDefinition Definition { get; }
		public ConfigDescription Description { get; }
		public Type SettingType { get; }
		public object DefaultValue { get; }
		public abstract object BoxedValue { get; set; }

		protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
		{
			ConfigFile = configFile;
			Definition = definition;
			SettingType = settingType;
			Description = description ?? new ConfigDescription("");
			DefaultValue = defaultValue;
		}

		public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

		protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

		protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

		public void WriteDescription(StreamWriter writer)
		{
			if (!string.IsNullOrEmpty(Description.Description))
				writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
			writer.WriteLine("# Setting type: " + SettingType.Name);
			writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
			if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
			else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
		}
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T m_value;
		public event EventHandler SettingChanged;

		internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
			: base(configFile, definition, typeof(T), defaultValue, description)
		{
			m_value = (T)ClampValue(defaultValue);
			configFile.SettingChanged += (sender, args) =>
			{
				if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
			};
		}

		public T Value
		{
			get => m_value;
			set
			{
				value = (T)ClampValue(value);
				if (Equals(m_value, value)) return;
				m_value = value;
				OnSettingChanged(this);
			}
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }
	}

	public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
	{
		private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new();
		/// <summary>Values read from the file that no entry is bound to yet.</summary>
		private readonly Dictionary<ConfigDefinition, string> m_orphans = new();
		private readonly BepInPlugin m_owner;
		private readonly object m_ioLock = new();

		public string ConfigFilePath { get; }
		public bool SaveOnConfigSet { get; set; } = true;
		public event EventHandler<SettingChangedEventArgs> SettingChanged;
		public event EventHandler ConfigReloaded;

		public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

		public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
		{
			ConfigFilePath = Path.GetFullPath(configPath);
			m_owner = ownerMetadata;
			if (File.Exists(ConfigFilePath)) Reload();
			else if (saveOnInit) Save();
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
			=> Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>
		/// This stub binds any type; BepInEx throws ArgumentException at Bind for a type its
		/// converter does not support.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			var definition = new ConfigDefinition(section, key);
			lock (m_ioLock)
			{
				if (m_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
				var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
				m_entries[definition] = entry;
				if (m_orphans.Remove(definition, out string text))
				{
					// A stored value that does not parse is dropped silently and the default kept;
					// BepInEx logs a warning for it.
					try { entry.BoxedValue = Parse(entry, text); }
					catch (FormatException) { }
				}
				if (SaveOnConfigSet) Save();
				return entry;
			}
		}

		/// <summary>Reads the file again. A value that does not parse throws and leaves every entry as it was.</summary>
		public void Reload()
		{
			var read = new Dictionary<ConfigDefinition, string>();
			lock (m_ioLock)
			{
				string section = "";
				foreach (string raw in File.ReadAllLines(ConfigFilePath))
				{
					string line = raw.Trim();
					if (line.Length == 0 || line.StartsWith("#")) continue;
					if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
					int eq = line.IndexOf('=');
					if (eq < 0) continue;
					read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
				}
				var parsed = new List<(ConfigEntryBase entry, object value)>();
				foreach (var pair in read)
				{
					// One value that does not parse throws out of Reload before any entry is set,
					// and ConfigReloaded is not raised; BepInEx logs a warning, skips that value
					// and still sets the rest.
					if (m_entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) parsed.Add((entry, Parse(entry, pair.Value)));
					else m_orphans[pair.Key] = pair.Value;
				}
				bool save = SaveOnConfigSet;
				SaveOnConfigSet = false;
				try
				{
					foreach (var (entry, value) in parsed) entry.BoxedValue = value;
				}
				finally { SaveOnConfigSet = save; }
			}
			ConfigReloaded?.Invoke(this, EventArgs.Empty);
		}

		private static object Parse(ConfigEntryBase entry, string text)
		{
			try { return TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
			catch (Exception e) when (e is not FormatException) { throw new FormatException($"{entry.Definition}: '{text}' does not parse", e); }
		}

		public void Save()
		{
			lock (m_ioLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
				using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true));
				if (m_owner != null)
				{
					writer.WriteLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
					writer.WriteLine($"## Plugin GUID: {m_owner.GUID}");
					writer.WriteLine();
				}
				var all = m_entries.Select(e => (def: e.Key, entry: e.Value, text: (string)null))
					.Concat(m_orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
				foreach (var group in all.GroupBy(e => e.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
				{
					writer.WriteLine($"[{group.Key}]");
					foreach (var item in group)
					{
						writer.WriteLine();
						item.entry?.WriteDescription(writer);
						writer.WriteLine($"{item.def.Key} = {item.entry?.GetSerializedValue() ?? item.text}");
					}
					writer.WriteLine();
				}
			}
		}

		internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
		{
			SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
			if (SaveOnConfigSet) Save();
		}

		public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];
		ConfigEntryBase IDictionary<ConfigDefinition, ConfigEntryBase>.this[ConfigDefinition key]
		{
			get => m_entries[key];
			set => throw new InvalidOperationException("Use Bind");
		}
		public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
		{
			bool found = m_entries.TryGetValue(key, out ConfigEntryBase e);
			entry = e as ConfigEntry<T>;
			return found && entry != null;
		}
		public ICollection<ConfigDefinition> Keys => m_entries.Keys;
		public ICollection<ConfigEntryBase> Values => m_entries.Values;
		public int Count => m_entries.Count;
		public bool IsReadOnly => false;
		public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);
		public bool Remove(ConfigDefinition key) => m_entries.Remove(key);
		public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => m_entries.TryGetValue(key, out value);
		public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind");
		public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => throw new InvalidOperationException("Use Bind");
		public void Clear() => m_entries.Clear();
		public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => m_entries.Contains(item);
		public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
			=> ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_entries).CopyTo(array, arrayIndex);
		public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => m_entries.Remove(item.Key);
		public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_entries.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
