// Replacement for the BepInEx mod loader: the plug-in base class, its attributes, the paths, the
// main-thread queue and the chain loader that finds [BepInPlugin] classes and starts them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public Version Version { get; }
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = System.Version.Parse(Version);
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		[Flags]
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }
		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
		{
			this.DependencyGUID = DependencyGUID;
			this.Flags = Flags;
		}
	}

	public class PluginInfo
	{
		public BepInPlugin Metadata { get; internal set; }
		public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
		public BaseUnityPlugin Instance { get; internal set; }
		public string Location { get; internal set; }
		public PluginInfo(BepInPlugin metadata) => Metadata = metadata;
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public PluginInfo Info { get; }
		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }

		protected BaseUnityPlugin()
		{
			var metadata = GetType().GetCustomAttribute<BepInPlugin>()
				?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
			Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo(metadata);
			Info.Instance = this;
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
			Logger = Logging.Logger.CreateLogSource(metadata.Name);
		}
	}

	/// <summary>The loader's folders. The host may point BepInExRootPath elsewhere before loading.</summary>
	public static class Paths
	{
		private static string s_root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
		public static string BepInExRootPath
		{
			get => s_root;
			set => s_root = value;
		}
		public static string ConfigPath => Path.Combine(s_root, "config");
	}

	/// <summary>Runs the callbacks that other threads hand it on the main loop, once a frame.</summary>
	public static class ThreadingHelper
	{
		private sealed class MainThreadQueue : ISynchronizeInvoke
		{
			private readonly ConcurrentQueue<(Delegate method, object[] args)> m_queue = new();
			/// <summary>
			/// Always true in this stub, whatever thread asks; BepInEx answers true only when
			/// called off the main thread.
			/// </summary>
			public bool InvokeRequired => true;
			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				m_queue.Enqueue((method, args));
				// This stub returns null, not an IAsyncResult the caller can wait on, and
				// EndInvoke just returns null without waiting for or returning the queued call's
				// result, unlike BepInEx.
				return null;
			}
			public object EndInvoke(IAsyncResult result) => null;
			/// <summary>
			/// Runs the delegate at once on the calling thread in this stub; BepInEx moves a call
			/// made off the main thread onto the main thread and waits for it there.
			/// </summary>
			public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
			public void Drain()
			{
				while (m_queue.TryDequeue(out var call))
				{
					try { call.method.DynamicInvoke(call.args); }
					catch (TargetInvocationException e) { Logging.Logger.LogSource.LogError(e.InnerException); }
				}
			}
		}

		private static readonly MainThreadQueue s_queue = new();
		static ThreadingHelper() => Engine.OnFrame += s_queue.Drain;
		public static ISynchronizeInvoke SynchronizingObject => s_queue;
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		/// <summary>The plug-ins loaded, by GUID.</summary>
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
		public static GameObject ManagerObject { get; private set; }

		/// <summary>Finds the [BepInPlugin] classes of an assembly and starts them, dependencies first.</summary>
		public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
		{
			var infos = assembly.GetTypes()
				.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
				.Select(t => (type: t, info: new PluginInfo(t.GetCustomAttribute<BepInPlugin>())
				{
					Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
					Location = assembly.Location,
				}))
				.ToList();
			var loaded = new List<BaseUnityPlugin>();
			var pending = infos.ToList();
			while (pending.Count > 0)
			{
				var next = pending.FirstOrDefault(p => p.info.Dependencies.All(d => !pending.Any(o => o.info.Metadata.GUID == d.DependencyGUID)));
				if (next.type == null) next = pending[0];
				pending.Remove(next);
				var missing = next.info.Dependencies.FirstOrDefault(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
					&& !PluginInfos.ContainsKey(d.DependencyGUID));
				if (missing != null)
				{
					Logger.LogSource.LogError($"Could not load [{next.info.Metadata.Name}] because it is missing {missing.DependencyGUID}");
					continue;
				}
				PluginInfos[next.info.Metadata.GUID] = next.info;
				if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
				Logger.LogSource.LogInfo($"Loading [{next.info.Metadata.Name} {next.info.Metadata.Version}]");
				loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(next.type));
			}
			return loaded;
		}

		/// <summary>Destroys the plug-ins' object (their OnDestroy runs) and forgets them: the game closes.</summary>
		public static void Unload()
		{
			if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
			ManagerObject = null;
			PluginInfos.Clear();
		}
	}
}
