// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour and ScriptableObject. Plain: a list of live objects, AddComponent runs Awake,
// Instantiate clones, Destroy (also delayed) runs OnDestroy at the end of a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		private static int s_nextId;
		private readonly int m_id = ++s_nextId;
		internal bool m_destroyed;

		private string m_name = "";
		public virtual string name { get => m_name; set => m_name = value; }

		public int GetInstanceID() => m_id;
		public override string ToString() => name;

		private static bool IsAlive(Object o) => o is not null && !o.m_destroyed;
		public static implicit operator bool(Object o) => IsAlive(o);
		public static bool operator ==(Object a, Object b)
		{
			bool aAlive = IsAlive(a), bAlive = IsAlive(b);
			if (!aAlive || !bAlive) return aAlive == bAlive;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => other is Object o ? this == o : other is null && !IsAlive(this);
		public override int GetHashCode() => m_id;

		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (obj is null || obj.m_destroyed) return;
			Engine.ScheduleDestroy(obj, Time.time + t);
		}
		public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
		/// <summary>
		/// Empty in this stub: Unity keeps the target alive across scene loads, while here the call
		/// has no effect.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, null, null, parent);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
			=> (T)Engine.Clone(original, position, rotation, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
			=> (T)Engine.Clone(original, position, rotation, parent);
		public static Object Instantiate(Object original) => Engine.Clone(original, null, null, null);

		public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
		/// <summary>
		/// Unity leaves out components on inactive objects by default; this stub has no active
		/// check here.
		/// </summary>
		public static T[] FindObjectsOfType<T>() where T : Object
			=> Engine.SceneObjects().SelectMany(g => g.m_components).OfType<T>().ToArray();
	}

	public class GameObject : Object
	{
		internal readonly List<Component> m_components = new();
		internal bool m_activeSelf = true;
		/// <summary>False for prefabs (asset-bundle objects and the game's templates): no Awake, no frames.</summary>
		internal bool m_inScene;

		public string tag { get; set; } = "Untagged";
		public int layer { get; set; }
		public Transform transform => (Transform)m_components[0];
		public GameObject gameObject => this;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, true) { }
		internal GameObject(string name, bool inScene)
		{
			this.name = name;
			m_inScene = inScene;
			var t = new Transform();
			t.m_gameObject = this;
			m_components.Add(t);
			if (inScene) Engine.Register(this);
		}

		public bool activeSelf => m_activeSelf;
		public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		/// <summary>
		/// This stub only sets the flag; Unity's SetActive also runs OnEnable or OnDisable on the
		/// object's behaviours.
		/// </summary>
		public void SetActive(bool value) => m_activeSelf = value;
		public bool CompareTag(string t) => tag == t;

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type componentType)
		{
			var c = (Component)Activator.CreateInstance(componentType, true);
			c.m_gameObject = this;
			m_components.Add(c);
			if (m_inScene) Engine.Awake(c);
			return c;
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
		public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			if (!includeInactive && !m_activeSelf) return found.ToArray();
			found.AddRange(GetComponents<T>());
			foreach (Transform child in transform.m_children.ToList())
				found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
			return found.ToArray();
		}
		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				T c = t.gameObject.GetComponent<T>();
				if (c != null && !(c is Object o && !o)) return c;
			}
			return default;
		}
		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null && !(component is Object o && !o);
		}

		/// <summary>
		/// Unity's GameObject.Find returns only active objects and accepts a path; this stub
		/// matches the plain name of any scene object, active or not.
		/// </summary>
		public static GameObject Find(string name) => Engine.SceneObjects().FirstOrDefault(g => g.name == name);
	}

	public class Component : Object
	{
		internal GameObject m_gameObject;
		public GameObject gameObject => m_gameObject;
		public Transform transform => m_gameObject.transform;
		/// <summary>A component's name is its object's name.</summary>
		public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
		public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
		public T GetComponent<T>() => m_gameObject.GetComponent<T>();
		public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
		public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
		public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
		public bool CompareTag(string t) => m_gameObject.CompareTag(t);
	}

	public class Behaviour : Component
	{
		/// <summary>
		/// A plain property here: setting it runs no OnEnable or OnDisable, as Unity would.
		/// </summary>
		public bool enabled { get; set; } = true;
		public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
	}

	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly Stack<IEnumerator> m_stack = new();
		internal MonoBehaviour m_owner;
		internal float m_waitUntil;
		internal bool m_done;
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_seconds;
		public WaitForSeconds(float seconds) => m_seconds = seconds;
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

		public void Invoke(string methodName, float time) => Engine.AddTimer(this, methodName, time, -1f);
		public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddTimer(this, methodName, time, repeatRate);
		public void CancelInvoke() => Engine.CancelTimers(this, null);
		public void CancelInvoke(string methodName) => Engine.CancelTimers(this, methodName);
		public bool IsInvoking(string methodName) => Engine.HasTimer(this, methodName);
		public bool IsInvoking() => Engine.HasTimer(this, null);
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.name = "";
			return so;
		}
	}
}
