// Stand-in for the Unity player loop. Engine.RunFrames is the one call that the start and the
// tests use to run frames: Start, FixedUpdate, Update, Invoke timers, coroutines, LateUpdate,
// OnGUI, then the destroys that are due, advancing Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		private static readonly List<GameObject> s_scene = new();
		private static readonly HashSet<Component> s_started = new();
		private static readonly List<(Object obj, float at)> s_destroys = new();
		private static readonly List<Timer> s_timers = new();
		private static readonly List<Coroutine> s_coroutines = new();

		/// <summary>Called once a frame after the behaviours, on the main loop (the loader's main-thread queue hooks in here).</summary>
		public static event Action OnFrame;

		private sealed class Timer
		{
			public MonoBehaviour Owner;
			public string Method;
			public float At;
			public float Repeat;
		}

		internal static void Register(GameObject go) => s_scene.Add(go);
		internal static IEnumerable<GameObject> SceneObjects() => s_scene.Where(g => !g.m_destroyed).ToList();

		/// <summary>Runs the given number of frames of deltaTime seconds each.</summary>
		public static void RunFrames(int count, float deltaTime = 0.02f)
		{
			for (int i = 0; i < count; i++) RunFrame(deltaTime);
		}

		public static void RunFrame(float deltaTime = 0.02f)
		{
			Time.deltaTime = deltaTime;
			// Each frame's deltaTime overwrites fixedDeltaTime, and FixedUpdate runs once per
			// frame; in Unity fixedDeltaTime is its own setting, and FixedUpdate may run zero or
			// several times in a frame.
			Time.fixedDeltaTime = deltaTime;
			Time.time += deltaTime;
			Time.frameCount++;
			foreach (var b in LiveBehaviours().Where(b => !s_started.Contains(b)).ToList())
			{
				s_started.Add(b);
				// A Start declared as IEnumerator is only called here. The returned enumerator is
				// dropped, so its body never runs, whereas Unity runs such a Start as a coroutine.
				Call(b, "Start");
			}
			foreach (var b in LiveBehaviours()) Call(b, "FixedUpdate");
			foreach (var b in LiveBehaviours()) Call(b, "Update");
			RunTimers();
			RunCoroutines();
			foreach (var b in LiveBehaviours()) Call(b, "LateUpdate");
			GUI.BeginFrame();
			foreach (var b in LiveBehaviours()) Call(b, "OnGUI");
			OnFrame?.Invoke();
			RunDestroys();
			Input.EndFrame();
		}

		private static List<MonoBehaviour> LiveBehaviours()
			=> SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<MonoBehaviour>())
				.Where(b => !b.m_destroyed && b.enabled).ToList();

		internal static object Call(object target, string method, object[] args = null)
		{
			for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
					null, Type.EmptyTypes, null);
				if (m == null) continue;
				try { return m.Invoke(target, args); }
				catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
			}
			return null;
		}

		internal static void Awake(Component c)
		{
			if (c is Behaviour) Call(c, "Awake");
		}

		internal static void ScheduleDestroy(Object obj, float at) => s_destroys.Add((obj, at));

		private static void RunDestroys()
		{
			var due = s_destroys.Where(d => d.at <= Time.time + 1e-4f).ToList();
			foreach (var d in due)
			{
				s_destroys.Remove(d);
				DestroyNow(d.obj);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj is null || obj.m_destroyed) return;
			switch (obj)
			{
				case GameObject go:
					foreach (Transform child in go.transform.m_children.ToList()) DestroyNow(child.gameObject);
					foreach (var c in go.m_components.ToList())
					{
						if (c is MonoBehaviour && go.m_inScene) Call(c, "OnDestroy");
						c.m_destroyed = true;
					}
					go.transform.SetParent(null);
					go.m_destroyed = true;
					s_scene.Remove(go);
					break;
				case Transform t:
					DestroyNow(t.gameObject);
					break;
				case Component c:
					if (c is MonoBehaviour && c.gameObject.m_inScene) Call(c, "OnDestroy");
					c.m_destroyed = true;
					c.gameObject.m_components.Remove(c);
					break;
				default:
					obj.m_destroyed = true;
					break;
			}
		}

		/// <summary>Destroys every object of the scene and clears the timers: a new run of the game.</summary>
		public static void Reset()
		{
			foreach (var go in s_scene.ToList()) DestroyNow(go);
			s_scene.Clear();
			s_started.Clear();
			s_destroys.Clear();
			s_timers.Clear();
			s_coroutines.Clear();
			Time.time = 0f;
			Time.frameCount = 0;
			Input.Clear();
		}

		// ---- Instantiate ----

		internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
		{
			switch (original)
			{
				case GameObject go:
				{
					var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
					GameObject copy = CloneTree(go, map);
					copy.name = go.name + "(Clone)";
					foreach (var c in map.Values.OfType<Component>().ToList()) RemapFields(c, map);
					if (parent != null) copy.transform.SetParent(parent);
					if (position.HasValue) copy.transform.position = position.Value;
					if (rotation.HasValue) copy.transform.rotation = rotation.Value;
					foreach (var g in map.Values.OfType<GameObject>()) Register(g);
					// Awake goes to every component of the copy even when the copied object is
					// inactive; Unity sends Awake on Instantiate only to objects that are active.
					foreach (var c in map.Values.OfType<Component>().ToList()) Awake(c);
					return copy;
				}
				case Component comp:
					return ((GameObject)Clone(comp.gameObject, position, rotation, parent)).GetComponent(comp.GetType());
				default:
				{
					var copy = (Object)MemberwiseCloneOf(original);
					copy.name = original.name + "(Clone)";
					return copy;
				}
			}
		}

		private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
		private static object MemberwiseCloneOf(object o) => s_memberwiseClone.Invoke(o, null);

		private static GameObject CloneTree(GameObject go, Dictionary<object, object> map)
		{
			var copy = new GameObject(go.name, false) { tag = go.tag, layer = go.layer, m_activeSelf = go.m_activeSelf };
			map[go] = copy;
			copy.m_components.Clear();
			foreach (var c in go.m_components)
			{
				// MemberwiseClone copies every field, including private non-serialized ones;
				// Unity's Instantiate copies only serialized fields.
				var cc = (Component)MemberwiseCloneOf(c);
				cc.m_gameObject = copy;
				if (cc is Transform ct) ct.m_children = new List<Transform>();
				copy.m_components.Add(cc);
				map[c] = cc;
			}
			copy.m_inScene = true;
			foreach (Transform child in go.transform.m_children)
			{
				GameObject childCopy = CloneTree(child.gameObject, map);
				childCopy.transform.m_parent = copy.transform;
				copy.transform.m_children.Add(childCopy.transform);
			}
			return copy;
		}

		private static void RemapFields(object c, Dictionary<object, object> map)
		{
			for (Type t = c.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.Name == nameof(Component.m_gameObject) || f.FieldType.IsPrimitive) continue;
					object v = f.GetValue(c);
					if (v != null) f.SetValue(c, CopyData(v, map));
				}
			}
		}

		/// <summary>
		/// A copy takes its own data with it, as Unity's does: lists, arrays and the game's plain data
		/// objects are copied (each once); references into the copied tree point into the copy; other
		/// objects and assets stay shared.
		/// </summary>
		private static object CopyData(object v, Dictionary<object, object> map)
		{
			if (map.TryGetValue(v, out object mapped)) return mapped;
			Type t = v.GetType();
			if (v is Object || v is string || v is Delegate || t.IsValueType) return v;
			if (v is Array array)
			{
				var copy = (Array)array.Clone();
				map[v] = copy;
				for (int i = 0; i < copy.Length; i++)
					if (copy.GetValue(i) is { } item) copy.SetValue(CopyData(item, map), i);
				return copy;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(t);
				map[v] = list;
				foreach (object item in (IList)v) list.Add(item == null ? null : CopyData(item, map));
				return list;
			}
			if (t.Assembly != typeof(Engine).Assembly) return v;
			object data = MemberwiseCloneOf(v);
			map[v] = data;
			RemapFields(data, map);
			return data;
		}

		// ---- Invoke timers ----

		internal static void AddTimer(MonoBehaviour owner, string method, float delay, float repeat)
			=> s_timers.Add(new Timer { Owner = owner, Method = method, At = Time.time + delay, Repeat = repeat });
		internal static void CancelTimers(MonoBehaviour owner, string method)
			=> s_timers.RemoveAll(t => t.Owner == owner && (method == null || t.Method == method));
		internal static bool HasTimer(MonoBehaviour owner, string method) => s_timers.Any(t => t.Owner == owner && (method == null || t.Method == method));

		private static void RunTimers()
		{
			foreach (var t in s_timers.ToList())
			{
				if (t.Owner.m_destroyed) { s_timers.Remove(t); continue; }
				if (t.At > Time.time + 1e-4f || !t.Owner.isActiveAndEnabled) continue;
				if (t.Repeat > 0f) t.At += t.Repeat; else s_timers.Remove(t);
				Call(t.Owner, t.Method);
			}
		}

		// ---- Coroutines ----

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			var co = new Coroutine { m_owner = owner };
			co.m_stack.Push(routine);
			Step(co);
			if (!co.m_done) s_coroutines.Add(co);
			return co;
		}

		private static void RunCoroutines()
		{
			foreach (var co in s_coroutines.ToList())
			{
				// Only a destroyed owner ends a coroutine here; in Unity, deactivating the owner's
				// GameObject also stops its coroutines.
				if (co.m_done || co.m_owner.m_destroyed) { s_coroutines.Remove(co); continue; }
				if (co.m_waitUntil > Time.time + 1e-4f) continue;
				Step(co);
				if (co.m_done) s_coroutines.Remove(co);
			}
		}

		private static void Step(Coroutine co)
		{
			while (co.m_stack.Count > 0)
			{
				IEnumerator top = co.m_stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); co.m_done = true; return; }
				if (!more) { co.m_stack.Pop(); continue; }
				switch (top.Current)
				{
					case IEnumerator nested: co.m_stack.Push(nested); continue;
					case WaitForSeconds w: co.m_waitUntil = Time.time + w.m_seconds; return;
					// Any other yielded value, whether null or a Coroutine, resumes on the next
					// frame; Unity makes a yield return of a Coroutine wait until that coroutine
					// has finished.
					default: return;
				}
			}
			co.m_done = true;
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; } = 0.02f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; internal set; }
	}
}
