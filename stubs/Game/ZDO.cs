// Stand-in for the game's ZDO: the saved, shared state of one network object. Plain: its id, owner,
// prefab hash, position and a key/value store (keys are stable hashes of names; each value is read
// back only as the type it was set as; a bool is kept as the int 1 or 0).
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
	public ZDOID m_uid;
	/// <summary>Session id of the owner; 0 when nobody owns it.</summary>
	public long m_owner;
	public int m_prefab;
	public Vector3 m_position;
	/// <summary>False once ZDOMan.DestroyZDO removed it.</summary>
	internal bool m_valid = true;

	private readonly Dictionary<int, object> m_values = new();

	public ZDO(ZDOID uid, Vector3 position)
	{
		m_uid = uid;
		m_position = position;
	}

	public bool IsValid() => m_valid;

	public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
	public void SetOwner(long uid) => m_owner = uid;

	// ---- set ----
	public void Set(int hash, int value) => m_values[hash] = value;
	public void Set(int hash, long value) => m_values[hash] = value;
	public void Set(int hash, float value) => m_values[hash] = value;
	public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
	public void Set(int hash, string value) => m_values[hash] = value;
	public void Set(int hash, Vector3 value) => m_values[hash] = value;
	public void Set(int hash, byte[] value) => m_values[hash] = value;
	public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
	public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
	public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
	public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
	public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
	public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
	public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

	// ---- get ----
	private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

	public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
	public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
	public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
	public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
	public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
	public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
	public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
	public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
	public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
	public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
	public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
	public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
	public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
	public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

	public override string ToString() => "ZDO " + m_uid;
}
