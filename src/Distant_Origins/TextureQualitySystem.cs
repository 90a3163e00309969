using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Distant_Origins.Shared;

/// <summary>
/// The client's texture-quality preference for the textures of the mod's asset bundle.
/// Initialize binds the preference and notes the bundle; the items and pieces are made between
/// the two calls; Finish sets every texture of the bundle to the preferred mip level.
/// </summary>
public static class TextureQualitySystem
{
	/// <summary>Each step halves the texture size; the value is the mip level drawn.</summary>
	public enum TextureQuality
	{
		Full = 0,
		Half = 1,
		Quarter = 2,
		Eighth = 3
	}

	private static AssetBundle? _bundle;
	private static ManualLogSource? _logger;
	private static ConfigEntry<TextureQuality>? _quality;

	public static void Initialize(AssetBundle bundle, ConfigFile config, ManualLogSource logger)
	{
		_bundle = bundle;
		_logger = logger;
		// Bound directly, never synced: each client picks the quality its machine can draw.
		_quality = config.Bind("Client", "Texture Quality", TextureQuality.Full,
			"Size of this mod's textures: Full, Half, Quarter or Eighth. Lower saves video memory. Requires game restart.");
	}

	public static void Finish()
	{
		if (_bundle == null || _quality == null)
		{
			return;
		}

		var textures = _bundle.LoadAllAssets<Texture2D>()
			.Concat(_bundle.LoadAllAssets<Sprite>().Select(sprite => sprite.texture))
			.Where(texture => texture != null)
			.Distinct()
			.ToList();
		int level = (int)_quality.Value;
		foreach (Texture2D texture in textures)
		{
			// A texture with fewer mip levels than asked for is drawn at its smallest one.
			texture.requestedMipmapLevel = Mathf.Min(level, texture.mipmapCount - 1);
		}

		_logger?.LogInfo($"Texture quality {_quality.Value}: {textures.Count} textures set to mip level {level}.");
	}
}
