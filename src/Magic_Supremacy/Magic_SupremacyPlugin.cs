/*
 * Sets up the plugin when it loads: it binds its settings, registers the server-synced ones
 * through ServerSync, loads the magic_supremacy asset bundle and then declares the mod's effect
 * prefabs, items, drop tables, recipes and build pieces in one long Awake pass. Awake runs in a
 * fixed order. Flags read from the config are set before the first Item or BuildPiece is built,
 * texture-quality setup brackets all prefab work, and Harmony patches and the config file watcher
 * are attached last. After startup the watcher reloads the config whenever its file changes on
 * disk, and OnDestroy saves it. A tome test built on a fixed list of prefab names feeds an extra
 * equipment slot when the optional extended-inventory API is present.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ItemManager;
using Distant_Origins.Shared;
using JetBrains.Annotations;
using LocalizationManager;
using PieceManager;
using ServerSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Magic_Supremacy;

/// <summary>
/// BepInEx loads the plugin under ModGUID. The soft dependency only makes BepInEx load the
/// extended-inventory plugin first when it is installed, and still lets this one load when it is
/// absent, which is why Awake asks that API whether it is loaded instead of assuming it.
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
public class Magic_SupremacyPlugin : BaseUnityPlugin
{
	/// <summary>
	/// ModName feeds the GUID, the log source name and the ServerSync display name, so renaming it
	/// also renames the config file and leaves settings saved under the old name behind.
	/// </summary>
	internal const string ModName = "Magic_Supremacy";
	/// <summary>
	/// Serves as both the current and the minimum required ServerSync version below, so server and
	/// clients are held to this one string: a peer that reports a lower version fails the version
	/// check on connect.
	/// </summary>
	internal const string ModVersion = "3.1.7";
	internal const string Author = "Solrirex";
	/// <summary>
	/// One GUID keys three things: the plugin identity, the Harmony instance that owns the patches
	/// applied in Awake, and the ServerSync channel. All three change together if Author or ModName
	/// change.
	/// </summary>
	private const string ModGUID = Author + "." + ModName;
	/// <summary>
	/// BepInEx keeps a plugin's Config in a file named after its GUID with a .cfg extension under
	/// the config folder, so this name and the path below point at the same file that Config reads
	/// and writes.
	/// </summary>
	private static string ConfigFileName = ModGUID + ".cfg";
	/// <summary>
	/// ReadConfigValues checks this full path before it reloads, while the watcher itself is given
	/// only the folder and the bare file name.
	/// </summary>
	private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
	internal static string? ConnectionError = "";
	/// <summary>
	/// Null until Awake assigns the loaded bundle, so anything that reads it statically must run
	/// after that point of Awake.
	/// </summary>
	public static AssetBundle? MainAssetBundle;
	/// <summary>
	/// Filled once in Awake with every sprite in the bundle, keyed by the sprite's own name. The
	/// dictionary uses the default string comparer, so lookups are exact and case-sensitive.
	/// </summary>
	public static readonly Dictionary<string, Sprite> PinSprites = new();
	/// <summary>
	/// Static copy of the Enable Generated Configs entry, taken once in Awake. It does not follow
	/// later edits of the file, which matches the entry's own note that a restart is needed.
	/// </summary>
	internal static bool EnableGeneratedConfigs = false;
	/// <summary>
	/// Bound with Config.Bind directly rather than through config(), so this entry and the one
	/// below stay local to each machine and are never registered with ServerSync or covered by the
	/// lock.
	/// </summary>
	private ConfigEntry<Toggle> _enableGeneratedConfigs = null!;
	/// <summary>
	/// Read once in Awake to set RecipeResourceFallback.UseCustomResources before any recipe is
	/// declared. Like the entry above, later changes to it only take effect on the next start.
	/// </summary>
	private ConfigEntry<Toggle> _useCustomResources = null!;

	/// <summary>
	/// Created by the field initializer, so it exists before Awake runs, but it patches nothing
	/// until PatchAll near the end of Awake.
	/// </summary>
	private readonly Harmony _harmony = new(ModGUID);
	// Held so that the runtime does not collect the watcher, which would stop its events.
	private FileSystemWatcher? _configWatcher;

	/// <summary>
	/// Static, so it is created the first time the class is touched and static helpers such as the
	/// tome checks can log before any instance has run Awake.
	/// </summary>
	public static readonly ManualLogSource Magic_SupremacyLogger =
		BepInEx.Logging.Logger.CreateLogSource(ModName);

	/// <summary>
	/// Shared ServerSync channel for every entry created through config(). Because it is static,
	/// the inspiration and living-container systems receive this same instance in Awake.
	/// </summary>
	private static readonly ConfigSync ConfigSync = new(ModGUID)
	{ DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };
	/// <summary>
	/// Assigned in Awake. Its description states that when it is On, only server admins can change
	/// the synced configuration.
	/// </summary>
	private static ConfigEntry<Toggle>? _serverConfigLocked;

	private static ConfigEntry<Toggle>? _recipeIsActiveConfig;

	/// <summary>
	/// Used for on/off settings instead of bool. BepInEx saves enum values by name, so the file
	/// shows On or Off, and the code compares against Toggle.On explicitly.
	/// </summary>
	public enum Toggle
	{
		/// <summary>
		/// Off is 0, so default(Toggle) is Off and an uninitialised Toggle reads as disabled.
		/// </summary>
		On = 1,
		Off = 0
	}

	/// <summary>
	/// Unity calls this once when BepInEx creates the plugin. The steps depend on their order:
	/// flags taken from the config must be set before the first Item or BuildPiece is constructed,
	/// TextureQualitySystem.Initialize and Finish enclose every RegisterPrefab call and content
	/// declaration, and the Harmony patches and file watcher are attached only after all content
	/// exists. Nothing here catches exceptions, so a throw anywhere skips the remaining content,
	/// the patches and the watcher.
	/// </summary>
	public void Awake()
	{
		// Loads translations first, ahead of the config entries and item declarations that follow.
		Localizer.Load();
		// Goes through config(), so the lock entry is itself synced and its description gains the
		// [Synced with Server] suffix.
		_serverConfigLocked = config("General", "Lock Configuration", Toggle.On,
			"If on, the configuration is locked and can be changed by server admins only.");
		// Registers the entry above with ServerSync as the entry that locks the configuration. It
		// is added here, before any content or helper system is set up.
		ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

		// Defaults to Off. Only the value present at startup counts: it is copied into
		// EnableGeneratedConfigs and, through that, into the Item and BuildPiece switches further
		// down.
		_enableGeneratedConfigs = Config.Bind("General", "Enable Generated Configs", Toggle.Off,
			"Enables generated configuration entries for items and build pieces. " +
			"Disabled by default to reduce game startup time and simplify updates. " +
			"Enable if you want to customize item or build piece settings. Requires game restart.");

		// Defaults to On. The value is handed to RecipeResourceFallback once, before the first
		// recipe below is declared.
		_useCustomResources = Config.Bind("General", "Use Custom Resources", Toggle.On,
			"Use custom crafting resources when their corresponding mods are installed. " +
			"When disabled, all supported custom resources are replaced with vanilla alternatives in this mod's recipes. " +
			"Requires game restart.");

		// Assigned before any Item or BuildPiece exists, so every recipe in this method is
		// declared after the choice is made. A later reload of the file updates the entry but not
		// this static.
		RecipeResourceFallback.UseCustomResources = _useCustomResources.Value == Toggle.On;
		// Only Toggle.On turns generated configs on; any other value counts as off.
		EnableGeneratedConfigs = _enableGeneratedConfigs.Value == Toggle.On;

		// The delegate given to the disable system creates each group entry through config() with
		// synchronizedSetting forced to true. Every entry it creates is therefore server-synced
		// and marked [Synced with Server], whatever the group would otherwise prefer.
		ContentDisableSystem.RegisterGroups(
			(section, name, defaultValue, description) =>
				config(section, name, defaultValue, description, synchronizedSetting: true));

		// The bundle name matches the first argument of every Item and BuildPiece constructor
		// below. The returned bundle is reused for texture quality, the sprite scan, the
		// inspiration system and every RegisterPrefab call.
		AssetBundle assets = PrefabManager.RegisterAssetBundle("magic_supremacy");

		// Initialize texture quality loading system and client preference.
		TextureQualitySystem.Initialize(assets, Config, Magic_SupremacyLogger);

		// Assigned only after TextureQualitySystem.Initialize has seen the bundle, and before the
		// inspiration system, which receives this field.
		MainAssetBundle = assets;

		// Initialize inspiration gain system
		InspirationSystem.Initialize(Config, MainAssetBundle, ConfigSync);

		// Initialize inspiration UI overlay
		InspirationSystemUI.Initialize();

		// LoadAllAssets loads every Sprite in the bundle in one call. Since this runs in Awake,
		// the cost is paid at game start.
		foreach (Sprite sprite in assets.LoadAllAssets<Sprite>())
		{
			// Uses indexer assignment rather than Add, so two sprites that share a name do not
			// throw; the one loaded later wins.
			PinSprites[sprite.name] = sprite;
		}

		// Initialize living container config
		LivingContainerConfig.Init(Config, ConfigSync);

		// Must be set before the first Item and BuildPiece are constructed below, because each one
		// checks this flag when it sets up its generated config entries.
		Item.ConfigurationEnabled = EnableGeneratedConfigs;
		BuildPiece.ConfigurationEnabled = EnableGeneratedConfigs;

		// Initialize custom equipment slot
		CustomSlotSystem.Initialize();

		// Register VFX prefabs from asset bundle
		PrefabManager.RegisterPrefab(assets, "fx_block_camshake_MS_DO");
		// Each RegisterPrefab call names an asset inside the same bundle. The string is the only
		// link between this code and the asset, so it must match the prefab's name exactly.
		PrefabManager.RegisterPrefab(assets, "fx_crystal_destruction_MS_DO");
		PrefabManager.RegisterPrefab(assets, "fx_FeastSmall_MS_DO");
		PrefabManager.RegisterPrefab(assets, "fx_hit_camshake_MS_DO");
		PrefabManager.RegisterPrefab(assets, "fx_swing_camshake_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_arrow_hit_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_axe_hit_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_bomb_throw_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_bow_draw_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_build_hammer_metal_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_build_hammer_stone_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_build_hammer_wood_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_dverger_ball_start_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_dverger_heal_finish_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_dverger_heal_start_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_eat_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_icestaff_start_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_metal_blocked_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_metal_blocked_overlay_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_rock_destroyed_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_rock_hit_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_tree_hit_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_unarmed_hit_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_wood_blocked_MS_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_wood_destroyed_MS_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_blocked_MS_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_clubhit_MS_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_ExtensionConnection_MS_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_lightningstaff_fire_MS_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_Place_wood_pole_MS_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_SawDust_MS_DO");

		// From here on the names end in _DO only, where the group above used _MS_DO. Each string
		// is taken as written, so the suffixes cannot be changed here without renaming the assets
		// too.
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_trinket_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_firecaller_staff_shard_fire_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_Potion_eitr_minor_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_riko_close_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_riko_open_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_riko_speak_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_totemcaller_staff_buff_wave_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_inspiration_gain_DO");
		PrefabManager.RegisterPrefab(assets, "fx_inspiration_trinket_DO");
		PrefabManager.RegisterPrefab(assets, "fx_eat_pink_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_potion_eitr_consume_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_cookie_riko_consume_DO");
		// Spirit chest sounds
		PrefabManager.RegisterPrefab(assets, "sfx_chest_spirit_open_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_chest_spirit_close_DO");

		// Base set effects
		PrefabManager.RegisterPrefab(assets, "aura_totemcaller_set_DO");
		// From here the registrations are grouped by armour set. Each group opens with the set's
		// aura prefab and then lists its attack projectiles, area effects, hit effects and sounds.
		PrefabManager.RegisterPrefab(assets, "aoe_totemcaller_shield_break_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_totemcaller_staff_buff_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_totemcaller_staff_buff_head_DO");
		PrefabManager.RegisterPrefab(assets, "fx_totemcaller_staff_buff_start_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_totemcaller_staff_buff_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_totemcaller_staff_pull_DO");
		PrefabManager.RegisterPrefab(assets, "fx_totemcaller_staff_pull_start_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_totemcaller_staff_pull_wave_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_totemcaller_staff_pull_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_totemcaller_boomerang_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_totemcaller_boomerang_hit_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_totemcaller_boomerang_fire_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_totemcaller_staff_boomerang_orbit_empty_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_totemcaller_staff_boomerang_orbit_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_totemcaller_staff_boomerang_orbit_start_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_totemcaller_staff_boomerang_orbit_hit_DO");

		// Mushroomcaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_mushroomcaller_set_DO");
		// The trap and light attacks each register a projectile, an aoe and an fx land prefab
		// under one name stem, the same triple used by the stormcaller trap and lightcaller light
		// stems below.
		PrefabManager.RegisterPrefab(assets, "projectile_mushroomcaller_set_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_mushroomcaller_set_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_mushroomcaller_staff_fire_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_mushroomcaller_staff_trap_DO");
		PrefabManager.RegisterPrefab(assets, "fx_mushroomcaller_staff_trap_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_mushroomcaller_staff_trap_DO");
		PrefabManager.RegisterPrefab(assets, "fx_mushroomcaller_staff_trap_land_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_mushroomcaller_staff_light_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_mushroomcaller_staff_light_DO");
		PrefabManager.RegisterPrefab(assets, "fx_mushroomcaller_staff_light_land_DO");

		// Deathcaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_deathcaller_set_DO");
		// The death_ prefabs in this group have counterparts in the bloodcaller group: an aoe and
		// a head vfx each, registered the same way.
		PrefabManager.RegisterPrefab(assets, "aoe_deathcaller_death_poison_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_deathcaller_death_trigger_head_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_deathcaller_staff_blaster_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_deathcaller_staff_blaster_DO");
		PrefabManager.RegisterPrefab(assets, "fx_deathcaller_staff_blaster_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_deathcaller_staff_shotgun_DO");
		PrefabManager.RegisterPrefab(assets, "fx_deathcaller_staff_shotgun_fire_DO");
		PrefabManager.RegisterPrefab(assets, "fx_deathcaller_debuff_poison_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_deathcaller_staff_shotgun_DO");

		// Frostcaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_frostcaller_set_DO");
		// Frost is the largest set group here, with twenty-two prefabs covering the shotgun, its
		// rain variant, the crystal and the bow.
		PrefabManager.RegisterPrefab(assets, "fx_frostcaller_aura_slow_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_frostcaller_staff_shotgun_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_frostcaller_staff_shotgun_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_ice_shotgun_fire");
		PrefabManager.RegisterPrefab(assets, "fx_frostcaller_staff_shard_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_frostcaller_staff_shotgun_rain_empty_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_frostcaller_staff_shotgun_rain_DO");
		PrefabManager.RegisterPrefab(assets, "spawner_frostcaller_staff_shotgun_rain_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_frostcaller_staff_shotgun_rain_1_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_frostcaller_staff_shotgun_rain_2_DO");
		PrefabManager.RegisterPrefab(assets, "fx_frostcaller_staff_shotgun_rain_start_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_frostcaller_crystal_hit_DO");
		PrefabManager.RegisterPrefab(assets, "fx_frostcaller_crystal_destruction_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_frostcaller_bow_equip_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_frostcaller_staff_bow_DO");
		PrefabManager.RegisterPrefab(assets, "fx_frostcaller_bow_shot_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_frostcaller_bow_draw_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_frostcaller_staff_bow_trap_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_frostcaller_staff_bow_trap_DO");
		PrefabManager.RegisterPrefab(assets, "fx_frostcaller_staff_bow_trap_hit_DO");
		PrefabManager.RegisterPrefab(assets, "fx_frostcaller_staff_bow_trap_land_DO");

		// Stonecaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_stonecaller_set_DO");
		// The wall and burst attacks each get a separate hit vfx and hit sfx prefab, registered as
		// pairs.
		PrefabManager.RegisterPrefab(assets, "fx_stonecaller_shield_break_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_stonecaller_shield_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_stonecaller_staff_burst_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stonecaller_staff_burst_fire_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_stonecaller_staff_burst_hit_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_stonecaller_staff_burst_hit_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stonecaller_staff_wall_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_stonecaller_staff_wall_hit_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_stonecaller_staff_wall_hit_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_stonecaller_wall_hit_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_stonecaller_wall_destroyed_DO");

		// Firecaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_firecaller_set_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_firecaller_shield_break_DO");
		// Orbit effects come as a pair here, an _orbit_empty_DO prefab beside an _orbit_DO prefab,
		// as they do in the totemcaller boomerang and stormcaller shocker groups.
		PrefabManager.RegisterPrefab(assets, "aoe_firecaller_staff_ring_orbit_empty_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_firecaller_staff_ring_orbit_DO");
		PrefabManager.RegisterPrefab(assets, "fx_firecaller_staff_ring_orbit_start_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_firecaller_staff_orbit_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_firecallercaller_staff_ring_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_firecaller_staff_ring_launch_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_firecaller_staff_blaster_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_firecaller_staff_blaster_shot_DO");
		PrefabManager.RegisterPrefab(assets, "fx_firecallercaller_staff_blaster_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_firecaller_staff_thrower_DO");
		PrefabManager.RegisterPrefab(assets, "fx_firecaller_staff_thrower_DO");

		// Windcaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_windcaller_set_DO");
		// The windcaller shield registers five prefabs for one effect: start, sphere, hit, break
		// sound and aoe.
		PrefabManager.RegisterPrefab(assets, "fx_windcaller_jump_start_DO");
		PrefabManager.RegisterPrefab(assets, "fx_windcaller_staff_petal_start_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_windcaller_staff_petal_back_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_windcaller_staff_petal_DO");
		PrefabManager.RegisterPrefab(assets, "fx_windcaller_staff_shield_start_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_windcaller_staff_shield_sphere_DO");
		PrefabManager.RegisterPrefab(assets, "fx_windcaller_staff_shield_hit_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_windcaller_staff_shield_break_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_windcaller_staff_shield_DO");

		// Lightcaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_lightcaller_set_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_lightcaller_staff_heal_DO");
		PrefabManager.RegisterPrefab(assets, "fx_lightcaller_staff_heal_start_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_lightcaller_staff_heal_swirl_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_lightcaller_staff_sigil_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_lightcaller_staff_sigil_DO");
		PrefabManager.RegisterPrefab(assets, "fx_lightcaller_staff_sigil_hit_DO");
		PrefabManager.RegisterPrefab(assets, "fx_lightcaller_staff_sigil_land_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_lightcaller_staff_sphere_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_lightcaller_staff_sphere_fire_DO");
		PrefabManager.RegisterPrefab(assets, "fx_lightcaller_staff_sphere_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_lightcaller_staff_light_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_lightcaller_staff_light_DO");
		PrefabManager.RegisterPrefab(assets, "fx_lightcaller_staff_light_land_DO");

		// Stormcaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_stormcaller_set_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stormcaller_jump_horizontal_attach_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_stormcaller_staff_shock_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stormcaller_staff_shock_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_stormcaller_staff_shocker_orbit_empty_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_stormcaller_staff_shocker_orbit_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stormcaller_staff_shocker_orbit_start_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_stormcaller_staff_sphere_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_stormcaller_staff_sphere_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stormcaller_staff_sphere_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_stormcaller_staff_sphere_trap_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_stormcaller_staff_sphere_trap_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stormcaller_staff_sphere_trap_hit_DO");
		PrefabManager.RegisterPrefab(assets, "fx_stormcaller_staff_sphere_trap_land_DO");

		// Bloodcaller set effects
		PrefabManager.RegisterPrefab(assets, "aura_bloodcaller_set_DO");
		// Mirrors the deathcaller death_ prefabs, with a heal aoe, a trigger head vfx and an fx
		// prefab.
		PrefabManager.RegisterPrefab(assets, "aoe_bloodcaller_death_heal_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_bloodcaller_death_trigger_head_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_death_heal_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_bloodcaller_staff_debuff_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_bloodcaller_staff_debuff_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_staff_debuff_start_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_bloodcaller_staff_debuff_head_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_staff_debuff_hit_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_bloodcaller_staff_heal_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_bloodcaller_staff_heal_start_DO");
		PrefabManager.RegisterPrefab(assets, "sfx_bloodcaller_staff_heal_burst_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_staff_heal_hit_DO");
		PrefabManager.RegisterPrefab(assets, "aoe_bloodcaller_staff_heal_buff_empty_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_staff_heal_buff_start_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_staff_heal_buff_DO");
		PrefabManager.RegisterPrefab(assets, "projectile_bloodcaller_staff_shotgun_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_staff_shotgun_fire_DO");
		PrefabManager.RegisterPrefab(assets, "fx_bloodcaller_staff_shotgun_hit_DO");
		PrefabManager.RegisterPrefab(assets, "vfx_bloodcaller_trinket_shield_sphere_DO");

		// Armor: CraftableTrinkets
		var armorInspirationTrinketBlackforest_DO = new Item("magic_supremacy", "ArmorInspirationTrinketBlackforest_DO");
		// Crafting.Add names the station and its minimum level. The first inspiration trinket
		// needs MagicWeaver_DO at level 4, the same level as the three tiers after it.
		armorInspirationTrinketBlackforest_DO.Crafting.Add("MagicWeaver_DO", 4);
		// RequiredItems takes ingredient prefab names as strings with amounts, so vanilla items
		// and this mod's own items are listed side by side in the same way.
		armorInspirationTrinketBlackforest_DO.RequiredItems.Add("Ruby", 1);
		armorInspirationTrinketBlackforest_DO.RequiredItems.Add("Bronze", 6);
		armorInspirationTrinketBlackforest_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorInspirationTrinketBlackforest_DO.RequiredItems.Add("GreydwarfEye", 10);
		armorInspirationTrinketBlackforest_DO.CraftAmount = 1;
		// Every Item and BuildPiece block in this method ends by queuing its prefab with
		// MaterialReplacer using UseUnityShader. A new block that skips this call leaves its
		// prefab out of that swap.
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorInspirationTrinketBlackforest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The tiers chain: each later inspiration trinket consumes one trinket of the tier before
		// it. Swamp needs a Blackforest trinket, Mountain needs Swamp, and so on up to Ashlands,
		// so renaming one tier's prefab breaks the next tier's recipe.
		var armorInspirationTrinketSwamp_DO = new Item("magic_supremacy", "ArmorInspirationTrinketSwamp_DO");
		armorInspirationTrinketSwamp_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorInspirationTrinketSwamp_DO.RequiredItems.Add("ArmorInspirationTrinketBlackforest_DO", 1);
		armorInspirationTrinketSwamp_DO.RequiredItems.Add("Iron", 6);
		armorInspirationTrinketSwamp_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorInspirationTrinketSwamp_DO.RequiredItems.Add("Guck", 10);
		armorInspirationTrinketSwamp_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorInspirationTrinketSwamp_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorInspirationTrinketMountain_DO = new Item("magic_supremacy", "ArmorInspirationTrinketMountain_DO");
		armorInspirationTrinketMountain_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorInspirationTrinketMountain_DO.RequiredItems.Add("ArmorInspirationTrinketSwamp_DO", 1);
		armorInspirationTrinketMountain_DO.RequiredItems.Add("Silver", 6);
		armorInspirationTrinketMountain_DO.RequiredItems.Add("DimEitr_DO", 8);
		armorInspirationTrinketMountain_DO.RequiredItems.Add("FreezeGland", 8);
		armorInspirationTrinketMountain_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorInspirationTrinketMountain_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Dim eitr per tier rises by two: 4, 6, 8 and 10 from Blackforest to Plains. One
		// DimEitr_DO craft yields two, so the Plains tier alone takes five of those crafts and the
		// four tiers together take fourteen.
		var armorInspirationTrinketPlains_DO = new Item("magic_supremacy", "ArmorInspirationTrinketPlains_DO");
		armorInspirationTrinketPlains_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorInspirationTrinketPlains_DO.RequiredItems.Add("ArmorInspirationTrinketMountain_DO", 1);
		armorInspirationTrinketPlains_DO.RequiredItems.Add("BlackMetal", 6);
		armorInspirationTrinketPlains_DO.RequiredItems.Add("DimEitr_DO", 10);
		armorInspirationTrinketPlains_DO.RequiredItems.Add("DragonTear", 2);
		armorInspirationTrinketPlains_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorInspirationTrinketPlains_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// From this tier the weaver level climbs, to 5 here and 6 for Ashlands, and the dim eitr
		// ingredient gives way to other materials.
		var armorInspirationTrinketMistlands_DO = new Item("magic_supremacy", "ArmorInspirationTrinketMistlands_DO");
		armorInspirationTrinketMistlands_DO.Crafting.Add("MagicWeaver_DO", 5);
		armorInspirationTrinketMistlands_DO.RequiredItems.Add("ArmorInspirationTrinketPlains_DO", 1);
		// Coins 600 is the largest ingredient amount in any recipe in this method, and this tier
		// uses vanilla Eitr in place of dim eitr.
		armorInspirationTrinketMistlands_DO.RequiredItems.Add("Coins", 600);
		armorInspirationTrinketMistlands_DO.RequiredItems.Add("Eitr", 10);
		armorInspirationTrinketMistlands_DO.RequiredItems.Add("Wisp", 4);
		armorInspirationTrinketMistlands_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorInspirationTrinketMistlands_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The last tier needs one GemstoneBlue and one GemstoneGreen along with the Mistlands
		// trinket, at weaver level 6.
		var armorInspirationTrinketAshlands_DO = new Item("magic_supremacy", "ArmorInspirationTrinketAshlands_DO");
		armorInspirationTrinketAshlands_DO.Crafting.Add("MagicWeaver_DO", 6);
		armorInspirationTrinketAshlands_DO.RequiredItems.Add("ArmorInspirationTrinketMistlands_DO", 1);
		armorInspirationTrinketAshlands_DO.RequiredItems.Add("FlametalNew", 6);
		armorInspirationTrinketAshlands_DO.RequiredItems.Add("GemstoneBlue", 1);
		armorInspirationTrinketAshlands_DO.RequiredItems.Add("GemstoneGreen", 1);
		armorInspirationTrinketAshlands_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorInspirationTrinketAshlands_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The six encounter creatures and their disappear effect are only registered as prefabs;
		// this method sets no drops or spawns for them.
		PrefabManager.RegisterPrefab(assets, "EncounterCreatureRikoBlackforest_DO");
		PrefabManager.RegisterPrefab(assets, "EncounterCreatureRikoSwamp_DO");
		PrefabManager.RegisterPrefab(assets, "EncounterCreatureRikoMountain_DO");
		PrefabManager.RegisterPrefab(assets, "EncounterCreatureRikoPlains_DO");
		PrefabManager.RegisterPrefab(assets, "EncounterCreatureRikoMistlands_DO");
		PrefabManager.RegisterPrefab(assets, "EncounterCreatureRikoAshlands_DO");
		PrefabManager.RegisterPrefab(assets, "fx_riko_disappear_DO");

		// These six biome cookies get no recipe, drops or trade here. Each Item is built inline
		// only so its prefab can be queued for the shader swap, and the two combined cookies below
		// use them as ingredients.
		MaterialReplacer.RegisterGameObjectForShaderSwap(
			new Item("magic_supremacy", "FoodEitrBlackforestCookieRiko_DO").Prefab,
			MaterialReplacer.ShaderType.UseUnityShader);
		MaterialReplacer.RegisterGameObjectForShaderSwap(
			new Item("magic_supremacy", "FoodEitrSwampCookieRiko_DO").Prefab,
			MaterialReplacer.ShaderType.UseUnityShader);
		MaterialReplacer.RegisterGameObjectForShaderSwap(
			new Item("magic_supremacy", "FoodEitrMountainCookieRiko_DO").Prefab,
			MaterialReplacer.ShaderType.UseUnityShader);
		MaterialReplacer.RegisterGameObjectForShaderSwap(
			new Item("magic_supremacy", "FoodEitrPlainsCookieRiko_DO").Prefab,
			MaterialReplacer.ShaderType.UseUnityShader);
		MaterialReplacer.RegisterGameObjectForShaderSwap(
			new Item("magic_supremacy", "FoodEitrMistlandsCookieRiko_DO").Prefab,
			MaterialReplacer.ShaderType.UseUnityShader);
		MaterialReplacer.RegisterGameObjectForShaderSwap(
			new Item("magic_supremacy", "FoodEitrAshlandsCookieRiko_DO").Prefab,
			MaterialReplacer.ShaderType.UseUnityShader);

		// The Moon cookie takes one each of the Blackforest, Swamp and Mountain cookies, and the
		// Sun cookie one each of the Plains, Mistlands and Ashlands ones, both at
		// EssenceCauldron_DO level 1.
		var foodEitrMoonCookieRiko_DO = new Item("magic_supremacy", "FoodEitrMoonCookieRiko_DO");
		foodEitrMoonCookieRiko_DO.Crafting.Add("EssenceCauldron_DO", 1);
		// These names must match the cookie prefabs registered just above. Each is consumed once,
		// so one Moon cookie costs three biome cookies.
		foodEitrMoonCookieRiko_DO.RequiredItems.Add("FoodEitrBlackforestCookieRiko_DO", 1);
		foodEitrMoonCookieRiko_DO.RequiredItems.Add("FoodEitrSwampCookieRiko_DO", 1);
		foodEitrMoonCookieRiko_DO.RequiredItems.Add("FoodEitrMountainCookieRiko_DO", 1);
		foodEitrMoonCookieRiko_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrMoonCookieRiko_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrSunCookieRiko_DO = new Item("magic_supremacy", "FoodEitrSunCookieRiko_DO");
		foodEitrSunCookieRiko_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrSunCookieRiko_DO.RequiredItems.Add("FoodEitrPlainsCookieRiko_DO", 1);
		foodEitrSunCookieRiko_DO.RequiredItems.Add("FoodEitrMistlandsCookieRiko_DO", 1);
		foodEitrSunCookieRiko_DO.RequiredItems.Add("FoodEitrAshlandsCookieRiko_DO", 1);
		foodEitrSunCookieRiko_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrSunCookieRiko_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// BuildPiece ingredients take a third argument, the recover flag, and it is true for every
		// ingredient of every piece here, so deconstructing a piece refunds what was spent on it.
		var magicWeaver_DO = new BuildPiece("magic_supremacy", "MagicWeaver_DO");
		magicWeaver_DO.RequiredItems.Add("Bronze", 4, true);
		// CrystalRoseheart_DO and DimEitrRemnant_DO are this mod's own items. Both are declared
		// further down in Awake and are named here only as strings.
		magicWeaver_DO.RequiredItems.Add("CrystalRoseheart_DO", 1, true);
		magicWeaver_DO.RequiredItems.Add("DimEitrRemnant_DO", 1, true);
		magicWeaver_DO.RequiredItems.Add("Dandelion", 10, true);
		// All pieces in this method share the Distant Origins build category.
		magicWeaver_DO.Category.Set("Distant Origins");
		// The weaver is the only piece here given a crafting table, the vanilla Forge. The
		// cauldron and the three weaver extensions set none in this method.
		magicWeaver_DO.Crafting.Set(PieceManager.CraftingTable.Forge);
		MaterialReplacer.RegisterGameObjectForShaderSwap(magicWeaver_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The cauldron is the station for every food, potion and combined cookie recipe below, all
		// at level 1.
		var essenceCauldron_DO = new BuildPiece("magic_supremacy", "EssenceCauldron_DO");
		essenceCauldron_DO.RequiredItems.Add("Bronze", 5, true);
		essenceCauldron_DO.RequiredItems.Add("SpoonMouse_DO", 1, true);
		essenceCauldron_DO.RequiredItems.Add("Ruby", 2, true);
		essenceCauldron_DO.RequiredItems.Add("DimEitr_DO", 2, true);
		essenceCauldron_DO.Category.Set("Distant Origins");
		MaterialReplacer.RegisterGameObjectForShaderSwap(essenceCauldron_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Later recipes ask MagicWeaver_DO for levels up to 7. These three pieces are declared
		// with ingredients and a category only.
		var magicWeaverExt1_DO = new BuildPiece("magic_supremacy", "MagicWeaverExt1_DO");
		magicWeaverExt1_DO.RequiredItems.Add("YggdrasilWood", 10, true);
		magicWeaverExt1_DO.RequiredItems.Add("LinenThread", 8, true);
		magicWeaverExt1_DO.RequiredItems.Add("PageArcane_DO", 6, true);
		magicWeaverExt1_DO.RequiredItems.Add("PotionEitrPlains_DO", 4, true);
		magicWeaverExt1_DO.Category.Set("Distant Origins");
		MaterialReplacer.RegisterGameObjectForShaderSwap(magicWeaverExt1_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Each extension draws on its own material set: YggdrasilWood and PotionEitrPlains_DO for
		// the first, Grausten, MoltenCore and Ectoplasm for this one, and Frostwood, Ice and
		// FrostCore for the third.
		var magicWeaverExt2_DO = new BuildPiece("magic_supremacy", "MagicWeaverExt2_DO");
		magicWeaverExt2_DO.RequiredItems.Add("Grausten", 60, true);
		magicWeaverExt2_DO.RequiredItems.Add("FlametalNew", 6, true);
		magicWeaverExt2_DO.RequiredItems.Add("MoltenCore", 1, true);
		magicWeaverExt2_DO.RequiredItems.Add("Ectoplasm", 3, true);
		magicWeaverExt2_DO.Category.Set("Distant Origins");
		MaterialReplacer.RegisterGameObjectForShaderSwap(magicWeaverExt2_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var magicWeaverExt3_DO = new BuildPiece("magic_supremacy", "MagicWeaverExt3_DO");
		magicWeaverExt3_DO.RequiredItems.Add("Gold", 5, true);
		magicWeaverExt3_DO.RequiredItems.Add("Frostwood", 6, true);
		magicWeaverExt3_DO.RequiredItems.Add("Ice", 5, true);
		magicWeaverExt3_DO.RequiredItems.Add("FrostCore", 4, true);
		magicWeaverExt3_DO.Category.Set("Distant Origins");
		MaterialReplacer.RegisterGameObjectForShaderSwap(magicWeaverExt3_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var spiritTotem_DO = new Item("magic_supremacy", "SpiritTotem_DO");
		// DropsFrom.Add takes the creature prefab name, a drop chance from 0 to 1, and a minimum
		// and maximum amount. Greydwarf at 0.07f drops one or two totems in about 7 of 100 kills,
		// while Eikthyr and gd_king, at chance 1f, drop 3 to 6.
		spiritTotem_DO.DropsFrom.Add("Neck", 0.05f, 1, 1);
		spiritTotem_DO.DropsFrom.Add("Boar", 0.05f, 1, 1);
		spiritTotem_DO.DropsFrom.Add("Deer", 0.05f, 1, 2);
		spiritTotem_DO.DropsFrom.Add("Greyling", 0.05f, 1, 1);
		// Across this table the bosses have chance 1f and the larger amounts, while the regular
		// creatures range from 0.05f to 0.4f with at most three.
		spiritTotem_DO.DropsFrom.Add("Eikthyr", 1f, 3, 6);
		spiritTotem_DO.DropsFrom.Add("Greydwarf", 0.07f, 1, 2);
		spiritTotem_DO.DropsFrom.Add("Greydwarf_Elite", 0.18f, 1, 3);
		spiritTotem_DO.DropsFrom.Add("Greydwarf_Shaman", 0.18f, 1, 3);
		spiritTotem_DO.DropsFrom.Add("Troll", 0.4f, 1, 3);
		spiritTotem_DO.DropsFrom.Add("gd_king", 1f, 3, 6);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritTotem_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// This table matches SpiritTotem_DO's creature for creature, but it is a separate copy, so
		// changing one does not change the other.
		var spiritMushroom_DO = new Item("magic_supremacy", "SpiritMushroom_DO");
		spiritMushroom_DO.DropsFrom.Add("Neck", 0.05f, 1, 1);
		spiritMushroom_DO.DropsFrom.Add("Boar", 0.05f, 1, 1);
		spiritMushroom_DO.DropsFrom.Add("Deer", 0.05f, 1, 2);
		spiritMushroom_DO.DropsFrom.Add("Greyling", 0.05f, 1, 1);
		spiritMushroom_DO.DropsFrom.Add("Eikthyr", 1f, 3, 6);
		spiritMushroom_DO.DropsFrom.Add("Greydwarf", 0.07f, 1, 2);
		spiritMushroom_DO.DropsFrom.Add("Greydwarf_Elite", 0.18f, 1, 3);
		spiritMushroom_DO.DropsFrom.Add("Greydwarf_Shaman", 0.18f, 1, 3);
		spiritMushroom_DO.DropsFrom.Add("Troll", 0.4f, 1, 3);
		spiritMushroom_DO.DropsFrom.Add("gd_king", 1f, 3, 6);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritMushroom_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The swamp spirit table has nine entries, with Bonemass as its only full-chance entry at
		// 3 to 8 and Abomination next at 0.4f with 2 to 5.
		var spiritDeath_DO = new Item("magic_supremacy", "SpiritDeath_DO");
		spiritDeath_DO.DropsFrom.Add("Draugr", 0.05f, 1, 2);
		spiritDeath_DO.DropsFrom.Add("Draugr_Ranged", 0.05f, 1, 2);
		spiritDeath_DO.DropsFrom.Add("Draugr_Elite", 0.12f, 2, 3);
		spiritDeath_DO.DropsFrom.Add("Blob", 0.07f, 1, 1);
		spiritDeath_DO.DropsFrom.Add("BlobElite", 0.18f, 1, 2);
		spiritDeath_DO.DropsFrom.Add("Leech", 0.05f, 1, 1);
		spiritDeath_DO.DropsFrom.Add("Wraith", 0.16f, 1, 3);
		spiritDeath_DO.DropsFrom.Add("Abomination", 0.4f, 2, 5);
		spiritDeath_DO.DropsFrom.Add("Bonemass", 1f, 3, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritDeath_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Chances in this table run from Bat at 0.04f through Wolf 0.08f, Fenring 0.21f and
		// StoneGolem 0.4f, up to Dragon at 1.0f with 3 to 8. Every spirit table in this method has
		// at least one entry at full chance.
		var spiritFrost_DO = new Item("magic_supremacy", "SpiritFrost_DO");
		spiritFrost_DO.DropsFrom.Add("Bat", 0.04f, 1, 1);
		spiritFrost_DO.DropsFrom.Add("Wolf", 0.08f, 1, 2);
		spiritFrost_DO.DropsFrom.Add("Hatchling", 0.12f, 1, 2);
		spiritFrost_DO.DropsFrom.Add("Fenring", 0.21f, 1, 3);
		spiritFrost_DO.DropsFrom.Add("Fenring_Cultist", 0.24f, 1, 3);
		spiritFrost_DO.DropsFrom.Add("Ulv", 0.24f, 1, 3);
		spiritFrost_DO.DropsFrom.Add("StoneGolem", 0.4f, 2, 5);
		spiritFrost_DO.DropsFrom.Add("Dragon", 1.0f, 3, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritFrost_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// These eight entries are repeated line for line for SpiritStone_DO below. GoblinBrute and
		// GoblinShaman are the only regular creatures here with a minimum of two.
		var spiritFire_DO = new Item("magic_supremacy", "SpiritFire_DO");
		spiritFire_DO.DropsFrom.Add("Lox", 0.18f, 1, 2);
		spiritFire_DO.DropsFrom.Add("Deathsquito", 0.05f, 1, 2);
		spiritFire_DO.DropsFrom.Add("Goblin", 0.09f, 1, 2);
		spiritFire_DO.DropsFrom.Add("GoblinArcher", 0.09f, 1, 2);
		spiritFire_DO.DropsFrom.Add("GoblinBrute", 0.24f, 2, 3);
		spiritFire_DO.DropsFrom.Add("GoblinShaman", 0.18f, 2, 3);
		spiritFire_DO.DropsFrom.Add("BlobTar", 0.14f, 1, 3);
		spiritFire_DO.DropsFrom.Add("GoblinKing", 1.0f, 3, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritFire_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var spiritStone_DO = new Item("magic_supremacy", "SpiritStone_DO");
		spiritStone_DO.DropsFrom.Add("Lox", 0.18f, 1, 2);
		spiritStone_DO.DropsFrom.Add("Deathsquito", 0.05f, 1, 2);
		spiritStone_DO.DropsFrom.Add("Goblin", 0.09f, 1, 2);
		spiritStone_DO.DropsFrom.Add("GoblinArcher", 0.09f, 1, 2);
		spiritStone_DO.DropsFrom.Add("GoblinBrute", 0.24f, 2, 3);
		spiritStone_DO.DropsFrom.Add("GoblinShaman", 0.18f, 2, 3);
		spiritStone_DO.DropsFrom.Add("BlobTar", 0.14f, 1, 3);
		spiritStone_DO.DropsFrom.Add("GoblinKing", 1.0f, 3, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritStone_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Seven creatures plus SeekerQueen at 1.0f with 4 to 8. The same table is repeated for
		// SpiritLight_DO below.
		var spiritWind_DO = new Item("magic_supremacy", "SpiritWind_DO");
		spiritWind_DO.DropsFrom.Add("Hare", 0.08f, 1, 1);
		spiritWind_DO.DropsFrom.Add("Tick", 0.06f, 1, 2);
		spiritWind_DO.DropsFrom.Add("Seeker", 0.14f, 1, 2);
		spiritWind_DO.DropsFrom.Add("SeekerBrute", 0.4f, 1, 3);
		spiritWind_DO.DropsFrom.Add("Dverger", 0.14f, 1, 2);
		spiritWind_DO.DropsFrom.Add("DvergerMage", 0.14f, 1, 2);
		spiritWind_DO.DropsFrom.Add("Gjall", 0.4f, 2, 5);
		spiritWind_DO.DropsFrom.Add("SeekerQueen", 1.0f, 4, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritWind_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var spiritLight_DO = new Item("magic_supremacy", "SpiritLight_DO");
		spiritLight_DO.DropsFrom.Add("Hare", 0.08f, 1, 1);
		spiritLight_DO.DropsFrom.Add("Tick", 0.06f, 1, 2);
		spiritLight_DO.DropsFrom.Add("Seeker", 0.14f, 1, 2);
		spiritLight_DO.DropsFrom.Add("SeekerBrute", 0.4f, 1, 3);
		spiritLight_DO.DropsFrom.Add("Dverger", 0.14f, 1, 2);
		spiritLight_DO.DropsFrom.Add("DvergerMage", 0.14f, 1, 2);
		spiritLight_DO.DropsFrom.Add("Gjall", 0.4f, 2, 5);
		spiritLight_DO.DropsFrom.Add("SeekerQueen", 1.0f, 4, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritLight_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Fader is the only full-chance entry here. Every other creature in this table drops one
		// or two, at chances from 0.07f to 0.4f.
		var spiritStorm_DO = new Item("magic_supremacy", "SpiritStorm_DO");
		spiritStorm_DO.DropsFrom.Add("Volture", 0.07f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("BlobLava", 0.10f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("Charred_Twitcher", 0.10f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("Charred_Melee", 0.12f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("Charred_Archer", 0.12f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("Charred_Mage", 0.18f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("Asksvin", 0.14f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("BonemawSerpent", 0.24f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("Morgen", 0.24f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("FallenValkyrie", 0.4f, 1, 2);
		spiritStorm_DO.DropsFrom.Add("Fader", 1.0f, 4, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritStorm_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// At sixteen entries this is the longest spirit table. Chances never decrease down the
		// list, from 0.03f up to 0.4f before FrozenKing_p3 at 1.0f, and every creature but that
		// one drops one or two.
		var spiritBlood_DO = new Item("magic_supremacy", "SpiritBlood_DO");
		spiritBlood_DO.DropsFrom.Add("BlobMorkMini", 0.03f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("Greydwarf_Frozen", 0.07f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("Skeleton_DeepNorth", 0.07f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("BlobMork", 0.10f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("Greydwarf_Shaman_Frozen", 0.10f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("Elaking", 0.12f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("ElakingLantern", 0.12f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("Moose", 0.14f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("FallenWarrior", 0.18f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("JotunWitch", 0.24f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("JotunWarrior", 0.24f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("JotunWarriorDualWield", 0.24f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("ElakingMole", 0.24f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("Barka", 0.30f, 1, 2);
		spiritBlood_DO.DropsFrom.Add("TrollFrost", 0.4f, 1, 2);
		// FrozenKing_p3 is the only full-chance entry in this table. Like every name in these
		// lists, it must match the creature prefab exactly.
		spiritBlood_DO.DropsFrom.Add("FrozenKing_p3", 1.0f, 4, 8);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spiritBlood_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Dim eitr is crafted, not dropped. One DimEitrRemnant_DO, one SurtlingCore and three
		// GreydwarfEye at MagicWeaver_DO level 1 yield two, so one remnant is worth two dim eitr.
		var dimEitr_DO = new Item("magic_supremacy", "DimEitr_DO");
		dimEitr_DO.Crafting.Add("MagicWeaver_DO", 1);
		dimEitr_DO.RequiredItems.Add("DimEitrRemnant_DO", 1);
		dimEitr_DO.RequiredItems.Add("SurtlingCore", 1);
		dimEitr_DO.RequiredItems.Add("GreydwarfEye", 3);
		// CraftAmount 2 doubles the output of one craft. The Blackforest trinket's 4 dim eitr
		// therefore cost two crafts: two remnants, two SurtlingCore and six GreydwarfEye.
		dimEitr_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(dimEitr_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The remnant table covers many regular creatures and the bosses. Boss amounts rise along
		// the list, from Eikthyr's 3 to 5 through gd_king, Bonemass and Dragon up to GoblinKing's
		// 7 to 10.
		var dimEitrRemnant_DO = new Item("magic_supremacy", "DimEitrRemnant_DO");
		dimEitrRemnant_DO.DropsFrom.Add("Greyling", 0.05f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Boar", 0.05f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Deer", 0.05f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("Neck", 0.05f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Skeleton", 0.05f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Skeleton_Poison", 0.4f, 1, 4);
		dimEitrRemnant_DO.DropsFrom.Add("Ghost", 0.1f, 1, 3);
		dimEitrRemnant_DO.DropsFrom.Add("Greydwarf", 0.05f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Greydwarf_Elite", 0.15f, 1, 3);
		dimEitrRemnant_DO.DropsFrom.Add("Greydwarf_Shaman", 0.15f, 1, 3);
		dimEitrRemnant_DO.DropsFrom.Add("Troll", 0.25f, 1, 3);
		dimEitrRemnant_DO.DropsFrom.Add("Leech", 0.05f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("Blob", 0.08f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("BlobElite", 0.1f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Draugr", 0.07f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("Draugr_Ranged", 0.07f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("Draugr_Elite", 0.15f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Surtling", 0.02f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("Wraith", 0.2f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Abomination", 0.4f, 2, 4);
		dimEitrRemnant_DO.DropsFrom.Add("Bat", 0.03f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("Wolf", 0.09f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Hatchling", 0.11f, 1, 1);
		dimEitrRemnant_DO.DropsFrom.Add("Fenring", 0.15f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Fenring_Cultist", 0.2f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Ulv", 0.2f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("StoneGolem", 0.4f, 3, 5);
		dimEitrRemnant_DO.DropsFrom.Add("Lox", 0.12f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Deathsquito", 0.06f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("Goblin", 0.07f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("GoblinArcher", 0.08f, 1, 2);
		dimEitrRemnant_DO.DropsFrom.Add("GoblinBrute", 0.25f, 2, 3);
		dimEitrRemnant_DO.DropsFrom.Add("GoblinShaman", 0.25f, 2, 3);
		dimEitrRemnant_DO.DropsFrom.Add("BlobTar", 0.15f, 1, 3);
		// The _Hildir and Bros entries are set to chance 1f with 2 to 7, far above the plain
		// versions of the same creatures, such as Skeleton at 0.05f with 1 to 2.
		dimEitrRemnant_DO.DropsFrom.Add("Skeleton_Hildir", 1f, 2, 4);
		dimEitrRemnant_DO.DropsFrom.Add("Fenring_Cultist_Hildir", 1f, 3, 5);
		dimEitrRemnant_DO.DropsFrom.Add("GoblinBruteBros", 1f, 3, 7);
		dimEitrRemnant_DO.DropsFrom.Add("GoblinBrute_Hildir", 1f, 3, 7);
		dimEitrRemnant_DO.DropsFrom.Add("GoblinShaman_Hildir", 1f, 3, 7);
		dimEitrRemnant_DO.DropsFrom.Add("Eikthyr", 1f, 3, 5);
		dimEitrRemnant_DO.DropsFrom.Add("gd_king", 1f, 4, 6);
		dimEitrRemnant_DO.DropsFrom.Add("Bonemass", 1f, 5, 7);
		dimEitrRemnant_DO.DropsFrom.Add("Dragon", 1f, 6, 8);
		dimEitrRemnant_DO.DropsFrom.Add("GoblinKing", 1.0f, 7, 10);
		MaterialReplacer.RegisterGameObjectForShaderSwap(dimEitrRemnant_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Eikthyr is the only source of the roseheart in this method, at chance 1f and exactly
		// one. The MagicWeaver_DO piece needs one, so within this method the weaver's recipe
		// depends on that boss.
		var crystalRoseheart_DO = new Item("magic_supremacy", "CrystalRoseheart_DO");
		crystalRoseheart_DO.DropsFrom.Add("Eikthyr", 1f, 1, 1);
		MaterialReplacer.RegisterGameObjectForShaderSwap(crystalRoseheart_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The object initializer sets the trade offer before the drops are added: Haldor sells the
		// page for 200 once the defeated_eikthyr global key is set.
		var pageArcane_DO = new Item("magic_supremacy", "PageArcane_DO") 
		{
			Trade = { RequiredGlobalKey = "defeated_eikthyr", Trader = ItemManager.Trader.Haldor, Price = 200 },
			CraftAmount = 1,
		};
		// Page drop chances are small. Greyling's 0.001f means about one drop per thousand kills,
		// while SeekerQueen and Fader reach 0.4f with up to five pages.
		pageArcane_DO.DropsFrom.Add("Greyling", 0.001f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Boar", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Deer", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Neck", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Skeleton", 0.005f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Skeleton_Poison", 0.020f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Ghost", 0.020f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Greydwarf", 0.005f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Greydwarf_Elite", 0.005f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Greydwarf_Shaman", 0.005f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Troll", 0.08f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Leech", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Blob", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("BlobElite", 0.03f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Draugr", 0.001f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Draugr_Ranged", 0.001f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Draugr_Elite", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Surtling", 0.001f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Wraith", 0.03f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Abomination", 0.1f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Bat", 0.001f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Wolf", 0.015f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Hatchling", 0.02f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Fenring", 0.03f,1, 2);
		pageArcane_DO.DropsFrom.Add("Fenring_Cultist", 0.04f ,1, 2);
		pageArcane_DO.DropsFrom.Add("Ulv", 0.04f ,1, 2);
		pageArcane_DO.DropsFrom.Add("StoneGolem", 0.1f ,1, 2);
		pageArcane_DO.DropsFrom.Add("Lox", 0.03f ,1, 2);
		pageArcane_DO.DropsFrom.Add("Deathsquito", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Goblin", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("GoblinArcher", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("GoblinBrute", 0.05f, 1, 2);
		pageArcane_DO.DropsFrom.Add("GoblinShaman", 0.1f, 1, 2);
		pageArcane_DO.DropsFrom.Add("BlobTar", 0.03f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Tick", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Seeker", 0.03f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Seeker_Brood", 0.005f, 1, 2);
		pageArcane_DO.DropsFrom.Add("SeekerBrute", 0.1f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Gjall", 0.2f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Volture", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("BlobLava", 0.01f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Charred_Twitcher", 0.02f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Charred_Melee", 0.02f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Charred_Archer", 0.02f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Charred_Mage", 0.1f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Asksvin", 0.02f, 1, 2);
		pageArcane_DO.DropsFrom.Add("BonemawSerpent", 0.15f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Morgen", 0.1f, 1, 2);
		pageArcane_DO.DropsFrom.Add("FallenValkyrie", 0.15f, 1, 2);
		pageArcane_DO.DropsFrom.Add("Skeleton_Hildir", 0.2f, 1, 3);
		pageArcane_DO.DropsFrom.Add("Fenring_Cultist_Hildir", 0.2f, 1, 3);
		pageArcane_DO.DropsFrom.Add("GoblinBruteBros", 0.2f, 1, 3);
		pageArcane_DO.DropsFrom.Add("GoblinBrute_Hildir", 0.2f, 1, 3);
		pageArcane_DO.DropsFrom.Add("GoblinShaman_Hildir", 0.2f, 1, 3);
		pageArcane_DO.DropsFrom.Add("Eikthyr", 0.15f, 1, 3);
		pageArcane_DO.DropsFrom.Add("gd_king", 0.2f, 1, 3);
		pageArcane_DO.DropsFrom.Add("Bonemass", 0.2f, 1, 3);
		pageArcane_DO.DropsFrom.Add("Dragon", 0.3f, 1, 4);
		pageArcane_DO.DropsFrom.Add("GoblinKing", 0.3f, 1, 4);
		pageArcane_DO.DropsFrom.Add("SeekerQueen", 0.4f, 1, 5);
		pageArcane_DO.DropsFrom.Add("Fader", 0.4f, 1, 5);
		MaterialReplacer.RegisterGameObjectForShaderSwap(pageArcane_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Only Price is set in this trade block; trader and key keep whatever defaults the library
		// gives them. Trolls drop one spoon at chance 0.5f.
		var spoonMouse_DO = new Item("magic_supremacy", "SpoonMouse_DO") { Trade = { Price = 30 } };
		spoonMouse_DO.DropsFrom.Add("Troll", 0.5f, 1, 1);
		MaterialReplacer.RegisterGameObjectForShaderSwap(spoonMouse_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Each food costs three ingredients at cauldron level 1. This dessert yields three per
		// craft and every other food yields two.
		var foodEitrBlackForestDessert_DO = new Item("magic_supremacy", "FoodEitrBlackForestDessert_DO");
		foodEitrBlackForestDessert_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrBlackForestDessert_DO.RequiredItems.Add("Blueberries", 5);
		foodEitrBlackForestDessert_DO.RequiredItems.Add("Honey", 3);
		foodEitrBlackForestDessert_DO.RequiredItems.Add("Carrot", 4);
		foodEitrBlackForestDessert_DO.CraftAmount = 3;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrBlackForestDessert_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrBlackForestDrink_DO = new Item("magic_supremacy", "FoodEitrBlackForestDrink_DO");
		foodEitrBlackForestDrink_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrBlackForestDrink_DO.RequiredItems.Add("Blueberries", 4);
		foodEitrBlackForestDrink_DO.RequiredItems.Add("Thistle", 3);
		foodEitrBlackForestDrink_DO.RequiredItems.Add("MushroomYellow", 4);
		foodEitrBlackForestDrink_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrBlackForestDrink_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrSwampDessert_DO = new Item("magic_supremacy", "FoodEitrSwampDessert_DO");
		foodEitrSwampDessert_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrSwampDessert_DO.RequiredItems.Add("Ooze", 4);
		foodEitrSwampDessert_DO.RequiredItems.Add("Honey", 5);
		foodEitrSwampDessert_DO.RequiredItems.Add("Turnip", 4);
		foodEitrSwampDessert_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrSwampDessert_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrSwampDrink_DO = new Item("magic_supremacy", "FoodEitrSwampDrink_DO");
		foodEitrSwampDrink_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrSwampDrink_DO.RequiredItems.Add("Ooze", 5);
		foodEitrSwampDrink_DO.RequiredItems.Add("Guck", 1);
		foodEitrSwampDrink_DO.RequiredItems.Add("Entrails", 7);
		foodEitrSwampDrink_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrSwampDrink_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrMountainDessert_DO = new Item("magic_supremacy", "FoodEitrMountainDessert_DO");
		foodEitrMountainDessert_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrMountainDessert_DO.RequiredItems.Add("FreezeGland", 3);
		foodEitrMountainDessert_DO.RequiredItems.Add("Honey", 5);
		foodEitrMountainDessert_DO.RequiredItems.Add("Onion", 3);
		foodEitrMountainDessert_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrMountainDessert_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrMountainDrink_DO = new Item("magic_supremacy", "FoodEitrMountainDrink_DO");
		foodEitrMountainDrink_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrMountainDrink_DO.RequiredItems.Add("FreezeGland", 2);
		foodEitrMountainDrink_DO.RequiredItems.Add("Crystal", 3);
		foodEitrMountainDrink_DO.RequiredItems.Add("GreydwarfEye", 3);
		foodEitrMountainDrink_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrMountainDrink_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrPlainsDessert_DO = new Item("magic_supremacy", "FoodEitrPlainsDessert_DO");
		foodEitrPlainsDessert_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrPlainsDessert_DO.RequiredItems.Add("Cloudberry", 10);
		foodEitrPlainsDessert_DO.RequiredItems.Add("Honey", 5);
		foodEitrPlainsDessert_DO.RequiredItems.Add("BarleyFlour", 3);
		foodEitrPlainsDessert_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrPlainsDessert_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var foodEitrPlainsDrink_DO = new Item("magic_supremacy", "FoodEitrPlainsDrink_DO");
		foodEitrPlainsDrink_DO.Crafting.Add("EssenceCauldron_DO", 1);
		foodEitrPlainsDrink_DO.RequiredItems.Add("Cloudberry", 12);
		foodEitrPlainsDrink_DO.RequiredItems.Add("Tar", 3);
		foodEitrPlainsDrink_DO.RequiredItems.Add("Flax", 8);
		foodEitrPlainsDrink_DO.CraftAmount = 2;
		MaterialReplacer.RegisterGameObjectForShaderSwap(foodEitrPlainsDrink_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Potions add a spirit as a fourth ingredient, three per craft, and yield six, which is
		// half a spirit per potion. Blackforest uses SpiritMushroom_DO, Swamp SpiritDeath_DO,
		// Mountain SpiritFrost_DO and Plains SpiritFire_DO.
		var potionEitrBlackForest_DO = new Item("magic_supremacy", "PotionEitrBlackForest_DO");
		potionEitrBlackForest_DO.Crafting.Add("EssenceCauldron_DO", 1);
		potionEitrBlackForest_DO.RequiredItems.Add("SpiritMushroom_DO", 3);
		potionEitrBlackForest_DO.RequiredItems.Add("Honey", 10);
		potionEitrBlackForest_DO.RequiredItems.Add("MushroomYellow", 10);
		potionEitrBlackForest_DO.RequiredItems.Add("GreydwarfEye", 3);
		potionEitrBlackForest_DO.CraftAmount = 6;
		MaterialReplacer.RegisterGameObjectForShaderSwap(potionEitrBlackForest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var potionEitrSwamp_DO = new Item("magic_supremacy", "PotionEitrSwamp_DO");
		potionEitrSwamp_DO.Crafting.Add("EssenceCauldron_DO", 1);
		potionEitrSwamp_DO.RequiredItems.Add("SpiritDeath_DO", 3);
		potionEitrSwamp_DO.RequiredItems.Add("Honey", 10);
		potionEitrSwamp_DO.RequiredItems.Add("Guck", 5);
		potionEitrSwamp_DO.RequiredItems.Add("Thistle", 5);
		potionEitrSwamp_DO.CraftAmount = 6;
		MaterialReplacer.RegisterGameObjectForShaderSwap(potionEitrSwamp_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var potionEitrMountain_DO = new Item("magic_supremacy", "PotionEitrMountain_DO");
		potionEitrMountain_DO.Crafting.Add("EssenceCauldron_DO", 1);
		potionEitrMountain_DO.RequiredItems.Add("SpiritFrost_DO", 3);
		potionEitrMountain_DO.RequiredItems.Add("Honey", 10);
		potionEitrMountain_DO.RequiredItems.Add("Crystal", 5);
		potionEitrMountain_DO.RequiredItems.Add("WolfFang", 1);
		potionEitrMountain_DO.CraftAmount = 6;
		MaterialReplacer.RegisterGameObjectForShaderSwap(potionEitrMountain_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var potionEitrPlains_DO = new Item("magic_supremacy", "PotionEitrPlains_DO");
		potionEitrPlains_DO.Crafting.Add("EssenceCauldron_DO", 1);
		potionEitrPlains_DO.RequiredItems.Add("SpiritFire_DO", 3);
		potionEitrPlains_DO.RequiredItems.Add("Honey", 10);
		potionEitrPlains_DO.RequiredItems.Add("Tar", 5);
		potionEitrPlains_DO.RequiredItems.Add("Needle", 2);
		potionEitrPlains_DO.CraftAmount = 6;
		MaterialReplacer.RegisterGameObjectForShaderSwap(potionEitrPlains_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// RequiredItems is the cost of the first craft and RequiredUpgradeItems the cost of a
		// quality upgrade. Here the upgrade takes 3 spirits and 2 dim eitr, half of the 6 and 4
		// the chest costs to make.
		var armorTotemcallerChest_DO = new Item("magic_supremacy", "ArmorTotemcallerChest_DO");
		armorTotemcallerChest_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorTotemcallerChest_DO.RequiredItems.Add("SpiritTotem_DO", 6);
		armorTotemcallerChest_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorTotemcallerChest_DO.RequiredItems.Add("Bronze", 3);
		armorTotemcallerChest_DO.RequiredItems.Add("Coal", 12);
		// Upgrade lists name only the spirit and dim eitr, so materials such as Bronze and Coal
		// are paid once, on the first craft.
		armorTotemcallerChest_DO.RequiredUpgradeItems.Add("SpiritTotem_DO", 3);
		armorTotemcallerChest_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorTotemcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorTotemcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorTotemcallerLegs_DO = new Item("magic_supremacy", "ArmorTotemcallerLegs_DO");
		armorTotemcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorTotemcallerLegs_DO.RequiredItems.Add("SpiritTotem_DO", 6);
		armorTotemcallerLegs_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorTotemcallerLegs_DO.RequiredItems.Add("LeatherScraps", 4);
		armorTotemcallerLegs_DO.RequiredItems.Add("Wood", 8);
		armorTotemcallerLegs_DO.RequiredUpgradeItems.Add("SpiritTotem_DO", 3);
		armorTotemcallerLegs_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorTotemcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorTotemcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorTotemcallerHelmet_DO = new Item("magic_supremacy", "ArmorTotemcallerHelmet_DO");
		armorTotemcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorTotemcallerHelmet_DO.RequiredItems.Add("SpiritTotem_DO", 6);
		armorTotemcallerHelmet_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorTotemcallerHelmet_DO.RequiredItems.Add("RoundLog", 10);
		armorTotemcallerHelmet_DO.RequiredItems.Add("FittingsBronze_DO", 5);
		armorTotemcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritTotem_DO", 3);
		armorTotemcallerHelmet_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorTotemcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorTotemcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Both Blackforest-level capes cost 7 spirits against 6 for the other pieces of their
		// sets; their upgrade cost stays the same.
		var armorTotemcallerCape_DO = new Item("magic_supremacy", "ArmorTotemcallerCape_DO");
		armorTotemcallerCape_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorTotemcallerCape_DO.RequiredItems.Add("SpiritTotem_DO", 7);
		armorTotemcallerCape_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorTotemcallerCape_DO.RequiredItems.Add("Dandelion", 20);
		armorTotemcallerCape_DO.RequiredItems.Add("Thistle", 6);
		armorTotemcallerCape_DO.RequiredUpgradeItems.Add("SpiritTotem_DO", 3);
		armorTotemcallerCape_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorTotemcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorTotemcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Utility, tome and trinket items have no RequiredUpgradeItems, unlike the chest, legs,
		// helmet and cape pieces, and they need a higher weaver level than the rest of their set:
		// 4 here against 1.
		var armorTotemcallerUtility_DO = new Item("magic_supremacy", "ArmorTotemcallerUtility_DO");
		armorTotemcallerUtility_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorTotemcallerUtility_DO.RequiredItems.Add("AncientSeed", 10);
		armorTotemcallerUtility_DO.RequiredItems.Add("SpiritTotem_DO", 6);
		armorTotemcallerUtility_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorTotemcallerUtility_DO.RequiredItems.Add("GreydwarfEye", 10);
		armorTotemcallerUtility_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorTotemcallerUtility_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Mushroomcaller pieces use SpiritMushroom_DO, whose drop table matches SpiritTotem_DO's,
		// so both sets are gathered from the same kills.
		var armorMushroomcallerChest_DO = new Item("magic_supremacy", "ArmorMushroomcallerChest_DO");
		armorMushroomcallerChest_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorMushroomcallerChest_DO.RequiredItems.Add("SpiritMushroom_DO", 6);
		armorMushroomcallerChest_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorMushroomcallerChest_DO.RequiredItems.Add("LeatherResined_DO", 8);
		armorMushroomcallerChest_DO.RequiredItems.Add("RoundLog", 8);
		armorMushroomcallerChest_DO.RequiredUpgradeItems.Add("SpiritMushroom_DO", 3);
		armorMushroomcallerChest_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorMushroomcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorMushroomcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorMushroomcallerLegs_DO = new Item("magic_supremacy", "ArmorMushroomcallerLegs_DO");
		armorMushroomcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorMushroomcallerLegs_DO.RequiredItems.Add("SpiritMushroom_DO", 6);
		armorMushroomcallerLegs_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorMushroomcallerLegs_DO.RequiredItems.Add("LeatherResined_DO", 6);
		armorMushroomcallerLegs_DO.RequiredItems.Add("CoarseThread_DO", 4);
		armorMushroomcallerLegs_DO.RequiredUpgradeItems.Add("SpiritMushroom_DO", 3);
		armorMushroomcallerLegs_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorMushroomcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorMushroomcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorMushroomcallerHelmet_DO = new Item("magic_supremacy", "ArmorMushroomcallerHelmet_DO");
		armorMushroomcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorMushroomcallerHelmet_DO.RequiredItems.Add("SpiritMushroom_DO", 6);
		armorMushroomcallerHelmet_DO.RequiredItems.Add("DimEitr_DO", 4);
		// The helmet has three ingredient lines instead of four and is the only Mushroomcaller
		// item without leather, thread or pages.
		armorMushroomcallerHelmet_DO.RequiredItems.Add("Mushroom", 12);
		armorMushroomcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritMushroom_DO", 3);
		armorMushroomcallerHelmet_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorMushroomcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorMushroomcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorMushroomcallerCape_DO = new Item("magic_supremacy", "ArmorMushroomcallerCape_DO");
		armorMushroomcallerCape_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorMushroomcallerCape_DO.RequiredItems.Add("SpiritMushroom_DO", 7);
		armorMushroomcallerCape_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorMushroomcallerCape_DO.RequiredItems.Add("LeatherResined_DO", 6);
		armorMushroomcallerCape_DO.RequiredItems.Add("Mushroom", 6);
		armorMushroomcallerCape_DO.RequiredUpgradeItems.Add("SpiritMushroom_DO", 3);
		armorMushroomcallerCape_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorMushroomcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorMushroomcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Tomes from this one on are the items IsTomeItem recognises by prefab name. A new tome
		// added here must also be listed there before the tome slot will accept it.
		var armorMushroomcallerTome_DO = new Item("magic_supremacy", "ArmorMushroomcallerTome_DO");
		armorMushroomcallerTome_DO.Crafting.Add("MagicWeaver_DO", 4);
		// This first tome takes 4 PageArcane_DO, and every later tome takes 10.
		armorMushroomcallerTome_DO.RequiredItems.Add("PageArcane_DO", 4);
		armorMushroomcallerTome_DO.RequiredItems.Add("SpiritMushroom_DO", 6);
		armorMushroomcallerTome_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorMushroomcallerTome_DO.RequiredItems.Add("MushroomYellow", 4);
		armorMushroomcallerTome_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorMushroomcallerTome_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorDeathcallerChest_DO = new Item("magic_supremacy", "ArmorDeathcallerChest_DO");
		armorDeathcallerChest_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorDeathcallerChest_DO.RequiredItems.Add("SpiritDeath_DO", 6);
		armorDeathcallerChest_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorDeathcallerChest_DO.RequiredItems.Add("LeatherGreased_DO", 12);
		armorDeathcallerChest_DO.RequiredItems.Add("Iron", 6);
		armorDeathcallerChest_DO.RequiredUpgradeItems.Add("SpiritDeath_DO", 3);
		armorDeathcallerChest_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorDeathcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorDeathcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorDeathcallerLegs_DO = new Item("magic_supremacy", "ArmorDeathcallerLegs_DO");
		armorDeathcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorDeathcallerLegs_DO.RequiredItems.Add("SpiritDeath_DO", 6);
		armorDeathcallerLegs_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorDeathcallerLegs_DO.RequiredItems.Add("LeatherGreased_DO", 12);
		armorDeathcallerLegs_DO.RequiredItems.Add("Iron", 6);
		armorDeathcallerLegs_DO.RequiredUpgradeItems.Add("SpiritDeath_DO", 3);
		armorDeathcallerLegs_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorDeathcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorDeathcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorDeathcallerHelmet_DO = new Item("magic_supremacy", "ArmorDeathcallerHelmet_DO");
		armorDeathcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorDeathcallerHelmet_DO.RequiredItems.Add("SpiritDeath_DO", 6);
		armorDeathcallerHelmet_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorDeathcallerHelmet_DO.RequiredItems.Add("LeatherGreased_DO", 10);
		// TrophySkeleton is consumed on the first craft only, since it is absent from the upgrade
		// list.
		armorDeathcallerHelmet_DO.RequiredItems.Add("TrophySkeleton", 1);
		armorDeathcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritDeath_DO", 3);
		armorDeathcallerHelmet_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorDeathcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorDeathcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorDeathcallerCape_DO = new Item("magic_supremacy", "ArmorDeathcallerCape_DO");
		armorDeathcallerCape_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorDeathcallerCape_DO.RequiredItems.Add("SpiritDeath_DO", 6);
		armorDeathcallerCape_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorDeathcallerCape_DO.RequiredItems.Add("Iron", 6);
		armorDeathcallerCape_DO.RequiredItems.Add("Feathers", 12);
		armorDeathcallerCape_DO.RequiredUpgradeItems.Add("SpiritDeath_DO", 3);
		armorDeathcallerCape_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorDeathcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorDeathcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorDeathcallerTome_DO = new Item("magic_supremacy", "ArmorDeathcallerTome_DO");
		armorDeathcallerTome_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorDeathcallerTome_DO.RequiredItems.Add("PageArcane_DO", 10);
		armorDeathcallerTome_DO.RequiredItems.Add("SpiritDeath_DO", 10);
		armorDeathcallerTome_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorDeathcallerTome_DO.RequiredItems.Add("Guck", 6);
		armorDeathcallerTome_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorDeathcallerTome_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFrostcallerChest_DO = new Item("magic_supremacy", "ArmorFrostcallerChest_DO");
		armorFrostcallerChest_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFrostcallerChest_DO.RequiredItems.Add("SpiritFrost_DO", 6);
		armorFrostcallerChest_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorFrostcallerChest_DO.RequiredItems.Add("LeatherFrosted_DO", 8);
		armorFrostcallerChest_DO.RequiredItems.Add("Silver", 12);
		armorFrostcallerChest_DO.RequiredUpgradeItems.Add("SpiritFrost_DO", 3);
		armorFrostcallerChest_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorFrostcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFrostcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFrostcallerLegs_DO = new Item("magic_supremacy", "ArmorFrostcallerLegs_DO");
		armorFrostcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFrostcallerLegs_DO.RequiredItems.Add("SpiritFrost_DO", 6);
		armorFrostcallerLegs_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorFrostcallerLegs_DO.RequiredItems.Add("LeatherFrosted_DO", 8);
		armorFrostcallerLegs_DO.RequiredItems.Add("WolfPelt", 2);
		armorFrostcallerLegs_DO.RequiredUpgradeItems.Add("SpiritFrost_DO", 3);
		armorFrostcallerLegs_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorFrostcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFrostcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFrostcallerHelmet_DO = new Item("magic_supremacy", "ArmorFrostcallerHelmet_DO");
		armorFrostcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFrostcallerHelmet_DO.RequiredItems.Add("SpiritFrost_DO", 6);
		armorFrostcallerHelmet_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorFrostcallerHelmet_DO.RequiredItems.Add("LeatherFrosted_DO", 6);
		armorFrostcallerHelmet_DO.RequiredItems.Add("WolfPelt", 4);
		armorFrostcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritFrost_DO", 3);
		armorFrostcallerHelmet_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorFrostcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFrostcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFrostcallerCape_DO = new Item("magic_supremacy", "ArmorFrostcallerCape_DO");
		armorFrostcallerCape_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFrostcallerCape_DO.RequiredItems.Add("SpiritFrost_DO", 6);
		armorFrostcallerCape_DO.RequiredItems.Add("DimEitr_DO", 4);
		armorFrostcallerCape_DO.RequiredItems.Add("WolfPelt", 6);
		armorFrostcallerCape_DO.RequiredItems.Add("WolfHairBundle", 20);
		armorFrostcallerCape_DO.RequiredUpgradeItems.Add("SpiritFrost_DO", 3);
		armorFrostcallerCape_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		armorFrostcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFrostcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFrostcallerTome_DO = new Item("magic_supremacy", "ArmorFrostcallerTome_DO");
		armorFrostcallerTome_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorFrostcallerTome_DO.RequiredItems.Add("PageArcane_DO", 10);
		armorFrostcallerTome_DO.RequiredItems.Add("SpiritFrost_DO", 10);
		armorFrostcallerTome_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorFrostcallerTome_DO.RequiredItems.Add("FreezeGland", 6);
		armorFrostcallerTome_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFrostcallerTome_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Firecaller and Stonecaller spirits share one drop table. Most pieces of both sets take 8
		// spirits and 6 dim eitr with upgrades of 4 and 3.
		var armorFirecallerChest_DO = new Item("magic_supremacy", "ArmorFirecallerChest_DO");
		armorFirecallerChest_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFirecallerChest_DO.RequiredItems.Add("SpiritFire_DO", 8);
		armorFirecallerChest_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorFirecallerChest_DO.RequiredItems.Add("LinenThread", 20);
		// FittingsBlackmetal_DO at 40 for both chest and legs is the bulk material of this set.
		armorFirecallerChest_DO.RequiredItems.Add("FittingsBlackmetal_DO", 40);
		armorFirecallerChest_DO.RequiredUpgradeItems.Add("SpiritFire_DO", 4);
		armorFirecallerChest_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		armorFirecallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFirecallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFirecallerLegs_DO = new Item("magic_supremacy", "ArmorFirecallerLegs_DO");
		armorFirecallerLegs_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFirecallerLegs_DO.RequiredItems.Add("SpiritFire_DO", 8);
		armorFirecallerLegs_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorFirecallerLegs_DO.RequiredItems.Add("LinenThread", 20);
		armorFirecallerLegs_DO.RequiredItems.Add("FittingsBlackmetal_DO", 40);
		armorFirecallerLegs_DO.RequiredUpgradeItems.Add("SpiritFire_DO", 4);
		armorFirecallerLegs_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		armorFirecallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFirecallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFirecallerHelmet_DO = new Item("magic_supremacy", "ArmorFirecallerHelmet_DO");
		armorFirecallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFirecallerHelmet_DO.RequiredItems.Add("SpiritFire_DO", 8);
		armorFirecallerHelmet_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorFirecallerHelmet_DO.RequiredItems.Add("LinenThread", 14);
		armorFirecallerHelmet_DO.RequiredItems.Add("LeatherTarred_DO", 8);
		armorFirecallerHelmet_DO.RequiredUpgradeItems.Add("SpiritFire_DO", 4);
		armorFirecallerHelmet_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		armorFirecallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFirecallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The cape is the one Firecaller piece with 8 dim eitr and an upgrade of 4, two more and
		// one more than the other pieces.
		var armorFirecallerCape_DO = new Item("magic_supremacy", "ArmorFirecallerCape_DO");
		armorFirecallerCape_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorFirecallerCape_DO.RequiredItems.Add("SpiritFire_DO", 8);
		armorFirecallerCape_DO.RequiredItems.Add("DimEitr_DO", 8);
		armorFirecallerCape_DO.RequiredItems.Add("LinenThread", 20);
		armorFirecallerCape_DO.RequiredItems.Add("LeatherTarred_DO", 10);
		armorFirecallerCape_DO.RequiredUpgradeItems.Add("SpiritFire_DO", 4);
		armorFirecallerCape_DO.RequiredUpgradeItems.Add("DimEitr_DO", 4);
		armorFirecallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFirecallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorFirecallerTome_DO = new Item("magic_supremacy", "ArmorFirecallerTome_DO");
		armorFirecallerTome_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorFirecallerTome_DO.RequiredItems.Add("PageArcane_DO", 10);
		armorFirecallerTome_DO.RequiredItems.Add("SpiritFire_DO", 10);
		armorFirecallerTome_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorFirecallerTome_DO.RequiredItems.Add("Tar", 20);
		armorFirecallerTome_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorFirecallerTome_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStonecallerChest_DO = new Item("magic_supremacy", "ArmorStonecallerChest_DO");
		armorStonecallerChest_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorStonecallerChest_DO.RequiredItems.Add("SpiritStone_DO", 8);
		armorStonecallerChest_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorStonecallerChest_DO.RequiredItems.Add("LinenThread", 20);
		armorStonecallerChest_DO.RequiredItems.Add("Stone", 80);
		armorStonecallerChest_DO.RequiredUpgradeItems.Add("SpiritStone_DO", 4);
		armorStonecallerChest_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		armorStonecallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStonecallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStonecallerLegs_DO = new Item("magic_supremacy", "ArmorStonecallerLegs_DO");
		armorStonecallerLegs_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorStonecallerLegs_DO.RequiredItems.Add("SpiritStone_DO", 8);
		armorStonecallerLegs_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorStonecallerLegs_DO.RequiredItems.Add("LinenThread", 20);
		armorStonecallerLegs_DO.RequiredItems.Add("Stone", 40);
		armorStonecallerLegs_DO.RequiredUpgradeItems.Add("SpiritStone_DO", 4);
		armorStonecallerLegs_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		armorStonecallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStonecallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStonecallerHelmet_DO = new Item("magic_supremacy", "ArmorStonecallerHelmet_DO");
		armorStonecallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorStonecallerHelmet_DO.RequiredItems.Add("SpiritStone_DO", 8);
		armorStonecallerHelmet_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorStonecallerHelmet_DO.RequiredItems.Add("LinenThread", 16);
		armorStonecallerHelmet_DO.RequiredItems.Add("LeatherTarred_DO", 10);
		armorStonecallerHelmet_DO.RequiredUpgradeItems.Add("SpiritStone_DO", 4);
		armorStonecallerHelmet_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		armorStonecallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStonecallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStonecallerCape_DO = new Item("magic_supremacy", "ArmorStonecallerCape_DO");
		armorStonecallerCape_DO.Crafting.Add("MagicWeaver_DO", 1);
		armorStonecallerCape_DO.RequiredItems.Add("SpiritStone_DO", 8);
		armorStonecallerCape_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorStonecallerCape_DO.RequiredItems.Add("Obsidian", 30);
		// 150 Stone makes this the largest Stone amount in the set, matched only by the burst
		// staff below.
		armorStonecallerCape_DO.RequiredItems.Add("Stone", 150);
		armorStonecallerCape_DO.RequiredUpgradeItems.Add("SpiritStone_DO", 4);
		armorStonecallerCape_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		armorStonecallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStonecallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStonecallerTome_DO = new Item("magic_supremacy", "ArmorStonecallerTome_DO");
		armorStonecallerTome_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorStonecallerTome_DO.RequiredItems.Add("PageArcane_DO", 10);
		armorStonecallerTome_DO.RequiredItems.Add("SpiritStone_DO", 10);
		armorStonecallerTome_DO.RequiredItems.Add("DimEitr_DO", 6);
		armorStonecallerTome_DO.RequiredItems.Add("Stone", 60);
		armorStonecallerTome_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStonecallerTome_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// From the Windcaller set on, recipes use vanilla Eitr in place of DimEitr_DO, and the
		// weaver level rises to 2.
		var armorWindcallerChest_DO = new Item("magic_supremacy", "ArmorWindcallerChest_DO");
		armorWindcallerChest_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorWindcallerChest_DO.RequiredItems.Add("SpiritWind_DO", 8);
		armorWindcallerChest_DO.RequiredItems.Add("Eitr", 10);
		armorWindcallerChest_DO.RequiredItems.Add("LeatherSapped_DO", 6);
		armorWindcallerChest_DO.RequiredItems.Add("JuteBlue", 5);
		armorWindcallerChest_DO.RequiredUpgradeItems.Add("SpiritWind_DO", 4);
		armorWindcallerChest_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorWindcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorWindcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorWindcallerLegs_DO = new Item("magic_supremacy", "ArmorWindcallerLegs_DO");
		armorWindcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorWindcallerLegs_DO.RequiredItems.Add("SpiritWind_DO", 8);
		armorWindcallerLegs_DO.RequiredItems.Add("Eitr", 10);
		armorWindcallerLegs_DO.RequiredItems.Add("LeatherSapped_DO", 6);
		armorWindcallerLegs_DO.RequiredItems.Add("JuteBlue", 5);
		armorWindcallerLegs_DO.RequiredUpgradeItems.Add("SpiritWind_DO", 4);
		armorWindcallerLegs_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorWindcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorWindcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorWindcallerHelmet_DO = new Item("magic_supremacy", "ArmorWindcallerHelmet_DO");
		armorWindcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorWindcallerHelmet_DO.RequiredItems.Add("SpiritWind_DO", 8);
		armorWindcallerHelmet_DO.RequiredItems.Add("Eitr", 10);
		armorWindcallerHelmet_DO.RequiredItems.Add("YggdrasilWood", 20);
		armorWindcallerHelmet_DO.RequiredItems.Add("LeatherSapped_DO", 2);
		armorWindcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritWind_DO", 4);
		armorWindcallerHelmet_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorWindcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorWindcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorWindcallerCape_DO = new Item("magic_supremacy", "ArmorWindcallerCape_DO");
		armorWindcallerCape_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorWindcallerCape_DO.RequiredItems.Add("SpiritWind_DO", 10);
		armorWindcallerCape_DO.RequiredItems.Add("Eitr", 10);
		armorWindcallerCape_DO.RequiredItems.Add("LinenThread", 20);
		armorWindcallerCape_DO.RequiredItems.Add("JuteRed", 10);
		armorWindcallerCape_DO.RequiredUpgradeItems.Add("SpiritWind_DO", 4);
		armorWindcallerCape_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorWindcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorWindcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorWindcallerUtility_DO = new Item("magic_supremacy", "ArmorWindcallerUtility_DO");
		armorWindcallerUtility_DO.Crafting.Add("MagicWeaver_DO", 5);
		// Tankard_dvergr is a one-off ingredient here. As with the other utility and tome items,
		// there is no upgrade list.
		armorWindcallerUtility_DO.RequiredItems.Add("Tankard_dvergr", 1);
		armorWindcallerUtility_DO.RequiredItems.Add("SpiritWind_DO", 10);
		armorWindcallerUtility_DO.RequiredItems.Add("Eitr", 16);
		armorWindcallerUtility_DO.RequiredItems.Add("Wisp", 10);
		armorWindcallerUtility_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorWindcallerUtility_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Lightcaller pieces use SpiritLight_DO, which shares its drop table with the Windcaller
		// spirits.
		var armorLightcallerChest_DO = new Item("magic_supremacy", "ArmorLightcallerChest_DO");
		armorLightcallerChest_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorLightcallerChest_DO.RequiredItems.Add("SpiritLight_DO", 8);
		armorLightcallerChest_DO.RequiredItems.Add("Eitr", 6);
		armorLightcallerChest_DO.RequiredItems.Add("LinenThread", 20);
		armorLightcallerChest_DO.RequiredItems.Add("FittingsBronze_DO", 50);
		armorLightcallerChest_DO.RequiredUpgradeItems.Add("SpiritLight_DO", 4);
		armorLightcallerChest_DO.RequiredUpgradeItems.Add("Eitr", 3);
		armorLightcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorLightcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorLightcallerLegs_DO = new Item("magic_supremacy", "ArmorLightcallerLegs_DO");
		armorLightcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorLightcallerLegs_DO.RequiredItems.Add("SpiritLight_DO", 8);
		armorLightcallerLegs_DO.RequiredItems.Add("Eitr", 6);
		armorLightcallerLegs_DO.RequiredItems.Add("LinenThread", 20);
		armorLightcallerLegs_DO.RequiredItems.Add("FittingsBronze_DO", 50);
		armorLightcallerLegs_DO.RequiredUpgradeItems.Add("SpiritLight_DO", 4);
		armorLightcallerLegs_DO.RequiredUpgradeItems.Add("Eitr", 3);
		armorLightcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorLightcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorLightcallerHelmet_DO = new Item("magic_supremacy", "ArmorLightcallerHelmet_DO");
		armorLightcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorLightcallerHelmet_DO.RequiredItems.Add("SpiritLight_DO", 8);
		armorLightcallerHelmet_DO.RequiredItems.Add("Eitr", 6);
		armorLightcallerHelmet_DO.RequiredItems.Add("LinenThread", 16);
		armorLightcallerHelmet_DO.RequiredItems.Add("Bronze", 8);
		armorLightcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritLight_DO", 4);
		armorLightcallerHelmet_DO.RequiredUpgradeItems.Add("Eitr", 3);
		armorLightcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorLightcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorLightcallerCape_DO = new Item("magic_supremacy", "ArmorLightcallerCape_DO");
		armorLightcallerCape_DO.Crafting.Add("MagicWeaver_DO", 2);
		armorLightcallerCape_DO.RequiredItems.Add("SpiritLight_DO", 8);
		armorLightcallerCape_DO.RequiredItems.Add("Eitr", 6);
		armorLightcallerCape_DO.RequiredItems.Add("LinenThread", 24);
		armorLightcallerCape_DO.RequiredItems.Add("BlackCore", 2);
		armorLightcallerCape_DO.RequiredUpgradeItems.Add("SpiritLight_DO", 4);
		armorLightcallerCape_DO.RequiredUpgradeItems.Add("Eitr", 3);
		armorLightcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorLightcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorLightcallerTome_DO = new Item("magic_supremacy", "ArmorLightcallerTome_DO");
		armorLightcallerTome_DO.Crafting.Add("MagicWeaver_DO", 5);
		armorLightcallerTome_DO.RequiredItems.Add("PageArcane_DO", 10);
		armorLightcallerTome_DO.RequiredItems.Add("SpiritLight_DO", 10);
		armorLightcallerTome_DO.RequiredItems.Add("Eitr", 6);
		armorLightcallerTome_DO.RequiredItems.Add("Wisp", 8);
		armorLightcallerTome_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorLightcallerTome_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Stormcaller pieces need weaver level 3 and ten storm spirits each, with upgrades of 5
		// spirits and 5 Eitr.
		var armorStormcallerChest_DO = new Item("magic_supremacy", "ArmorStormcallerChest_DO");
		armorStormcallerChest_DO.Crafting.Add("MagicWeaver_DO", 3);
		armorStormcallerChest_DO.RequiredItems.Add("SpiritStorm_DO", 10);
		armorStormcallerChest_DO.RequiredItems.Add("Eitr", 16);
		armorStormcallerChest_DO.RequiredItems.Add("LinenThread", 20);
		armorStormcallerChest_DO.RequiredItems.Add("FittingsFlametal_DO", 45);
		armorStormcallerChest_DO.RequiredUpgradeItems.Add("SpiritStorm_DO", 5);
		armorStormcallerChest_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorStormcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStormcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStormcallerLegs_DO = new Item("magic_supremacy", "ArmorStormcallerLegs_DO");
		armorStormcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 3);
		armorStormcallerLegs_DO.RequiredItems.Add("SpiritStorm_DO", 10);
		armorStormcallerLegs_DO.RequiredItems.Add("Eitr", 16);
		armorStormcallerLegs_DO.RequiredItems.Add("LinenThread", 20);
		armorStormcallerLegs_DO.RequiredItems.Add("FittingsFlametal_DO", 45);
		armorStormcallerLegs_DO.RequiredUpgradeItems.Add("SpiritStorm_DO", 5);
		armorStormcallerLegs_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorStormcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStormcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStormcallerHelmet_DO = new Item("magic_supremacy", "ArmorStormcallerHelmet_DO");
		armorStormcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 3);
		armorStormcallerHelmet_DO.RequiredItems.Add("SpiritStorm_DO", 10);
		armorStormcallerHelmet_DO.RequiredItems.Add("Eitr", 16);
		armorStormcallerHelmet_DO.RequiredItems.Add("LinenThread", 16);
		armorStormcallerHelmet_DO.RequiredItems.Add("FittingsFlametal_DO", 30);
		armorStormcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritStorm_DO", 5);
		armorStormcallerHelmet_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorStormcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStormcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStormcallerCape_DO = new Item("magic_supremacy", "ArmorStormcallerCape_DO");
		armorStormcallerCape_DO.Crafting.Add("MagicWeaver_DO", 3);
		armorStormcallerCape_DO.RequiredItems.Add("SpiritStorm_DO", 10);
		armorStormcallerCape_DO.RequiredItems.Add("Eitr", 16);
		armorStormcallerCape_DO.RequiredItems.Add("LinenThread", 24);
		armorStormcallerCape_DO.RequiredItems.Add("MorgenSinew", 4);
		armorStormcallerCape_DO.RequiredUpgradeItems.Add("SpiritStorm_DO", 5);
		armorStormcallerCape_DO.RequiredUpgradeItems.Add("Eitr", 5);
		armorStormcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStormcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorStormcallerTome_DO = new Item("magic_supremacy", "ArmorStormcallerTome_DO");
		armorStormcallerTome_DO.Crafting.Add("MagicWeaver_DO", 6);
		armorStormcallerTome_DO.RequiredItems.Add("PageArcane_DO", 10);
		armorStormcallerTome_DO.RequiredItems.Add("SpiritStorm_DO", 10);
		armorStormcallerTome_DO.RequiredItems.Add("Eitr", 6);
		armorStormcallerTome_DO.RequiredItems.Add("GemstoneBlue", 1);
		armorStormcallerTome_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorStormcallerTome_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Bloodcaller pieces use NornThread instead of eitr in both the craft and the upgrade
		// cost, at weaver level 4.
		var armorBloodcallerChest_DO = new Item("magic_supremacy", "ArmorBloodcallerChest_DO");
		armorBloodcallerChest_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorBloodcallerChest_DO.RequiredItems.Add("SpiritBlood_DO", 10);
		armorBloodcallerChest_DO.RequiredItems.Add("NornThread", 5);
		armorBloodcallerChest_DO.RequiredItems.Add("MooseHide", 6);
		armorBloodcallerChest_DO.RequiredItems.Add("Gold", 8);
		armorBloodcallerChest_DO.RequiredUpgradeItems.Add("SpiritBlood_DO", 5);
		armorBloodcallerChest_DO.RequiredUpgradeItems.Add("NornThread", 3);
		armorBloodcallerChest_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorBloodcallerChest_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorBloodcallerLegs_DO = new Item("magic_supremacy", "ArmorBloodcallerLegs_DO");
		armorBloodcallerLegs_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorBloodcallerLegs_DO.RequiredItems.Add("SpiritBlood_DO", 10);
		armorBloodcallerLegs_DO.RequiredItems.Add("NornThread", 5);
		armorBloodcallerLegs_DO.RequiredItems.Add("MooseHide", 6);
		armorBloodcallerLegs_DO.RequiredItems.Add("Gold", 4);
		armorBloodcallerLegs_DO.RequiredUpgradeItems.Add("SpiritBlood_DO", 5);
		armorBloodcallerLegs_DO.RequiredUpgradeItems.Add("NornThread", 3);
		armorBloodcallerLegs_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorBloodcallerLegs_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The helmet costs 12 spirits and upgrades with 6, more than the other Bloodcaller pieces'
		// 10 and 5, and it uses GiantBloodSack instead of hide and gold.
		var armorBloodcallerHelmet_DO = new Item("magic_supremacy", "ArmorBloodcallerHelmet_DO");
		armorBloodcallerHelmet_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorBloodcallerHelmet_DO.RequiredItems.Add("SpiritBlood_DO", 12);
		armorBloodcallerHelmet_DO.RequiredItems.Add("NornThread", 3);
		armorBloodcallerHelmet_DO.RequiredItems.Add("GiantBloodSack", 10);
		armorBloodcallerHelmet_DO.RequiredUpgradeItems.Add("SpiritBlood_DO", 6);
		armorBloodcallerHelmet_DO.RequiredUpgradeItems.Add("NornThread", 2);
		armorBloodcallerHelmet_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorBloodcallerHelmet_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var armorBloodcallerCape_DO = new Item("magic_supremacy", "ArmorBloodcallerCape_DO");
		armorBloodcallerCape_DO.Crafting.Add("MagicWeaver_DO", 4);
		armorBloodcallerCape_DO.RequiredItems.Add("SpiritBlood_DO", 10);
		armorBloodcallerCape_DO.RequiredItems.Add("NornThread", 6);
		armorBloodcallerCape_DO.RequiredItems.Add("MooseHide", 6);
		armorBloodcallerCape_DO.RequiredItems.Add("Gold", 8);
		armorBloodcallerCape_DO.RequiredUpgradeItems.Add("SpiritBlood_DO", 5);
		armorBloodcallerCape_DO.RequiredUpgradeItems.Add("NornThread", 3);
		armorBloodcallerCape_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorBloodcallerCape_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// At weaver level 7 this trinket has the highest station level of any recipe here, and
		// IsTomeItem does not match it.
		var armorBloodcallerTrinket_DO = new Item("magic_supremacy", "ArmorBloodcallerTrinket_DO");
		armorBloodcallerTrinket_DO.Crafting.Add("MagicWeaver_DO", 7);
		armorBloodcallerTrinket_DO.RequiredItems.Add("SpiritBlood_DO", 10);
		armorBloodcallerTrinket_DO.RequiredItems.Add("OrbThunderBlood", 1);
		armorBloodcallerTrinket_DO.RequiredItems.Add("Gold", 5);
		armorBloodcallerTrinket_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(armorBloodcallerTrinket_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Staffs follow the armour pattern. Most have a trophy or a rare material as a one-off
		// ingredient that does not appear in the upgrade list.
		var staffTotemcallerTotem_DO = new Item("magic_supremacy", "StaffTotemcallerTotem_DO");
		staffTotemcallerTotem_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffTotemcallerTotem_DO.RequiredItems.Add("TrophyFrostTroll", 1);
		staffTotemcallerTotem_DO.RequiredItems.Add("SpiritTotem_DO", 8);
		staffTotemcallerTotem_DO.RequiredItems.Add("DimEitr_DO", 4);
		staffTotemcallerTotem_DO.RequiredItems.Add("RoundLog", 8);
		staffTotemcallerTotem_DO.RequiredUpgradeItems.Add("SpiritTotem_DO", 4);
		staffTotemcallerTotem_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		staffTotemcallerTotem_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffTotemcallerTotem_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Both Totemcaller staffs share the upgrade cost of 4 spirits and 2 dim eitr and differ
		// only in their one-off ingredient.
		var staffTotemcallerBoomerang_DO = new Item("magic_supremacy", "StaffTotemcallerBoomerang_DO");
		staffTotemcallerBoomerang_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffTotemcallerBoomerang_DO.RequiredItems.Add("AncientSeed", 8);
		staffTotemcallerBoomerang_DO.RequiredItems.Add("SpiritTotem_DO", 8);
		staffTotemcallerBoomerang_DO.RequiredItems.Add("DimEitr_DO", 4);
		staffTotemcallerBoomerang_DO.RequiredItems.Add("RoundLog", 6);
		staffTotemcallerBoomerang_DO.RequiredUpgradeItems.Add("SpiritTotem_DO", 4);
		staffTotemcallerBoomerang_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		staffTotemcallerBoomerang_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffTotemcallerBoomerang_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffMushroomcallerMushroom_DO = new Item("magic_supremacy", "StaffMushroomcallerMushroom_DO");
		staffMushroomcallerMushroom_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffMushroomcallerMushroom_DO.RequiredItems.Add("MushroomYellow", 18);
		staffMushroomcallerMushroom_DO.RequiredItems.Add("SpiritMushroom_DO", 8);
		staffMushroomcallerMushroom_DO.RequiredItems.Add("DimEitr_DO", 4);
		staffMushroomcallerMushroom_DO.RequiredItems.Add("RoundLog", 8);
		staffMushroomcallerMushroom_DO.RequiredUpgradeItems.Add("SpiritMushroom_DO", 4);
		staffMushroomcallerMushroom_DO.RequiredUpgradeItems.Add("DimEitr_DO", 2);
		staffMushroomcallerMushroom_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffMushroomcallerMushroom_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The Deathcaller staff takes 10 spirits and 6 dim eitr, with upgrades of 5 and 3, the
		// same split used by the two frost weapons below.
		var staffDeathcallerBlaster_DO = new Item("magic_supremacy", "StaffDeathcallerBlaster_DO");
		staffDeathcallerBlaster_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffDeathcallerBlaster_DO.RequiredItems.Add("TrophyDraugrElite", 1);
		staffDeathcallerBlaster_DO.RequiredItems.Add("SpiritDeath_DO", 10);
		staffDeathcallerBlaster_DO.RequiredItems.Add("DimEitr_DO", 6);
		staffDeathcallerBlaster_DO.RequiredItems.Add("Iron", 16);
		staffDeathcallerBlaster_DO.RequiredUpgradeItems.Add("SpiritDeath_DO", 5);
		staffDeathcallerBlaster_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		staffDeathcallerBlaster_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffDeathcallerBlaster_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var bowFrostcallerIce_DO = new Item("magic_supremacy", "BowFrostcallerIce_DO");
		bowFrostcallerIce_DO.Crafting.Add("MagicWeaver_DO", 1);
		bowFrostcallerIce_DO.RequiredItems.Add("FreezeGland", 20);
		bowFrostcallerIce_DO.RequiredItems.Add("SpiritFrost_DO", 10);
		bowFrostcallerIce_DO.RequiredItems.Add("DimEitr_DO", 6);
		bowFrostcallerIce_DO.RequiredItems.Add("Crystal", 50);
		bowFrostcallerIce_DO.RequiredUpgradeItems.Add("SpiritFrost_DO", 5);
		bowFrostcallerIce_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		bowFrostcallerIce_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(bowFrostcallerIce_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffFrostcallerShotgun_DO = new Item("magic_supremacy", "StaffFrostcallerShotgun_DO");
		staffFrostcallerShotgun_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffFrostcallerShotgun_DO.RequiredItems.Add("TrophyHatchling", 3);
		staffFrostcallerShotgun_DO.RequiredItems.Add("SpiritFrost_DO", 10);
		staffFrostcallerShotgun_DO.RequiredItems.Add("DimEitr_DO", 6);
		staffFrostcallerShotgun_DO.RequiredItems.Add("Silver", 18);
		staffFrostcallerShotgun_DO.RequiredUpgradeItems.Add("SpiritFrost_DO", 5);
		staffFrostcallerShotgun_DO.RequiredUpgradeItems.Add("DimEitr_DO", 3);
		staffFrostcallerShotgun_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffFrostcallerShotgun_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Firecaller weapons raise dim eitr to 8 with an upgrade of 4. The blaster's 20
		// SurtlingCore and 24 BlackMetal are paid once.
		var staffFirecallerBlaster_DO = new Item("magic_supremacy", "StaffFirecallerBlaster_DO");
		staffFirecallerBlaster_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffFirecallerBlaster_DO.RequiredItems.Add("SurtlingCore", 20);
		staffFirecallerBlaster_DO.RequiredItems.Add("SpiritFire_DO", 10);
		staffFirecallerBlaster_DO.RequiredItems.Add("DimEitr_DO", 8);
		staffFirecallerBlaster_DO.RequiredItems.Add("BlackMetal", 24);
		staffFirecallerBlaster_DO.RequiredUpgradeItems.Add("SpiritFire_DO", 5);
		staffFirecallerBlaster_DO.RequiredUpgradeItems.Add("DimEitr_DO", 4);
		staffFirecallerBlaster_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffFirecallerBlaster_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffFirecallerRing_DO = new Item("magic_supremacy", "StaffFirecallerRing_DO");
		staffFirecallerRing_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffFirecallerRing_DO.RequiredItems.Add("TrophyGoblinShaman", 1);
		staffFirecallerRing_DO.RequiredItems.Add("SpiritFire_DO", 10);
		staffFirecallerRing_DO.RequiredItems.Add("DimEitr_DO", 8);
		staffFirecallerRing_DO.RequiredItems.Add("BlackMetal", 18);
		staffFirecallerRing_DO.RequiredUpgradeItems.Add("SpiritFire_DO", 5);
		staffFirecallerRing_DO.RequiredUpgradeItems.Add("DimEitr_DO", 4);
		staffFirecallerRing_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffFirecallerRing_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffStonecallerBurst_DO = new Item("magic_supremacy", "StaffStonecallerBurst_DO");
		staffStonecallerBurst_DO.Crafting.Add("MagicWeaver_DO", 1);
		staffStonecallerBurst_DO.RequiredItems.Add("TrophyGoblinBrute", 1);
		staffStonecallerBurst_DO.RequiredItems.Add("SpiritStone_DO", 10);
		staffStonecallerBurst_DO.RequiredItems.Add("DimEitr_DO", 8);
		staffStonecallerBurst_DO.RequiredItems.Add("Stone", 150);
		staffStonecallerBurst_DO.RequiredUpgradeItems.Add("SpiritStone_DO", 5);
		staffStonecallerBurst_DO.RequiredUpgradeItems.Add("DimEitr_DO", 4);
		staffStonecallerBurst_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffStonecallerBurst_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Wind and light staffs upgrade with 5 spirits and 8 Eitr, half of the 16 Eitr the first
		// craft takes.
		var staffWindcallerBuff_DO = new Item("magic_supremacy", "StaffWindcallerBuff_DO");
		staffWindcallerBuff_DO.Crafting.Add("MagicWeaver_DO", 2);
		staffWindcallerBuff_DO.RequiredItems.Add("TrophyGjall", 1);
		staffWindcallerBuff_DO.RequiredItems.Add("SpiritWind_DO", 12);
		staffWindcallerBuff_DO.RequiredItems.Add("Eitr", 16);
		staffWindcallerBuff_DO.RequiredItems.Add("YggdrasilWood", 20);
		staffWindcallerBuff_DO.RequiredUpgradeItems.Add("SpiritWind_DO", 5);
		staffWindcallerBuff_DO.RequiredUpgradeItems.Add("Eitr", 8);
		staffWindcallerBuff_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffWindcallerBuff_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// The sphere and heal staffs have identical recipes except for their first ingredient:
		// Jotun puffs here and a Seeker trophy there.
		var staffLightcallerSphere_DO = new Item("magic_supremacy", "StaffLightcallerSphere_DO");
		staffLightcallerSphere_DO.Crafting.Add("MagicWeaver_DO", 2);
		staffLightcallerSphere_DO.RequiredItems.Add("MushroomJotunPuffs", 30);
		staffLightcallerSphere_DO.RequiredItems.Add("SpiritLight_DO", 12);
		staffLightcallerSphere_DO.RequiredItems.Add("Eitr", 16);
		staffLightcallerSphere_DO.RequiredItems.Add("Bronze", 24);
		staffLightcallerSphere_DO.RequiredUpgradeItems.Add("SpiritLight_DO", 5);
		staffLightcallerSphere_DO.RequiredUpgradeItems.Add("Eitr", 8);
		staffLightcallerSphere_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffLightcallerSphere_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffLightcallerHeal_DO = new Item("magic_supremacy", "StaffLightcallerHeal_DO");
		staffLightcallerHeal_DO.Crafting.Add("MagicWeaver_DO", 2);
		staffLightcallerHeal_DO.RequiredItems.Add("TrophySeeker", 1);
		staffLightcallerHeal_DO.RequiredItems.Add("SpiritLight_DO", 12);
		staffLightcallerHeal_DO.RequiredItems.Add("Eitr", 16);
		staffLightcallerHeal_DO.RequiredItems.Add("Bronze", 24);
		staffLightcallerHeal_DO.RequiredUpgradeItems.Add("SpiritLight_DO", 5);
		staffLightcallerHeal_DO.RequiredUpgradeItems.Add("Eitr", 8);
		staffLightcallerHeal_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffLightcallerHeal_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffStormcallerSphere_DO = new Item("magic_supremacy", "StaffStormcallerSphere_DO");
		staffStormcallerSphere_DO.Crafting.Add("MagicWeaver_DO", 3);
		staffStormcallerSphere_DO.RequiredItems.Add("GemstoneBlue", 1);
		staffStormcallerSphere_DO.RequiredItems.Add("SpiritStorm_DO", 14);
		staffStormcallerSphere_DO.RequiredItems.Add("Eitr", 16);
		staffStormcallerSphere_DO.RequiredItems.Add("FlametalNew", 10);
		staffStormcallerSphere_DO.RequiredUpgradeItems.Add("SpiritStorm_DO", 6);
		staffStormcallerSphere_DO.RequiredUpgradeItems.Add("Eitr", 8);
		// Unlike the earlier staffs, both Stormcaller staffs also put their gem, GemstoneBlue, in
		// the upgrade list, so each upgrade needs one more gem.
		staffStormcallerSphere_DO.RequiredUpgradeItems.Add("GemstoneBlue", 1);
		staffStormcallerSphere_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffStormcallerSphere_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffStormcallerShocker_DO = new Item("magic_supremacy", "StaffStormcallerShocker_DO");
		staffStormcallerShocker_DO.Crafting.Add("MagicWeaver_DO", 3);
		staffStormcallerShocker_DO.RequiredItems.Add("GemstoneBlue", 1);
		staffStormcallerShocker_DO.RequiredItems.Add("SpiritStorm_DO", 14);
		staffStormcallerShocker_DO.RequiredItems.Add("Eitr", 16);
		staffStormcallerShocker_DO.RequiredItems.Add("FlametalNew", 10);
		staffStormcallerShocker_DO.RequiredUpgradeItems.Add("SpiritStorm_DO", 6);
		staffStormcallerShocker_DO.RequiredUpgradeItems.Add("Eitr", 8);
		staffStormcallerShocker_DO.RequiredUpgradeItems.Add("GemstoneBlue", 1);
		staffStormcallerShocker_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffStormcallerShocker_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		var staffBloodcallerShotgun_DO = new Item("magic_supremacy", "StaffBloodcallerShotgun_DO");
		staffBloodcallerShotgun_DO.Crafting.Add("MagicWeaver_DO", 4);
		staffBloodcallerShotgun_DO.RequiredItems.Add("OrbThunderBlood", 1);
		staffBloodcallerShotgun_DO.RequiredItems.Add("SpiritBlood_DO", 14);
		staffBloodcallerShotgun_DO.RequiredItems.Add("NornThread", 5);
		staffBloodcallerShotgun_DO.RequiredItems.Add("Gold", 10);
		staffBloodcallerShotgun_DO.RequiredUpgradeItems.Add("SpiritBlood_DO", 6);
		staffBloodcallerShotgun_DO.RequiredUpgradeItems.Add("NornThread", 2);
		// The Bloodcaller staffs do the same with OrbThunderBlood: one to craft and one more in
		// the upgrade cost.
		staffBloodcallerShotgun_DO.RequiredUpgradeItems.Add("OrbThunderBlood", 1);
		staffBloodcallerShotgun_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffBloodcallerShotgun_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Same frame as the shotgun staff, except that GiantBloodSack replaces NornThread in both
		// lists.
		var staffBloodcallerHeal_DO = new Item("magic_supremacy", "StaffBloodcallerHeal_DO");
		staffBloodcallerHeal_DO.Crafting.Add("MagicWeaver_DO", 4);
		staffBloodcallerHeal_DO.RequiredItems.Add("OrbThunderBlood", 1);
		staffBloodcallerHeal_DO.RequiredItems.Add("SpiritBlood_DO", 14);
		staffBloodcallerHeal_DO.RequiredItems.Add("GiantBloodSack", 6);
		staffBloodcallerHeal_DO.RequiredItems.Add("Gold", 10);
		staffBloodcallerHeal_DO.RequiredUpgradeItems.Add("SpiritBlood_DO", 6);
		staffBloodcallerHeal_DO.RequiredUpgradeItems.Add("GiantBloodSack", 2);
		staffBloodcallerHeal_DO.RequiredUpgradeItems.Add("OrbThunderBlood", 1);
		staffBloodcallerHeal_DO.CraftAmount = 1;
		MaterialReplacer.RegisterGameObjectForShaderSwap(staffBloodcallerHeal_DO.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

		// Checked at runtime because the inventory plugin is only a soft dependency. Its AddSlot
		// API is called only after IsLoaded reports that plugin present.
		if (AzuExtendedPlayerInventory.API.IsLoaded())
		{
			// AddSlot receives a localisation token for the slot name, a getter for the equipped
			// tome and the predicate that decides which items fit, and both delegates rely on the
			// name list in IsTomeItem. The returned flag is only logged, so a failed add does not
			// stop Awake.
			bool success = AzuExtendedPlayerInventory.API.AddSlot("$tome_DO", GetEquippedTomeItem, IsTomeItem);
			Magic_SupremacyLogger.LogInfo($"[Tome] AzuExtendedPlayerInventory detected. Tome slot added: {success}");
		}
		else
		{
			// This branch only logs; it registers no slot.
			Magic_SupremacyLogger.LogInfo("[Tome] AzuExtendedPlayerInventory not detected. Falling back to Utility slot.");
		}

		// Finish texture quality loading
		TextureQualitySystem.Finish();

		// PatchAll scans this assembly for Harmony patch classes and applies them under ModGUID.
		// It runs only after all content above has been declared.
		Assembly assembly = Assembly.GetExecutingAssembly();
		_harmony.PatchAll(assembly);
		// The watcher starts last, so editing the file during startup triggers no reload while
		// Awake is still binding entries.
		SetupWatcher();
	}

	/// <summary>
	/// Runs when Unity destroys the plugin object. Saving writes the current value of every bound
	/// entry back to the .cfg file.
	/// </summary>
	private void OnDestroy()
	{
		Config.Save();
	}

	/// <summary>
	/// Watches the BepInEx config folder for this plugin's file name. The watcher is kept in
	/// _configWatcher so it stays referenced; a second call would replace that reference with a new
	/// watcher.
	/// </summary>
	private void SetupWatcher()
	{
		// The folder and the file-name filter are fixed when the watcher is constructed.
		FileSystemWatcher watcher = _configWatcher = new(BepInEx.Paths.ConfigPath, ConfigFileName);
		// Changed, Created and Renamed all trigger a reload, because editors that save by writing
		// a temporary file and renaming it raise Renamed or Created instead of Changed.
		watcher.Changed += ReadConfigValues;
		watcher.Created += ReadConfigValues;
		watcher.Renamed += ReadConfigValues;
		// With subdirectories included, a file of the same name in a subfolder also raises events,
		// but ReadConfigValues only ever reloads the top-level file at ConfigFileFullPath.
		watcher.IncludeSubdirectories = true;
		// Events are delivered through BepInEx's synchronizing object, which runs them on the
		// Unity main thread instead of a thread-pool thread, so Config.Reload runs on the same
		// thread as the game code that reads the entries.
		watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
		// Raising is switched on only after the handlers and the synchronizing object are in
		// place, so no event arrives unhandled or on the wrong thread.
		watcher.EnableRaisingEvents = true;
	}
	/// <summary>
	/// Handles all three watcher events. The event arguments are ignored and the same fixed file is
	/// reloaded each time, and because one save can raise several events, a single edit may reload
	/// more than once.
	/// </summary>
	private void ReadConfigValues(object sender, FileSystemEventArgs e)
	{
		// A rename or delete-and-recreate can leave no file at that moment, so the method returns
		// instead of reloading from a missing file.
		if (!File.Exists(ConfigFileFullPath)) return;
		try
		{
			Magic_SupremacyLogger.LogDebug("ReadConfigValues called");
			// Reload rereads the whole file into the bound entries. Static copies taken in Awake,
			// such as EnableGeneratedConfigs, keep their startup values.
			Config.Reload();
		}
		catch
		{
			// Any exception from the reload, for example a file still locked by the editor that is
			// writing it, is caught and reported in two log lines, so a bad edit does not throw
			// out of the event handler.
			Magic_SupremacyLogger.LogError($"There was an issue loading your {ConfigFileName}");
			Magic_SupremacyLogger.LogError("Please check your config entries for spelling and format!");
		}
	}

	#region ConfigOptions

	/// <summary>
	/// Binds an entry and registers it with ServerSync in one step. The description gets a suffix
	/// that tells users whether the server's value applies, acceptable values and tags are carried
	/// over, and SynchronizedConfig follows the same flag, so the text and the behaviour stay in
	/// step.
	/// </summary>
	private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description,
		bool synchronizedSetting = true)
	{
		// For example, a description of "X" with synchronizedSetting true becomes "X [Synced with
		// Server]", and with false it becomes "X [Not Synced with Server]".
		ConfigDescription extendedDescription =
			new(
				description.Description +
				(synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
				description.AcceptableValues, description.Tags);
		// Bound on the plugin's own Config, so the entry lands in the GUID-named file that the
		// watcher above observes. Binding the same section and key again returns the existing
		// entry instead of creating a second one.
		ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

		// Every entry made here is added to ConfigSync, even an unsynced one; the flag on the next
		// line decides whether the server's value overrides the local one.
		SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
		syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

		// Returns the bound entry, not the synced wrapper, so callers read Value as usual, and on
		// synced entries that value is the one ServerSync applies.
		return configEntry;
	}

	/// <summary>
	/// String overload that wraps the description in a ConfigDescription with no acceptable values
	/// or tags. synchronizedSetting still defaults to true, so a call that omits it creates a
	/// synced entry.
	/// </summary>
	private ConfigEntry<T> config<T>(string group, string name, T value, string description,
		bool synchronizedSetting = true) =>
		config(group, name, value, new ConfigDescription(description), synchronizedSetting);

	#endregion

	/// <summary>
	/// Getter handed to the extra tome slot. It returns the first equipped item that IsTomeItem
	/// accepts, or null when none is equipped.
	/// </summary>
	private static ItemDrop.ItemData? GetEquippedTomeItem(Player player)
	{
		// Unity's overloaded equality also treats a destroyed Player as null, so a player object
		// destroyed mid-session yields null here too.
		if (player == null)
		{
			return null;
		}

		// FirstOrDefault stops at the first equipped item that passes the tome test, so if two
		// were equipped at once, only the first in the inventory's order is returned.
		return player.GetInventory().GetEquippedItems()
			.FirstOrDefault(IsTomeItem);
	}

	/// <summary>
	/// Decides tome status only by the drop prefab's name, matched exactly against seven names. The
	/// totem and wind utilities, the blood trinket and the inspiration trinkets are not tomes by
	/// this test, so this predicate never places them in the tome slot.
	/// </summary>
	internal static bool IsTomeItem(ItemDrop.ItemData item)
	{
		// An item without a drop prefab has no name to compare, so it is treated as not a tome
		// instead of throwing.
		if (item == null || item.m_dropPrefab == null)
		{
			return false;
		}

		// Prefab names are compared, not display names, so translations cannot change the result,
		// but renaming a tome prefab removes it from the list without any error.
		return item.m_dropPrefab.name switch
		{
			"ArmorMushroomcallerTome_DO" or "ArmorDeathcallerTome_DO" or "ArmorFrostcallerTome_DO"
			or "ArmorStonecallerTome_DO" or "ArmorLightcallerTome_DO" or "ArmorStormcallerTome_DO"
			or "ArmorFirecallerTome_DO" => true,
			_ => false
		};
	}
}

/// <summary>
/// Shape expected by BepInEx's ConfigurationManager, which looks among an entry's tags for an
/// object of this name and reads these fields by reflection. A field left null keeps the manager's
/// default for that setting.
/// </summary>
internal class ConfigurationManagerAttributes
{
	/// <summary>
	/// The fields are set by whoever builds the object and read only through reflection, which is
	/// why they carry UsedImplicitly.
	/// </summary>
	[UsedImplicitly] public int? Order;
	[UsedImplicitly] public bool? Browsable;
	[UsedImplicitly] public string? Category;
	/// <summary>
	/// A CustomDrawer replaces the manager's own editor for the entry with this callback, which
	/// receives the entry being drawn.
	/// </summary>
	[UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer;
	[UsedImplicitly] public string? DispName;
	[UsedImplicitly] public bool? HideDefaultButton;
	[UsedImplicitly] public bool? HideSettingName;
}
