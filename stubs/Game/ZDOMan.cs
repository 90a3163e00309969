// Stand-in for the game's ZDOMan: the ZDOs of the world by id. Made by ZNet.Awake; one session id
// per manager; the ZDOs it makes are owned by that session.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDOMan
{
	private static ZDOMan s_instance;
	private static long s_lastSessionID;

	public static ZDOMan instance => s_instance;

	public readonly long m_sessionID;
	private uint m_nextUid;
	/// <summary>Every live ZDO, by id.</summary>
	public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

	public ZDOMan()
	{
		m_sessionID = ++s_lastSessionID;
		s_instance = this;
	}

	public static long GetSessionID() => s_instance != null ? s_instance.m_sessionID : 0L;

	public ZDO CreateNewZDO(Vector3 position, int prefabHash)
	{
		var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), position) { m_owner = m_sessionID, m_prefab = prefabHash };
		m_objectsByID[zdo.m_uid] = zdo;
		return zdo;
	}

	public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

	/// <summary>Removes the ZDO from the world; a loaded object of it is destroyed too.</summary>
	public void DestroyZDO(ZDO zdo)
	{
		if (zdo == null || !zdo.m_valid) return;
		zdo.m_valid = false;
		m_objectsByID.Remove(zdo.m_uid);
		ZNetView view = ZNetView.FindLoaded(zdo.m_uid);
		if (view != null) Object.Destroy(view.gameObject);
	}

	/// <summary>
	/// Adds the ZDOs of the named prefab in the sector at index to the list and moves index on; true
	/// once every sector is read. The sectors are the 64 m zones that hold a ZDO, in order.
	/// </summary>
	public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
	{
		List<(int, int)> sectors = m_objectsByID.Values.Select(Sector).Distinct().OrderBy(s => s).ToList();
		if (index >= sectors.Count) return true;
		int hash = prefab.GetStableHashCode();
		foreach (ZDO zdo in m_objectsByID.Values)
			if (zdo.m_prefab == hash && Sector(zdo) == sectors[index]) zdos.Add(zdo);
		return ++index >= sectors.Count;
	}

	private static (int, int) Sector(ZDO zdo)
		=> ((int)Mathf.Floor(zdo.m_position.x / 64f), (int)Mathf.Floor(zdo.m_position.z / 64f));

	/// <summary>Called by ZNet.OnDestroy: the world is gone.</summary>
	public void ShutDown()
	{
		if (s_instance == this) s_instance = null;
	}
}
