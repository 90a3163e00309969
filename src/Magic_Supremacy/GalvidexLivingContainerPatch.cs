using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace Magic_Supremacy;

[HarmonyPatch]
public static class ContainerInitialLoot
{
    /// <summary>
    /// Replaces the container's default drop list before the game rolls it, using the loot table
    /// configured for that Riko.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    [HarmonyPrefix]
    private static void AddDefaultItems_Prefix(Container __instance)
    {
        if (__instance == null) return;

        var nview = __instance.GetComponent<ZNetView>();
        // Only the owning instance rewrites the drops, so one client decides the roll.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

        // Needed to resolve item prefab names below.
        if (ObjectDB.instance == null) return;

        // Ellenôrizd, hogy ez-e a Riko spawnolt container-e
        var rikoId = GetRikoIdFromContainerPrefab(Utils.GetPrefabName(__instance.gameObject.name));
        if (string.IsNullOrEmpty(rikoId)) return;

        // A Riko id without a registered config keeps the prefab's own drops. Keys are
        // case-sensitive.
        if (!LivingContainerConfig.RikoConfigs.TryGetValue(rikoId, out var cfg)) return;

        var dropTable = __instance.m_defaultItems;
        if (dropTable == null) return;

        // Beállítjuk a loot tábla item-jeit a prefab config alapján
        var lootTableText = cfg.LootTable?.Value ?? string.Empty;
        // An empty table returns before Clear, so the prefab's original drops stay in use.
        if (string.IsNullOrWhiteSpace(lootTableText)) return;

        // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF and LF text alike.
        var entries = lootTableText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        dropTable.m_drops.Clear();

        foreach (var entry in entries)
        {
            var trimmed = entry.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith("//")) continue;

            var parts = trimmed.Split(',');
            // Lines with fewer than four fields are skipped, and fields after the fourth are
            // ignored.
            if (parts.Length < 4) continue;

            var prefabName = parts[0].Trim();
            if (!int.TryParse(parts[1].Trim(), out var stackMin)) continue;
            if (!int.TryParse(parts[2].Trim(), out var stackMax)) continue;
            // The invariant culture makes "0.5" parse on systems whose decimal separator is a
            // comma.
            if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var weight)) continue;

            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // Unknown prefab names are dropped without notice. If every line is skipped, the table
            // stays empty.
            if (prefab == null) continue;

            // Example: "Tar,6,10,8" gives stacks of 6 to 10 with weight 8. "X,3,1,5" gives
            // stackMin 3 and stackMax 3. A negative weight becomes 0.
            var dropData = new DropTable.DropData
            {
                m_item = prefab,
                m_stackMin = Mathf.Max(1, stackMin),
                m_stackMax = Mathf.Max(stackMin, stackMax),
                m_weight = Mathf.Max(0f, weight),
                m_dontScale = false
            };

            dropTable.m_drops.Add(dropData);
        }
    }

    /// <summary>
    /// Visszaad egy Riko azonosítót (pl. "Blackforest") a container prefab nevéből.
    /// </summary>
    private static string GetRikoIdFromContainerPrefab(string containerPrefabName)
    {
        // A container prefab neve pl. "EncounterCreatureRikoBlackforest_DO",
        // az ID pedig a prefix és a "_DO" közötti rész
        if (string.IsNullOrEmpty(containerPrefabName)) return string.Empty;

        // Ellenõrizd, hogy tartalmaz-e Riko-hoz kapcsolódó kulcsszavakat
        if (!containerPrefabName.StartsWith("EncounterCreatureRiko") || !containerPrefabName.EndsWith("_DO")) return string.Empty;

        // Visszaadjuk az ID-t kinyerve a prefab névbõl
        // Például: "EncounterCreatureRikoBlackforest_DO" -> "Blackforest"
        return containerPrefabName.Substring("EncounterCreatureRiko".Length, containerPrefabName.Length - "EncounterCreatureRiko".Length - "_DO".Length);
    }
}

