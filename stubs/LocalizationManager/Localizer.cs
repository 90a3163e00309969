// Replacement for the LocalizationManager library: loads the calling plug-in's English translation
// file ("translations/English.yml" beside its assembly, one "key: value" a line, keys without "$")
// into the game's localization.
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LocalizationManager
{
	public static class Localizer
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Load()
		{
			Assembly caller = Assembly.GetCallingAssembly();
			string folder = Path.GetDirectoryName(caller.Location) ?? "";
			string path = Path.Combine(folder, "translations", "English.yml");
			if (!File.Exists(path))
			{
				Debug.LogWarning($"[Localizer] No English translations for {caller.GetName().Name} at {path}");
				return;
			}

			Localization.instance ??= new Localization();
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				int colon = line.IndexOf(':');
				if (colon <= 0) continue;
				string key = line.Substring(0, colon).Trim();
				string word = line.Substring(colon + 1).Trim();
				if (word.Length >= 2 && (word[0] == '"' || word[0] == '\'') && word[^1] == word[0])
					word = word.Substring(1, word.Length - 2);
				Localization.instance.AddWord(key, word);
			}
		}
	}
}
