// Stand-in for the game's StringExtensionMethods: a hash of a string that is the same in every run
// (32-bit FNV-1a over the UTF-16 characters), used for ZDO keys and prefab hashes.
public static class StringExtensionMethods
{
	public static int GetStableHashCode(this string str)
	{
		unchecked
		{
			uint hash = 2166136261u;
			foreach (char c in str)
			{
				hash ^= c;
				hash *= 16777619u;
			}
			return (int)hash;
		}
	}
}