/// <summary>
/// Riko (Living Containers) encounter configuration.
///
/// Riko encounters allow spawning special containers with custom inventory,
/// loot tables and encounter-specific behaviour.
///
/// Each encounter has:
/// - spawn settings (interval, chance, world limit)
/// - distance / altitude requirements
/// - custom container layout
/// - custom loot table
///
/// The configuration is split into:
/// - Global settings (applied together)
/// - Individual encounter settings (for building own mix of Rikos)
///
/// The loot table is stored as a multi-line /n/r string list of items in the following case:
/// The list contains:
/// - item prefab
/// - amount range
/// - drop ratio
///
/// Ratio (not chance) is compared between entries.
/// Any values can be used, not only 0-1.
/// Only the ratio matters.
/// </summary>
internal static class LivingContainerConfig
{
    /// <summary>
    /// Per-Riko encounter settings.
    /// Each encounter type can define a different inventory size and loot range.
    ///
    /// The settings are stored in the config section "Riko - {display name}"
    /// (e.g. [Riko - Black Forest]).
    /// </summary>
    internal class RikoSpawnConfig
    {
        /// <summary>Seconds between Riko spawn checks</summary>
        public ConfigEntry<float> CheckInterval;

        /// <summary>Chance check for Riko spawning</summary>
        public ConfigEntry<float> SpawnChance;

        /// <summary>Limit how many riko encounters can exist at the same time</summary>
        public ConfigEntry<int> MaxInWorld;

        /// <summary>Minimum distance between player and Riko spawn location</summary>
        public ConfigEntry<float> MinDistance;

        /// <summary>Maximum distance between player and Riko spawn location</summary>
        public ConfigEntry<float> MaxDistance;

        /// <summary>Spawn location requirement</summary>
        public ConfigEntry<float> MinAltitude;

        /// <summary>Spawn location requirement</summary>
        public ConfigEntry<float> MaxAltitude;

        /// <summary>Width of the spawned riko container</summary>
        public ConfigEntry<int> ContainerWidth;

        /// <summary>Height of the spawned riko container</summary>
        public ConfigEntry<int> ContainerHeight;

        /// <summary>Minimum item count which must be placed in the spawned container</summary>
        public ConfigEntry<int> ContainerLootMin;

        /// <summary>Maximum item count which can be placed in the spawned container</summary>
        public ConfigEntry<int> ContainerLootMax;

        /// <summary>
        /// Multi-line /n/r string list of items in the following case:
        /// The list contains:
        /// - item prefab
        /// - amount range
        /// - drop ratio
        ///
        /// Ratio (not chance) is compared between entries.
        /// Any values can be used, not only 0-1.
        /// Only the ratio matters.
        /// </summary>
        public ConfigEntry<string> LootTable;
    }

    /// <summary>
    /// Null until Init runs, so IsRikoEnabled returns false before then.
    /// </summary>
    private static ConfigEntry<Magic_SupremacyPlugin.Toggle> _rikoEnabled;

    private static ConfigFile _config;
    private static ConfigSync _configSync;

    /// <summary>
    /// Returns true if the global Riko system is enabled.
    /// </summary>
    internal static bool IsRikoEnabled()
    {
        return _rikoEnabled != null &&
               _rikoEnabled.Value == Magic_SupremacyPlugin.Toggle.On;
    }

    /// <summary>
    /// Riko encounters registered by the system.
    /// Key = encounter identifier (e.g. Blackforest)
    /// Value = encounter configuration
    /// </summary>
    internal static readonly Dictionary<string, RikoSpawnConfig> RikoConfigs = new();

    /// <summary>
    /// One entry per line, as prefab,min,max,weight. Leading spaces are trimmed by the parser. The
    /// weights here add up to 64, so the cookie line wins about 12/64 ≈ 18.75% of picks.
    /// </summary>
    private const string DefaultLoot_Blackforest =
@"FoodEitrBlackforestCookieRiko_DO,2,4,12
    DimEitrRemnant_DO,1,3,10
    PageArcane_DO,1,2,3
    SpiritTotem_DO,1,3,10
    SpiritMushroom_DO,1,3,10
    ShipRope_DO,1,2,4
    SurtlingCore,1,2,8
    Coins,1,50,7";

    private const string DefaultLoot_Swamp =
@"FoodEitrSwampCookieRiko_DO,2,4,10
    DimEitrRemnant_DO,1,3,10
    PageArcane_DO,1,2,3
    SpiritDeath_DO,1,3,10
    ShipRope_DO,1,2,4
    Chain,1,4,8
    Coins,1,50,7";

    private const string DefaultLoot_Mountain =
@"FoodEitrMountainCookieRiko_DO,2,4,10
    DimEitrRemnant_DO,1,3,10
    PageArcane_DO,1,2,3
    SpiritFrost_DO,1,3,10
    ShipRope_DO,1,2,4
    JuteRed,2,5,7
    Coins,1,75,7";

