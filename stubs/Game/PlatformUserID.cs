// Stand-in for the game's Splatform.PlatformUserID: who made something, on which platform. Only
// its default value is used.
namespace Splatform
{
	public struct PlatformUserID
	{
	}
}
