// Stand-in for the game's ZDOVars: the hashes of the ZDO keys that the containers use.
public static class ZDOVars
{
	public static readonly int s_inUse = "InUse".GetStableHashCode();
	public static readonly int s_items = "items".GetStableHashCode();
	public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}