    private const string DefaultLoot_Plains =
@"FoodEitrPlainsCookieRiko_DO,2,4,10
    DimEitrRemnant_DO,1,3,10
    PageArcane_DO,1,2,3
    SpiritFire_DO,1,3,10
    SpiritStone_DO,1,3,10
    ShipRope_DO,1,2,4
    Tar,6,10,8
    Coins,1,75,7";

    private const string DefaultLoot_Mistlands =
@"FoodEitrMistlandsCookieRiko_DO,1,4,12
    PageArcane_DO,1,2,3
    SpiritWind_DO,1,3,10
    SpiritLight_DO,1,3,10
    ShipRope_DO,1,2,4
    Softtissue,1,3,6
    RoyalJelly,2,6,8
    DvergrNeedle,1,1,1
    JuteBlue,2,5,7
    Coins,1,100,7";

    private const string DefaultLoot_Ashlands =
@"FoodEitrAshlandsCookieRiko_DO,1,4,10
    PageArcane_DO,1,2,3
    SpiritStorm_DO,1,3,10
    ShipRope_DO,1,2,4
    Softtissue,2,5,8
    CharcoalResin,2,6,12
    MoltenCore,1,2,3
    CelestialFeather,1,1,2
    GemstoneCelestine_DO,1,1,1
    GemstoneCryolite_DO,1,1,1
    Coins,1,150,7";

    /// <summary>
    /// Initializes the configuration system for all Riko encounters.
    /// Must be called once during plugin initialization.
    /// </summary>
    /// <param name="config">BepInEx configuration file</param>
    /// <param name="configSync">ServerSync instance for synchronizing configs</param>
    internal static void Init(ConfigFile config, ConfigSync configSync)
    {
        // These must be set before the Create calls, because Bind and every AddConfigEntry use
        // them.
        _config = config;
        _configSync = configSync;

        CreateGlobalConfig();
        CreateRikoConfigs();
    }

    /// <summary>
    /// Creates the global Riko enable/disable config.
    /// </summary>
    private static void CreateGlobalConfig()
    {
        // Order 100 ranks this above every per-Riko entry, whose orders run from 80 down to 10.
        _rikoEnabled = _config.Bind(
            "Riko - General",
            "Enabled",
            Magic_SupremacyPlugin.Toggle.On,
            new ConfigDescription(
                "Enable or disable Riko encounters entirely.",
                null,
                new ConfigurationManagerAttributes { Order = 100 }
            )
        );

        // Sync global config with server
        _configSync.AddConfigEntry(_rikoEnabled);
    }

    /// <summary>
    /// Creates configuration entries for every supported Riko encounter type.
    /// Each encounter has its own spawn rules and container settings.
    /// </summary>
    private static void CreateRikoConfigs()
    {
        CreateRiko("Blackforest", "Black Forest",
            checkInterval: 480,
            spawnChance: .2f,
            maxInWorld: 3,
            minDistance: 18,
            maxDistance: 36,
            minAltitude: 0,
            maxAltitude: 2000,
            containerWidth: 4,
            containerHeight: 1,
            lootMin: 3,
            lootMax: 4,
            DefaultLoot_Blackforest);

        CreateRiko("Swamp", "Swamp",
            checkInterval: 480,
            spawnChance: .2f,
            maxInWorld: 3,
            minDistance: 18,
            maxDistance: 36,
            minAltitude: -1,
            maxAltitude: 2000,
            containerWidth: 4,
            containerHeight: 1,
            lootMin: 3,
            lootMax: 4,
            DefaultLoot_Swamp);

        CreateRiko("Mountain", "Mountain",
            checkInterval: 480,
            spawnChance: .2f,
            maxInWorld: 3,
            minDistance: 18,
            maxDistance: 36,
            minAltitude: 10,
            maxAltitude: 2000,
            containerWidth: 4,
            containerHeight: 1,
            lootMin: 3,
            lootMax: 4,
            DefaultLoot_Mountain);

        CreateRiko("Plains", "Plains",
            checkInterval: 480,
            spawnChance: .2f,
            maxInWorld: 3,
            minDistance: 18,
            maxDistance: 36,
            minAltitude: 0,
            maxAltitude: 2000,
            containerWidth: 4,
            containerHeight: 1,
            lootMin: 3,
            lootMax: 4,
            DefaultLoot_Plains);

        CreateRiko("Mistlands", "Mistlands",
            checkInterval: 420,
            spawnChance: .2f,
            maxInWorld: 3,
            minDistance: 15,
            maxDistance: 40,
            minAltitude: 12,
            maxAltitude: 2000,
            containerWidth: 4,
            containerHeight: 1,
            lootMin: 2,
            lootMax: 4,
            DefaultLoot_Mistlands);

        CreateRiko("Ashlands", "Ashlands",
            checkInterval: 540,
            spawnChance: .2f,
            maxInWorld: 3,
            minDistance: 18,
            maxDistance: 36,
            minAltitude: 0,
            maxAltitude: 2000,
            containerWidth: 4,
            containerHeight: 1,
            lootMin: 2,
            lootMax: 3,
            DefaultLoot_Ashlands);
    }

