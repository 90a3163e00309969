// Stand-in for the game's Localization: a table of words by key; Localize replaces each "$key"
// token of a text by its word and leaves unknown tokens as they are.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
	/// <summary>The game's localization. The host may replace it or set it to null.</summary>
	public static Localization instance { get; set; } = new Localization();

	private static readonly Regex s_token = new(@"\$[A-Za-z0-9_]+");
	private readonly Dictionary<string, string> m_words = new();

	/// <summary>Adds or replaces a word; the key is written without the "$".</summary>
	public void AddWord(string key, string word) => m_words[key] = word;

	public string Localize(string text)
	{
		if (string.IsNullOrEmpty(text)) return text;
		return s_token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
	}
}
