// Stand-in for Unity's assets: Sprite, Texture2D, Shader, Material, Renderer and AssetBundle.
// An asset bundle is a text file with one asset a line: its name, then its kind. The kind is
// "Sprite", "Texture2D", a ScriptableObject class (e.g. "SE_Stats"), or "GameObject" followed by
// its components; a component may set blank fields with "Type.m_field.m_sub=Value". A value
// "@Name" sets a field of a Unity-object type to the bundle's asset of that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Texture : Object
	{
		public int width { get; set; } = 1;
		public int height { get; set; } = 1;
	}

	public class Texture2D : Texture
	{
		public int mipmapCount { get; set; } = 1;
		/// <summary>The mip level the renderer draws (0 is full size).</summary>
		public int requestedMipmapLevel { get; set; }
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; internal set; }
		public static Sprite Create(Texture2D texture) => new() { texture = texture, name = texture?.name ?? "" };
	}

	public class Shader : Object
	{
		private static readonly Dictionary<string, Shader> s_loaded = new();
		/// <summary>Makes a shader known to Shader.Find, as the game's own shaders are once loaded.</summary>
		public static Shader Register(string name) => s_loaded.TryGetValue(name, out Shader s) ? s : s_loaded[name] = new Shader { name = name };
		public static Shader Find(string name) => s_loaded.TryGetValue(name, out Shader s) ? s : null;
	}

	public class Material : Object
	{
		public Shader shader { get; set; }
		public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
		public Material(Material source) { shader = source.shader; name = source.name; }
	}

	public class Renderer : Component
	{
		public bool enabled { get; set; } = true;
		public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
		public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
		public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
		public Material material { get => sharedMaterial; set => sharedMaterial = value; }
	}

	public class MeshRenderer : Renderer { }

	public class AssetBundle : Object
	{
		private readonly List<Object> m_assets = new();
		private static readonly List<AssetBundle> s_loaded = new();

		public static AssetBundle LoadFromFile(string path)
		{
			if (!File.Exists(path)) return null;
			var bundle = new AssetBundle { name = Path.GetFileName(path) };
			var links = new List<Action<AssetBundle>>();
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				bundle.m_assets.Add(MakeAsset(parts[0], parts[1], parts.Skip(2).ToArray(), links));
			}
			// Links are set once every asset is read, so an asset may name one further down.
			foreach (Action<AssetBundle> link in links) link(bundle);
			s_loaded.Add(bundle);
			return bundle;
		}

		public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded;

		private static Type FindType(string name)
			=> AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false) ?? a.GetType("UnityEngine." + name, false))
				.FirstOrDefault(t => t != null)
				?? throw new InvalidDataException($"Unknown asset kind '{name}'");

		private static Object MakeAsset(string name, string kind, string[] components, List<Action<AssetBundle>> links)
		{
			switch (kind)
			{
				case "Sprite":
					return new Sprite { name = name, texture = new Texture2D(64, 64) { name = name, mipmapCount = 7 } };
				case "Texture2D":
					return new Texture2D(1024, 1024) { name = name, mipmapCount = 11 };
				case "GameObject":
					var go = new GameObject(name, false);
					foreach (string spec in components)
					{
						string[] kv = spec.Split('=', 2);
						string[] path = kv[0].Split('.');
						Type type = FindType(path[0]);
						Component c = go.GetComponent(type) ?? go.AddComponent(type);
						if (type == typeof(MeshRenderer) && ((Renderer)c).sharedMaterials.Length == 0)
							((Renderer)c).sharedMaterials = new[] { new Material(new Shader { name = "Standard" }) { name = name + "_mat" } };
						if (kv.Length == 2) SetPath(c, path.Skip(1).ToArray(), kv[1], links);
					}
					return go;
				default:
					var so = ScriptableObject.CreateInstance(FindType(kind));
					so.name = name;
					return so;
			}
		}

		private static void SetPath(object target, string[] path, string value, List<Action<AssetBundle>> links)
		{
			for (int i = 0; i < path.Length; i++)
			{
				FieldInfo f = target.GetType().GetField(path[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (i == path.Length - 1 && value.StartsWith("@"))
				{
					object owner = target;
					links.Add(bundle => f.SetValue(owner, bundle.LoadAsset(value.Substring(1))));
				}
				else if (i == path.Length - 1)
				{
					object v = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, value) : Convert.ChangeType(value, f.FieldType, System.Globalization.CultureInfo.InvariantCulture);
					f.SetValue(target, v);
				}
				else target = f.GetValue(target);
			}
		}

		public T LoadAsset<T>(string name) where T : Object => m_assets.OfType<T>().FirstOrDefault(a => a.name == name);
		public Object LoadAsset(string name) => m_assets.FirstOrDefault(a => a.name == name);
		public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().ToArray();
		public Object[] LoadAllAssets() => m_assets.ToArray();
		public bool Contains(string name) => m_assets.Any(a => a.name == name);
		public void Unload(bool unloadAllLoadedObjects) => s_loaded.Remove(this);
	}
}