    /// <summary>
    /// Creates configuration entries for a single Riko encounter.
    /// </summary>
    /// <param name="id">
    /// Internal encounter identifier used by code (e.g. Blackforest).
    /// </param>
    /// <param name="displayName">
    /// Name shown in the BepInEx configuration UI section.
    /// </param>
    /// <param name="checkInterval">
    /// How often the system checks whether Riko should spawn (seconds).
    /// </param>
    /// <param name="spawnChance">
    /// Chance for Riko to appear on each spawn interval.
    /// Value between 0 and 1.
    /// </param>
    /// <param name="maxInWorld">
    /// Maximum number of this Riko encounter allowed simultaneously in the world.
    /// </param>
    /// <param name="minDistance">
    /// Minimum distance from the player where Riko can spawn.
    /// </param>
    /// <param name="maxDistance">
    /// Maximum distance from the player where Riko can spawn.
    /// </param>
    /// <param name="minAltitude">
    /// Minimum terrain altitude required for Riko spawn.
    /// </param>
    /// <param name="maxAltitude">
    /// Maximum terrain altitude allowed for Riko spawn.
    /// </param>
    /// <param name="containerWidth">
    /// Width of Riko container inventory (slots horizontally).
    /// </param>
    /// <param name="containerHeight">
    /// Height of Riko container inventory (slots vertically).
    /// </param>
    /// <param name="lootMin">
    /// Minimum number of loot items inside the container.
    /// </param>
    /// <param name="lootMax">
    /// Maximum number of loot items inside the container.
    /// </param>
    /// <param name="defaultLoot">
    /// Default multi-line loot table.
    /// Format: prefab_name,amountMin,amountMax,weight
    /// </param>
    private static void CreateRiko(string id, string displayName,
    float checkInterval, float spawnChance, int maxInWorld,
    float minDistance, float maxDistance, float minAltitude, float maxAltitude,
    int containerWidth, int containerHeight, int lootMin, int lootMax, string defaultLoot)
    {
        // Values are stored under the display name, not the id. Renaming displayName moves the
        // settings to a new section and falls back to the defaults.
        var section = $"Riko - {displayName}";

        // ConfigurationManager shows a higher Order first, so these entries appear in descending
        // order from 80 to 10.
        RikoSpawnConfig cfg = new()
        {
            CheckInterval = Bind(section, "Spawn Check Interval", checkInterval,
                "Seconds between spawn checks.\nApplied after the next Riko spawn check or after game restart.", 80),

            SpawnChance = Bind(section, "Spawn Chance", spawnChance,
                "Chance for Riko to appear on each spawn check.", 70),

            MaxInWorld = Bind(section, "Spawn Max In World", maxInWorld,
                "Maximum number of Riko encounters that can exist in the world at the same time.", 60),

            MinDistance = Bind(section, "Spawn Min Distance", minDistance,
                "Minimum distance from the player where Riko can spawn.", 50),

            MaxDistance = Bind(section, "Spawn Max Distance", maxDistance,
                "Maximum distance from the player where Riko can spawn.", 40),

            MinAltitude = Bind(section, "Spawn Min Altitude", minAltitude,
                "Minimum ground altitude required for Riko to spawn.", 30),

            MaxAltitude = Bind(section, "Spawn Max Altitude", maxAltitude,
                "Maximum ground altitude allowed for Riko to spawn.", 20),

            ContainerWidth = Bind(section, "Container Width", containerWidth,
                "Number of item slots horizontally.\nApplied only to newly spawned Riko.", 19),

            ContainerHeight = Bind(section, "Container Height", containerHeight,
                "Number of item slots vertically.\nApplied only to newly spawned Riko.", 18),

            ContainerLootMin = Bind(section, "Container Loot Min", lootMin,
                "Minimum number of loot items inside the container.\nApplied only to newly spawned Riko.", 17),

            ContainerLootMax = Bind(section, "Container Loot Max", lootMax,
                "Maximum number of loot items inside the container.\nApplied only to newly spawned Riko.", 16),

            LootTable = _config.Bind(section, "Loot Table", defaultLoot,
                new ConfigDescription(
                    "Ratio is compared between entries.\nAny values can be used. Only their ratio matters.\nHigher value = more common loot.",
                    null,
                    new ConfigurationManagerAttributes { Order = 10, CustomDrawer = DrawLootTable }
                )),
        };

        // Encounter settings are synced with server
        _configSync.AddConfigEntry(cfg.CheckInterval);
        _configSync.AddConfigEntry(cfg.SpawnChance);
        _configSync.AddConfigEntry(cfg.MaxInWorld);
        _configSync.AddConfigEntry(cfg.MinDistance);
        _configSync.AddConfigEntry(cfg.MaxDistance);
        _configSync.AddConfigEntry(cfg.MinAltitude);
        _configSync.AddConfigEntry(cfg.MaxAltitude);
        _configSync.AddConfigEntry(cfg.ContainerWidth);
        _configSync.AddConfigEntry(cfg.ContainerHeight);
        _configSync.AddConfigEntry(cfg.ContainerLootMin);
        _configSync.AddConfigEntry(cfg.ContainerLootMax);
        // LootTable is bound through _config.Bind directly, not through Bind, so this call is
        // where it is registered for sync.
        _configSync.AddConfigEntry(cfg.LootTable);

        // The key must equal the text between "EncounterCreatureRiko" and "_DO" in the container
        // prefab name. Calling again with the same id replaces the earlier config.
        RikoConfigs[id] = cfg;
    }

