// Stand-in for the game's ZNetView: joins a scene object to its ZDO. Awake makes a new ZDO for the
// object (owned by this session) or, when the host set ZNetView.m_initZDO, takes that existing ZDO
// (an object loaded into the world again). Without a ZDOMan (no ZNet) the view stays invalid.
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
	/// <summary>When set, the next ZNetView that wakes takes this ZDO instead of making one.</summary>
	public static ZDO m_initZDO;

	private static readonly Dictionary<ZDOID, ZNetView> s_loaded = new();

	private ZDO m_zdo;

	public void Awake()
	{
		if (m_initZDO != null)
		{
			m_zdo = m_initZDO;
			m_initZDO = null;
		}
		else if (ZDOMan.instance != null)
		{
			m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
		}
		if (m_zdo != null) s_loaded[m_zdo.m_uid] = this;
	}

	private void OnDestroy()
	{
		if (m_zdo != null && s_loaded.TryGetValue(m_zdo.m_uid, out ZNetView view) && view == this)
			s_loaded.Remove(m_zdo.m_uid);
	}

	/// <summary>The loaded view of a ZDO, or null when no object of it is in the scene.</summary>
	internal static ZNetView FindLoaded(ZDOID id) => s_loaded.TryGetValue(id, out ZNetView view) && view != null ? view : null;

	public ZDO GetZDO() => m_zdo;
	public bool IsValid() => m_zdo != null && m_zdo.IsValid();
	public bool IsOwner() => IsValid() && m_zdo.IsOwner();

	public void ClaimOwnership()
	{
		if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
	}

	/// <summary>Destroys the ZDO and the object.</summary>
	public void Destroy()
	{
		if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
		Object.Destroy(gameObject);
	}
}
