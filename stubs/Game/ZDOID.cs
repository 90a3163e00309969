// Stand-in for the game's ZDOID: the id of a ZDO, the session that made it and a number.
using System;

public struct ZDOID : IEquatable<ZDOID>
{
	public long UserID { get; }
	public uint ID { get; }

	public ZDOID(long userID, uint id)
	{
		UserID = userID;
		ID = id;
	}

	public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
	public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(UserID, ID);
	public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
	public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
	public override string ToString() => UserID + ":" + ID;
}