    /// <summary>
    /// Convenience helper for binding a config entry with UI ordering.
    /// Equivalent to manually creating ConfigDescription with attributes.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(
        string section,
        string key,
        T value,
        string description,
        int order)
    {
        var entry = _config.Bind(section, key, value,
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order }));

        _configSync.AddConfigEntry(entry); // Sync individual entries with server
        return entry;
    }

    /// <summary>
    /// Custom ConfigurationManager drawer. It re-parses the string on every GUI call and writes it
    /// back at the end.
    /// </summary>
    private static void DrawLootTable(ConfigEntryBase entry)
    {
        // Splits on LF only; Trim removes any CR left over. Lines starting with "#" are filtered
        // here, so they are gone once the value is written back.
        var lines = (entry.BoxedValue as string ?? "")
            .Split(['\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => !l.StartsWith("#"))
            .ToList();

        GUILayout.BeginVertical();

        // header
        GUILayout.BeginHorizontal();
        GUILayout.Label("Prefab", GUILayout.Width(200));
        GUILayout.Label("Min", GUILayout.Width(36));
        GUILayout.Label("Max", GUILayout.Width(36));
        GUILayout.Label("Ratio", GUILayout.Width(44));
        GUILayout.Space(22);
        GUILayout.EndHorizontal();

        for (var i = 0; i < lines.Count; i++)
        {
            var parts = lines[i].Split(',');
            // Lines with fewer than four fields are not drawn but stay in the list and are written
            // back unchanged.
            if (parts.Length < 4) continue;

            GUILayout.BeginHorizontal();
            parts[0] = GUILayout.TextField(parts[0], GUILayout.Width(200));
            parts[1] = GUILayout.TextField(parts[1], GUILayout.Width(36));
            parts[2] = GUILayout.TextField(parts[2], GUILayout.Width(36));
            parts[3] = GUILayout.TextField(parts[3], GUILayout.Width(44));
            if (GUILayout.Button("X", GUILayout.Width(22)))
            {
                // Stepping back keeps the loop from skipping the line that moves into slot i.
                lines.RemoveAt(i); i--;
            }
            else
            {
                // parts keeps any fields after the fourth, so they survive editing.
                lines[i] = string.Join(",", parts);
            }
            GUILayout.EndHorizontal();
        }

        if (GUILayout.Button("+ Add Entry", GUILayout.Width(120)))
        {
            // The loader skips this placeholder until its name resolves to an item prefab.
            lines.Add("ItemPrefab,1,1,1");
        }

        // Joined with LF only, so blank lines and CR characters are not kept.
        entry.BoxedValue = string.Join("\n", lines);
        GUILayout.EndVertical();
    }
}
