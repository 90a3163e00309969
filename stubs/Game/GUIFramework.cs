// Stand-in for the game's GUIFramework namespace: the mod imports it and calls nothing of it.
namespace GUIFramework
{
	internal static class NamespaceMarker
	{
	}
}
