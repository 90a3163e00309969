/*
 * Builds the Inspiration source and consumer definitions from BepInEx config entries, shares most
 * of them between server and clients through ServerSync, and passes the result to
 * InspirationSystem.SetDefinitions. Initialize binds the general and UI settings and the main
 * "Sources" and "Consumers" entries, which hold pipe-delimited lines in a single string. It then
 * turns each qualifying file in the Definitions folder into a generated ConfigFile in the Configs
 * folder, plus hidden proxy entries in the main config that draw an editor for it. A change to any
 * sources or consumers entry triggers RebuildDefinitionsFromConfig, which parses the main config
 * first and then each pack. When a key appears more than once, the first copy wins, so the main
 * config has priority over the packs. The custom drawers re-read the stored string on every GUI
 * call, edit it as rows, and write it back only when something changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace Magic_Supremacy
{
    public static class InspirationSystemConfigs
    {
        /// <summary>
        /// Log returns at once while this is false, so every diagnostic message in this class is
        /// dropped; the callers still build their message strings.
        /// </summary>
        private const bool EnableConfigDebugLogs = false;
        /// <summary>
        /// Resolved against Paths.ConfigPath in Initialize; the Definitions and Configs subfolders
        /// sit under this folder.
        /// </summary>
        private const string InspirationFolderRelativePath = "SolvaVio/Inspiration";
        /// <summary>
        /// Input folder: files here only supply default text and are read once per Initialize,
        /// never written.
        /// </summary>
        private const string DefinitionsFolderName = "Definitions";
        /// <summary>
        /// Output folder: one generated ConfigFile per accepted definition file, with the same file
        /// name, holding the editable values.
        /// </summary>
        private const string ConfigsFolderName = "Configs";
        /// <summary>
        /// Only files directly in Definitions are matched; IsValidInspirationDefinitionFileName
        /// filters them further.
        /// </summary>
        private const string DefinitionSearchPattern = "*.cfg";
        /// <summary>
        /// A file qualifies only when its name ends in ".Inspiration.cfg", compared
        /// case-insensitively, e.g. "Foo.Inspiration.cfg".
        /// </summary>
        private const string InspirationDefinitionSuffix = ".Inspiration";
        private const string InspirationDefinitionExtension = ".cfg";
        /// <summary>
        /// Matches the naming rule but is skipped by name in LoadExternalDefinitionPacks, so it
        /// never becomes a pack.
        /// </summary>
        private const string ExampleDefinitionFileName = "YourModName.Inspiration.cfg";

        /// <summary>
        /// These three paths are set once in Initialize, and every folder operation below depends
        /// on them.
        /// </summary>
        private static string _inspirationFolderPath;
        private static string _definitionsFolderPath;
        private static string _configsFolderPath;

        /// <summary>
        /// Wraps Debug.Log with a fixed prefix and is gated by EnableConfigDebugLogs.
        /// </summary>
        private static void Log(string msg)
        {
            if (!EnableConfigDebugLogs)
                return;

            #pragma warning disable CS0618
            Debug.Log("[Magic_Supremacy.InspirationSystemConfigs] " + msg);
            #pragma warning restore CS0618
        }

        private const string ConfigSectionGeneral = "Inspiration - General";
        private const string ConfigSectionMagicSupremacy = "Inspiration - Magic Supremacy";
        /// <summary>
        /// Upper bound used by GetBaseMaxPoints' clamp and quoted in the max-points config
        /// description.
        /// </summary>
        private const int AbsoluteMaxInspirationPoints = 8;
        private const string ConfigSectionUI = "Inspiration - UI";

        /// <summary>
        /// Set before packs load, because CreateConfigManagerProxyEntries returns without binding
        /// anything while this is null.
        /// </summary>
        private static ConfigFile _mainConfig;

        /// <summary>
        /// These entries stay null until Initialize runs; each getter below checks for null and
        /// returns a hard-coded default instead.
        /// </summary>
        private static ConfigEntry<bool> _enableInspirationSystem;
        private static ConfigEntry<float> _inspirationProgressPerPoint;
        private static ConfigEntry<float> _inspirationBaseGainPerSecond;
        private static ConfigEntry<int> _inspirationBaseMaxPoints;
        private static ConfigEntry<bool> _enableInspirationPointGainFx;
        /// <summary>
        /// Both string entries hold newline-separated, pipe-delimited rows that ParseSourcesConfig
        /// and ParseConsumersConfig read.
        /// </summary>
        private static ConfigEntry<string> _sourcesConfig;
        private static ConfigEntry<string> _consumersConfig;

        /// <summary>
        /// The UI entries are bound with synchronizedSetting false, so each client keeps its own
        /// layout values even when ServerSync is present.
        /// </summary>
        private static ConfigEntry<bool> _enableCustomUi;
        private static ConfigEntry<float> _inspirationUiPosX;
        private static ConfigEntry<float> _inspirationUiPosY;
        private static ConfigEntry<float> _inspirationUiIconScale;
        private static ConfigEntry<float> _inspirationUiTextOffsetX;
        private static ConfigEntry<float> _inspirationUiTextOffsetY;
        private static ConfigEntry<int> _inspirationUiTextFontSize;
        private static ConfigEntry<string> _inspirationUiTextColor;
        /// <summary>
        /// Limited to ProgressTextModeOptions through the ConfigDescription's acceptable values.
        /// </summary>
        private static ConfigEntry<string> _inspirationUiProgressTextMode;

        /// <summary>
        /// Passed as the acceptable-value list of the progress text mode entry, so BepInEx limits
        /// that setting to these four strings.
        /// </summary>
        private static readonly AcceptableValueList<string> ProgressTextModeOptions = new AcceptableValueList<string>(
            "Percent",
            "Fraction",
            "Hidden",
            "Points");

        /// <summary>
        /// Filled by LoadExternalDefinitionPacks in the order Directory.GetFiles returns the files;
        /// RebuildDefinitionsFromConfig walks it in that order, so an earlier pack wins a duplicate
        /// over a later one.
        /// </summary>
        private static readonly List<ExternalDefinitionPack> ExternalPacks = new List<ExternalDefinitionPack>();

        /// <summary>
        /// Links one definition file to its generated config file, the default text read from the
        /// definition file, and the two proxy entries that show its editor in the main config.
        /// </summary>
        private sealed class ExternalDefinitionPack
        {
            public string PackId;
            public string DisplayName;
            public string ExternalDefinitionPath;
            public string GeneratedConfigPath;
            /// <summary>
            /// Text taken from the definition file; it serves as the binding default and as the
            /// reference for the "Restore All Defaults" and per-row "R" buttons, and edits to the
            /// generated file never change it.
            /// </summary>
            public string DefaultSourcesRaw;
            public string DefaultConsumersRaw;
            public ConfigFile GeneratedConfig;
            /// <summary>
            /// The live, synced values for this pack; RebuildDefinitionsFromConfig reads these, not
            /// the definition file.
            /// </summary>
            public ConfigEntry<string> GeneratedSourcesConfig;
            public ConfigEntry<string> GeneratedConsumersConfig;
            /// <summary>
            /// Proxies hold an empty string; they exist only so a configuration manager lists a
            /// drawer for this pack inside the main config.
            /// </summary>
            public ConfigEntry<string> ProxySourcesEntry;
            public ConfigEntry<string> ProxyConsumersEntry;
        }

        /// <summary>
        /// Set only at the end of Initialize; a second call returns early, which keeps
        /// SettingChanged handlers and pack entries from being bound twice.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Sets up folders, binds every entry, loads packs, then builds the definitions; each step
        /// relies on the ones before it having run.
        /// </summary>
        public static void Initialize(ConfigFile config, ConfigSync configSync)
        {
            if (_initialized)
            {
                Log("Initialize called more than once. Ignored.");
                return;
            }

            // Must be assigned before LoadExternalDefinitionPacks, whose proxy binding checks
            // _mainConfig for null.
            _mainConfig = config;
            _inspirationFolderPath = Path.Combine(Paths.ConfigPath, InspirationFolderRelativePath);
            _definitionsFolderPath = Path.Combine(_inspirationFolderPath, DefinitionsFolderName);
            _configsFolderPath = Path.Combine(_inspirationFolderPath, ConfigsFolderName);

            // Directory.CreateDirectory does nothing when the folder exists, so these calls are
            // harmless on later runs and leave both subfolders in place for the file scan and the
            // generated files.
            Directory.CreateDirectory(_inspirationFolderPath);
            Directory.CreateDirectory(_definitionsFolderPath);
            Directory.CreateDirectory(_configsFolderPath);

            // Entries bound through BindSynced without a final argument are registered with
            // ServerSync as synchronized, so the server's value takes effect on clients.
            _enableInspirationSystem = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Enable Inspiration System",
                true,
                "Enable or disable the Inspiration system entirely.");

            // GetProgressPerPoint raises any stored value below 1 to 1, so zero or a negative
            // number here acts as 1.
            _inspirationProgressPerPoint = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Inspiration progress per Point",
                120f,
                "How much Inspiration progress is required for 1 whole Inspiration Point.");

            // GetBaseGainPerSecond floors negative values at 0.
            _inspirationBaseGainPerSecond = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Inspiration base progress gain per second",
                1f,
                "Base Inspiration progress gained per second.");

            // GetBaseMaxPoints clamps this into 0..AbsoluteMaxInspirationPoints, so 12 acts as 8
            // and -3 as 0.
            _inspirationBaseMaxPoints = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Inspiration base max Points",
                1,
                $"Base maximum Inspiration Points granted upon activation. Max {AbsoluteMaxInspirationPoints}.");

            // Read back through IsPointGainFxEnabled, which returns true before this entry exists.
            _enableInspirationPointGainFx = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Enable Inspiration Point gain sound",
                true,
                "Spawn point-gain sound when a whole Inspiration Point is gained.");

            // The trailing false registers the entry with ServerSync but leaves it unsynchronized,
            // so each player controls their own UI; the same holds for all UI entries below.
            _enableCustomUi = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "EnableCustomUi",
                true,
                new ConfigDescription(
                    "Enable custom UI for Inspiration.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Enable Custom UI",
                    }),
                false);

            // UI coordinates are returned without any clamping by GetUiPosX and GetUiPosY.
            _inspirationUiPosX = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiPosX",
                200f,
                new ConfigDescription(
                    "X offset for Inspiration UI from bottom left corner.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "UI Position X",
                    }),
                false);

            _inspirationUiPosY = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiPosY",
                185f,
                new ConfigDescription(
                    "Y offset for Inspiration UI from bottom left corner.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "UI Position Y",
                    }),
                false);

            // Returned unclamped by GetUiIconScale.
            _inspirationUiIconScale = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiIconScale",
                2.3f,
                new ConfigDescription(
                    "Scale of the Inspiration icon.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Icon Scale",
                    }),
                false);

            _inspirationUiTextOffsetX = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiTextOffsetX",
                0f,
                new ConfigDescription(
                    "Horizontal offset for the Inspiration text.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Text Offset X",
                    }),
                false);

            // The default of -49 places the text below the icon origin; GetUiTextOffsetY returns
            // -49 before binding as well.
            _inspirationUiTextOffsetY = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiTextOffsetY",
                -49f,
                new ConfigDescription(
                    "Vertical offset for the Inspiration text.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Text Offset Y",
                    }),
                false);

            // Returned unclamped by GetUiTextFontSize.
            _inspirationUiTextFontSize = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiTextFontSize",
                9,
                new ConfigDescription(
                    "Font size of the Inspiration text.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Text Font Size",
                    }),
                false);

            // Stored as a plain string; nothing in this class checks that it is a valid color.
            _inspirationUiTextColor = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiTextColor",
                "#FFFFFF",
                new ConfigDescription(
                    "Text color of the Inspiration UI.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Text Color",
                    }),
                false);

            // Default "Percent" matches the fallback in GetUiProgressTextMode.
            _inspirationUiProgressTextMode = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "InspirationUiProgressTextMode",
                "Percent",
                new ConfigDescription(
                    "How Inspiration progress should be displayed.",
                    ProgressTextModeOptions,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Progress Text Mode",
                    }),
                false);

            // This entry's custom drawer edits both the sources and the consumers; the lambda
            // reads _sourcesConfig and _consumersConfig only when drawing, after both have been
            // assigned, so referencing them inside their own initialization is fine.
            _sourcesConfig = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionMagicSupremacy,
                "Sources",
                BuildDefaultSourcesConfig(),
                new ConfigDescription(
                    "Edit Magic Supremacy Inspiration sources. Stored format: DisplayName|SourceType|SourceName|ActivatesInspiration|GainPercent|MaxBonus.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "",
                        HideSettingName = true,
                        HideDefaultButton = true,
                        CustomDrawer = entry => DrawCombinedConfig(
                            "Magic Supremacy",
                            _sourcesConfig,
                            _consumersConfig,
                            BuildDefaultSourcesConfig(),
                            BuildDefaultConsumersConfig()),
                    }));

            // Hidden with Browsable false because the Sources entry's drawer already edits it.
            _consumersConfig = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionMagicSupremacy,
                "Consumers",
                BuildDefaultConsumersConfig(),
                new ConfigDescription(
                    "Edit Magic Supremacy Inspiration consumers. Stored format: DisplayName|PrefabName|PrimaryCost|SecondaryCost.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Browsable = false,
                    }));

            // Any change to either main entry rebuilds the complete definition set, the packs
            // included.
            _sourcesConfig.SettingChanged += delegate { RebuildDefinitionsFromConfig(); };
            _consumersConfig.SettingChanged += delegate { RebuildDefinitionsFromConfig(); };

            // Packs load before the first rebuild, so the first SetDefinitions call already
            // includes their rows.
            LoadExternalDefinitionPacks(configSync);

            // Pushes the initial definitions into InspirationSystem; without this, nothing is set
            // until some entry changes.
            RebuildDefinitionsFromConfig();

            _initialized = true;

            Log("InspirationSystemConfigs initialized.");
        }

        private static void LoadExternalDefinitionPacks(ConfigSync configSync)
        {
            // Cleared first so the list only holds packs from this scan.
            ExternalPacks.Clear();

            if (string.IsNullOrWhiteSpace(_definitionsFolderPath) ||
                !Directory.Exists(_definitionsFolderPath))
                return;

            // Non-recursive search: files in subfolders of Definitions are ignored.
            string[] definitionFiles = Directory.GetFiles(
                _definitionsFolderPath,
                DefinitionSearchPattern,
                SearchOption.TopDirectoryOnly);

            for (int i = 0; i < definitionFiles.Length; i++)
            {
                string externalDefinitionPath = definitionFiles[i];
                string fileName = Path.GetFileName(externalDefinitionPath);
                // The example file is skipped before the naming check, even though it passes it.
                if (string.Equals(fileName, ExampleDefinitionFileName, StringComparison.OrdinalIgnoreCase))
                {
                    Log("Skipped example definition file: " + fileName);
                    continue;
                }

                if (!IsValidInspirationDefinitionFileName(fileName))
                    continue;

                // The pack id is the file name minus ".cfg", e.g. "Foo.Inspiration.cfg" gives
                // "Foo.Inspiration"; it names the generated config sections.
                string packId = Path.GetFileNameWithoutExtension(fileName);
                if (string.IsNullOrWhiteSpace(packId))
                    continue;

                // The generated config reuses the definition's file name, so
                // Definitions/Foo.Inspiration.cfg pairs with Configs/Foo.Inspiration.cfg.
                string generatedConfigFileName = fileName;
                string generatedConfigPath = Path.Combine(_configsFolderPath, generatedConfigFileName);

                string defaultSourcesRaw;
                string defaultConsumersRaw;
                // A file that cannot be read, or has no lines under [Sources] or [Consumers], is
                // skipped with no pack created.
                if (!TryReadExternalDefinitionFile(externalDefinitionPath, out defaultSourcesRaw, out defaultConsumersRaw))
                {
                    Log("Failed to read definition file: " + externalDefinitionPath);
                    continue;
                }

                ExternalDefinitionPack pack = CreateGeneratedPack(
                    packId,
                    externalDefinitionPath,
                    generatedConfigPath,
                    defaultSourcesRaw,
                    defaultConsumersRaw,
                    configSync);

                // CreateGeneratedPack returns null after catching an exception; that file is then
                // left out.
                if (pack == null)
                    continue;

                ExternalPacks.Add(pack);
            }

            Log("External definition packs loaded: " + ExternalPacks.Count);
        }

        /// <summary>
        /// Accepts names ending in ".Inspiration.cfg", ignoring case; "My.Inspiration.cfg" passes,
        /// while "Inspiration.cfg" fails because "Inspiration" lacks the leading dot of the suffix.
        /// </summary>
        private static bool IsValidInspirationDefinitionFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            if (!fileName.EndsWith(InspirationDefinitionExtension, StringComparison.OrdinalIgnoreCase))
                return false;

            string withoutExtension = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrWhiteSpace(withoutExtension))
                return false;

            return withoutExtension.EndsWith(InspirationDefinitionSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads an INI-like file where lines under [Sources] and [Consumers] headers are
        /// collected; lines under any other header, or before the first header, are ignored.
        /// </summary>
        private static bool TryReadExternalDefinitionFile(
            string path,
            out string sourcesRaw,
            out string consumersRaw)
        {
            // Both outputs are set before any return, so callers always get non-null strings.
            sourcesRaw = string.Empty;
            consumersRaw = string.Empty;

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            string[] lines;
            try
            {
                // Read errors are caught and logged, and the file counts as unreadable instead of
                // aborting the scan.
                lines = File.ReadAllLines(path);
            }
            catch (Exception ex)
            {
                Log(string.Format("Exception while reading definition file '{0}': {1}", path, ex));
                return false;
            }

            var sourceLines = new List<string>();
            var consumerLines = new List<string>();
            string section = string.Empty;

            for (int i = 0; i < lines.Length; i++)
            {
                // Each line is trimmed; the null-conditional guards a null entry, which becomes
                // empty and is skipped.
                string raw = lines[i]?.Trim() ?? string.Empty;
                // Blank lines and lines starting with '#' are comments at any position.
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // Header matching ignores case, so "[sources]" also opens the sources section.
                if (raw.Equals("[Sources]", StringComparison.OrdinalIgnoreCase))
                {
                    section = "sources";
                    continue;
                }

                if (raw.Equals("[Consumers]", StringComparison.OrdinalIgnoreCase))
                {
                    section = "consumers";
                    continue;
                }

                // Any other bracketed header closes the current section, so lines under it are
                // dropped.
                if (raw.StartsWith("[", StringComparison.Ordinal) && raw.EndsWith("]", StringComparison.Ordinal))
                {
                    section = string.Empty;
                    continue;
                }

                // Rows are kept verbatim here; the pipe format is only checked later by the
                // parsers.
                if (string.Equals(section, "sources", StringComparison.OrdinalIgnoreCase))
                    sourceLines.Add(raw);
                else if (string.Equals(section, "consumers", StringComparison.OrdinalIgnoreCase))
                    consumerLines.Add(raw);
            }

            // Joined with "\n", the same layout the main entries use, so the same parsers and
            // drawers handle both.
            sourcesRaw = string.Join("\n", sourceLines);
            consumersRaw = string.Join("\n", consumerLines);

            // True when either section has content; a file with only consumers is still a valid
            // pack.
            return !string.IsNullOrWhiteSpace(sourcesRaw) || !string.IsNullOrWhiteSpace(consumersRaw);
        }

        /// <summary>
        /// Binds a pack's generated ConfigFile and returns the pack, or null if anything throws.
        /// </summary>
        private static ExternalDefinitionPack CreateGeneratedPack(
            string packId,
            string externalDefinitionPath,
            string generatedConfigPath,
            string defaultSourcesRaw,
            string defaultConsumersRaw,
            ConfigSync configSync)
        {
            try
            {
                // Saving on init writes the file at once; Bind keeps values already in the file,
                // so player or server edits survive and the definition file only supplies defaults
                // for missing keys.
                var config = new ConfigFile(generatedConfigPath, true);
                string displayName = BuildDisplayNameFromPackId(packId);
                // Sections carry the pack id, e.g. "Inspiration - Foo.Inspiration - Sources".
                string sourcesSection = "Inspiration - " + packId + " - Sources";
                string consumersSection = "Inspiration - " + packId + " - Consumers";

                // Bound through BindSynced with the default synchronizedSetting, so pack values
                // follow the server like the main Sources entry.
                var generatedSourcesConfig = BindSynced(
                    config,
                    configSync,
                    sourcesSection,
                    "Sources",
                    defaultSourcesRaw ?? string.Empty,
                    new ConfigDescription(
                        "Generated editable Inspiration sources. This file is created from Definitions and preserves player/server edits.",
                        null,
                        new ConfigurationManagerAttributes
                        {
                            Browsable = false,
                        }));

                var generatedConsumersConfig = BindSynced(
                    config,
                    configSync,
                    consumersSection,
                    "Consumers",
                    defaultConsumersRaw ?? string.Empty,
                    new ConfigDescription(
                        "Generated editable Inspiration consumers. This file is created from Definitions and preserves player/server edits.",
                        null,
                        new ConfigurationManagerAttributes
                        {
                            Browsable = false,
                        }));

                var pack = new ExternalDefinitionPack
                {
                    PackId = packId,
                    DisplayName = displayName,
                    ExternalDefinitionPath = externalDefinitionPath,
                    GeneratedConfigPath = generatedConfigPath,

                    DefaultSourcesRaw = defaultSourcesRaw ?? string.Empty,
                    DefaultConsumersRaw = defaultConsumersRaw ?? string.Empty,

                    GeneratedConfig = config,
                    GeneratedSourcesConfig = generatedSourcesConfig,
                    GeneratedConsumersConfig = generatedConsumersConfig,
                };

                // Edits to a pack's entries trigger the same full rebuild as edits to the main
                // entries.
                generatedSourcesConfig.SettingChanged += delegate { RebuildDefinitionsFromConfig(); };
                generatedConsumersConfig.SettingChanged += delegate { RebuildDefinitionsFromConfig(); };

                // Proxy entries go into the main config so the pack's editor shows there; they
                // require _mainConfig to be set already.
                CreateConfigManagerProxyEntries(pack);

                Log("Generated pack loaded: " + packId);
                return pack;
            }
            catch (Exception ex)
            {
                Log(string.Format("Exception while creating generated pack '{0}': {1}", packId, ex));
                return null;
            }
        }

        /// <summary>
        /// Binds two placeholder entries in the main config; only the sources proxy is visible, and
        /// its drawer edits both of the pack's generated entries.
        /// </summary>
        private static void CreateConfigManagerProxyEntries(ExternalDefinitionPack pack)
        {
            if (pack == null || _mainConfig == null)
                return;

            // The section name uses the cleaned display name, e.g. "Inspiration - Foo" for pack id
            // "Foo.Inspiration".
            string section = "Inspiration - " + pack.DisplayName;

            // Bound straight on _mainConfig instead of through BindSynced, so the proxy is never
            // registered with ServerSync; its value stays empty and it serves only as a drawer
            // host.
            pack.ProxySourcesEntry = _mainConfig.Bind(
                section,
                "External Sources",
                string.Empty,
                new ConfigDescription(
                    "Visual editor for generated external Inspiration sources. Real values are stored in Configs.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "",
                        HideSettingName = true,
                        HideDefaultButton = true,
                        CustomDrawer = _ => DrawCombinedConfig(
                            pack.DisplayName,
                            pack.GeneratedSourcesConfig,
                            pack.GeneratedConsumersConfig,
                            pack.DefaultSourcesRaw,
                            pack.DefaultConsumersRaw),
                    }));

            pack.ProxyConsumersEntry = _mainConfig.Bind(
                section,
                "External Consumers",
                string.Empty,
                new ConfigDescription(
                    "Visual editor for generated external Inspiration consumers. Real values are stored in Configs.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "",
                        HideSettingName = true,
                        HideDefaultButton = true,
                        Browsable = false,
                    }));
        }

        /// <summary>
        /// Turns a pack id into a readable label, e.g. "My_Mod-Name.Inspiration" becomes
        /// "My_Mod-Name" and then "My Mod Name".
        /// </summary>
        private static string BuildDisplayNameFromPackId(string packId)
        {
            if (string.IsNullOrWhiteSpace(packId))
                return "External";

            string cleaned = packId;
            // The ".Inspiration" suffix is removed, ignoring case, before the separators are
            // replaced.
            if (cleaned.EndsWith(InspirationDefinitionSuffix, StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring(0, cleaned.Length - InspirationDefinitionSuffix.Length);

            cleaned = cleaned
                .Replace("_", " ")
                .Replace("-", " ")
                .Replace(".", " ")
                .Trim();

            // If nothing is left after cleanup, the raw pack id is used instead.
            return string.IsNullOrWhiteSpace(cleaned) ? packId : cleaned;
        }

        /// <summary>
        /// Like every getter below, this returns the built-in default while the entry is still
        /// null, before Initialize.
        /// </summary>
        public static bool IsSystemEnabled()
        {
            return _enableInspirationSystem != null ? _enableInspirationSystem.Value : true;
        }

        public static float GetProgressPerPoint()
        {
            float value = _inspirationProgressPerPoint != null ? _inspirationProgressPerPoint.Value : 120f;
            // Floors at 1, so 0 or -10 in the config gives 1.
            return Mathf.Max(1f, value);
        }

        public static float GetBaseGainPerSecond()
        {
            float value = _inspirationBaseGainPerSecond != null ? _inspirationBaseGainPerSecond.Value : 1f;
            // Floors at 0, so a negative gain rate gives 0.
            return Mathf.Max(0f, value);
        }

        public static int GetBaseMaxPoints()
        {
            int value = _inspirationBaseMaxPoints != null ? _inspirationBaseMaxPoints.Value : 1;
            // Clamps into 0..8, e.g. 12 becomes 8 and -3 becomes 0.
            return Mathf.Clamp(value, 0, AbsoluteMaxInspirationPoints);
        }

        public static bool IsCustomUiEnabled()
        {
            return _enableCustomUi != null ? _enableCustomUi.Value : true;
        }

        /// <summary>
        /// The UI getters from here on pass the stored values through with no range checks.
        /// </summary>
        public static float GetUiPosX()
        {
            return _inspirationUiPosX != null ? _inspirationUiPosX.Value : 200f;
        }

        public static float GetUiPosY()
        {
            return _inspirationUiPosY != null ? _inspirationUiPosY.Value : 185f;
        }

        public static float GetUiIconScale()
        {
            return _inspirationUiIconScale != null ? _inspirationUiIconScale.Value : 2.3f;
        }

        public static float GetUiTextOffsetX()
        {
            return _inspirationUiTextOffsetX != null ? _inspirationUiTextOffsetX.Value : 0f;
        }

        public static float GetUiTextOffsetY()
        {
            return _inspirationUiTextOffsetY != null ? _inspirationUiTextOffsetY.Value : -49f;
        }

        public static int GetUiTextFontSize()
        {
            return _inspirationUiTextFontSize != null ? _inspirationUiTextFontSize.Value : 9;
        }

        public static string GetUiTextColor()
        {
            // Returns the raw string; parsing it into a color is left to the caller.
            return _inspirationUiTextColor != null ? _inspirationUiTextColor.Value : "#FFFFFF";
        }

        public static string GetUiProgressTextMode()
        {
            return _inspirationUiProgressTextMode != null ? _inspirationUiProgressTextMode.Value : "Percent";
        }

        public static bool IsPointGainFxEnabled()
        {
            return _enableInspirationPointGainFx != null ? _enableInspirationPointGainFx.Value : true;
        }

        /// <summary>
        /// Built-in source rows in the six-field format
        /// DisplayName|SourceType|SourceName|ActivatesInspiration|GainPercent|MaxBonus; also the
        /// restore target for the main config's source editor.
        /// </summary>
        private static string BuildDefaultSourcesConfig()
        {
            string[] lines =
            {
        "Inspiration Ring SE|StatusEffect|SE_InspirationTrinket_DO|false|600|0",
        "Inspiration Ring Mistlands|ItemStat|ArmorInspirationTrinketMistlands_DO|false|20|0",
        "Inspiration Ring Ashlands|ItemStat|ArmorInspirationTrinketAshlands_DO|false|20|1",
        "Cookie Riko Moon SE|StatusEffect|SE_MoonCookieRiko_DO|false|20|0",
        "Cookie Riko Sun SE|StatusEffect|SE_SunCookieRiko_DO|false|20|1",
        "Mushroomcaller Tome|StatusEffect|SE_MushroomcallerTome_DO|true|50|1",
        "Deathcaller Tome|StatusEffect|SE_DeathcallerTome_DO|true|60|2",
        "Frostcaller Tome|StatusEffect|SE_FrostcallerTome_DO|true|30|3",
        "Firecaller Tome|StatusEffect|SE_FirecallerTome_DO|true|80|1",
        "Stonecaller Tome|StatusEffect|SE_StonecallerTome_DO|true|60|2",
        "Lightcaller Tome|StatusEffect|SE_LightcallerTome_DO|true|20|4",
        "Stormcaller Tome|StatusEffect|SE_StormcallerTome_DO|true|100|1",
        "Lightcaller Set|StatusEffect|SE_LightcallerArmor_DO|false|20|1",
        "Totemcaller Utility|StatusEffect|SE_TotemcallerUtility_DO|false|10|0",
        "Windcaller Utility|StatusEffect|SE_WindcallerUtility_DO|false|10|1",
    };

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Built-in consumer rows in the four-field format
        /// DisplayName|PrefabName|PrimaryCost|SecondaryCost; also the restore target for the main
        /// config's consumer editor.
        /// </summary>
        private static string BuildDefaultConsumersConfig()
        {
            string[] lines =
            {
        "Totemcaller Totemaku|StaffTotemcallerTotem_DO|0|1",
        "Totemcaller Boomerang|StaffTotemcallerBoomerang_DO|0|2",
        "Frostcaller Frostspike|StaffFrostcallerShotgun_DO|0|4",
        "Firecaller Orbit|StaffFirecallerRing_DO|0|2",
        "Windcaller Parasol|StaffWindcallerBuff_DO|0|3",
        "Lightcaller Candle|StaffLightcallerHeal_DO|1|2",
        "Lightcaller Luminaris|StaffLightcallerSphere_DO|0|1",
        "Stormcaller Thundersurge|StaffStormcallerShocker_DO|0|2",
        "Bloodcaller Concord|StaffBloodcallerHeal_DO|0|1",
        "Bloodcaller Requiem|StaffBloodcallerShotgun_DO|0|4"
    };

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Binds an entry and, when a ConfigSync is given, registers it and sets whether its value
        /// is synchronized from the server.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(
            ConfigFile config,
            ConfigSync configSync,
            string section,
            string key,
            T defaultValue,
            string description,
            bool synchronizedSetting = true)
        {
            var entry = config.Bind(section, key, defaultValue, description);
            // With a null configSync, the entry is bound locally only.
            if (configSync != null)
                configSync.AddConfigEntry(entry).SynchronizedConfig = synchronizedSetting;
            return entry;
        }

        /// <summary>
        /// Same as the overload above, but takes a full ConfigDescription for acceptable values and
        /// configuration manager attributes.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(
            ConfigFile config,
            ConfigSync configSync,
            string section,
            string key,
            T defaultValue,
            ConfigDescription description,
            bool synchronizedSetting = true)
        {
            var entry = config.Bind(section, key, defaultValue, description);
            if (configSync != null)
                configSync.AddConfigEntry(entry).SynchronizedConfig = synchronizedSetting;
            return entry;
        }

        /// <summary>
        /// Rebuilds both definition lists from scratch and replaces InspirationSystem's
        /// definitions; the main config goes first, then each pack, and the shared key sets drop
        /// repeats so the first occurrence wins.
        /// </summary>
        private static void RebuildDefinitionsFromConfig()
        {
            var sourceDefs = new List<InspirationSystem.InspirationSourceDef>();
            var usageDefs = new List<InspirationSystem.InspirationUsageDef>();

            // Ordinal key sets, so the duplicate check is case-sensitive: "SE_Foo" and "se_foo"
            // count as different.
            var sourceKeys = new HashSet<string>(StringComparer.Ordinal);
            var consumerKeys = new HashSet<string>(StringComparer.Ordinal);

            var mainSourceDefs = new List<InspirationSystem.InspirationSourceDef>();
            var mainUsageDefs = new List<InspirationSystem.InspirationUsageDef>();

            // The null-conditional returns null if an entry is not yet bound; the parsers then add
            // nothing.
            ParseSourcesConfig(_sourcesConfig?.Value, mainSourceDefs);
            ParseConsumersConfig(_consumersConfig?.Value, mainUsageDefs);

            // The main rows are added first, so a pack row that repeats a main row is dropped.
            AddSourcesWithDuplicateProtection(mainSourceDefs, sourceDefs, sourceKeys, true);
            AddConsumersWithDuplicateProtection(mainUsageDefs, usageDefs, consumerKeys, true);

            for (int p = 0; p < ExternalPacks.Count; p++)
            {
                ExternalDefinitionPack pack = ExternalPacks[p];
                if (pack == null)
                    continue;

                var packSourceDefs = new List<InspirationSystem.InspirationSourceDef>();
                var packUsageDefs = new List<InspirationSystem.InspirationUsageDef>();

                ParseSourcesConfig(pack.GeneratedSourcesConfig?.Value, packSourceDefs);
                ParseConsumersConfig(pack.GeneratedConsumersConfig?.Value, packUsageDefs);

                AddSourcesWithDuplicateProtection(packSourceDefs, sourceDefs, sourceKeys, false);
                AddConsumersWithDuplicateProtection(packUsageDefs, usageDefs, consumerKeys, false);
            }

            // Both lists are newly built, so removed rows disappear from InspirationSystem on the
            // next rebuild.
            InspirationSystem.SetDefinitions(sourceDefs, usageDefs);
            Log($"Definitions rebuilt. Sources={sourceDefs.Count}, Consumers={usageDefs.Count}, ExternalPacks={ExternalPacks.Count}.");
        }

        /// <summary>
        /// Appends sources whose type and name pair has not been seen yet; rows with a blank
        /// SourceName are skipped.
        /// </summary>
        private static void AddSourcesWithDuplicateProtection(
            List<InspirationSystem.InspirationSourceDef> input,
            List<InspirationSystem.InspirationSourceDef> output,
            HashSet<string> keys,
            bool isMainConfig)
        {
            if (input == null || output == null || keys == null)
                return;

            for (int i = 0; i < input.Count; i++)
            {
                InspirationSystem.InspirationSourceDef def = input[i];
                if (def == null || string.IsNullOrWhiteSpace(def.SourceName))
                    continue;

                // The key combines the enum name and the source name, e.g. "StatusEffect:SE_X" and
                // "Item:SE_X" are distinct, so one name can be used once per type.
                string duplicateKey = def.SourceType + ":" + def.SourceName;
                if (!keys.Add(duplicateKey))
                {
                    Log("Skipped duplicate Inspiration source '" + duplicateKey + "' from " + (isMainConfig ? "main config" : "external config") + ".");
                    continue;
                }

                output.Add(def);
            }
        }

        /// <summary>
        /// Appends consumers whose prefab name has not been seen yet; the costs play no part in the
        /// duplicate check.
        /// </summary>
        private static void AddConsumersWithDuplicateProtection(
            List<InspirationSystem.InspirationUsageDef> input,
            List<InspirationSystem.InspirationUsageDef> output,
            HashSet<string> keys,
            bool isMainConfig)
        {
            if (input == null || output == null || keys == null)
                return;

            for (int i = 0; i < input.Count; i++)
            {
                InspirationSystem.InspirationUsageDef def = input[i];
                if (def == null || string.IsNullOrWhiteSpace(def.PrefabName))
                    continue;

                // Keyed by prefab name alone, so a second row for the same prefab is dropped even
                // if its costs differ.
                string duplicateKey = def.PrefabName;
                if (!keys.Add(duplicateKey))
                {
                    Log("Skipped duplicate Inspiration consumer '" + duplicateKey + "' from " + (isMainConfig ? "main config" : "external config") + ".");
                    continue;
                }

                output.Add(def);
            }
        }

        /// <summary>
        /// Turns the stored sources text into definitions, accepting the six-field format and the
        /// older five-field format; bad rows are logged and skipped.
        /// </summary>
        private static void ParseSourcesConfig(
            string raw,
            List<InspirationSystem.InspirationSourceDef> result)
        {
            if (string.IsNullOrWhiteSpace(raw) || result == null)
                return;

            // Splitting on both '\r' and '\n' with empty entries removed handles "\r\n" endings
            // and drops blank lines.
            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < lines.Length; i++)
            {
                // Trimmed lines starting with '#' are treated as comments.
                string line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // Six or more fields use the current format and exactly five the legacy one;
                // anything past the sixth field is ignored, and fewer than five fields are logged
                // as invalid.
                string[] parts = line.Split('|');

                // Current format:
                // DisplayName|SourceType|SourceName|ActivatesInspiration|GainPercent|MaxBonus
                if (parts.Length >= 6)
                {
                    string displayName = parts[0].Trim();
                    InspirationSystem.InspirationSourceType sourceType;

                    // An unknown type such as "Weapon" rejects the whole row.
                    if (!TryParseSourceType(parts[1], out sourceType))
                    {
                        // The number logged is i + 1 after blank lines were removed, so it can
                        // differ from the line number in the file.
                        Log(string.Format("Invalid source type in line {0}: '{1}'", i + 1, parts[1]));
                        continue;
                    }

                    string sourceName = parts[2].Trim();
                    if (string.IsNullOrWhiteSpace(sourceName))
                    {
                        Log(string.Format("Empty source name in line {0}: '{1}'", i + 1, line));
                        continue;
                    }

                    // Unparsable values fall back: ActivatesInspiration to false, the gain to 0
                    // and the max bonus to 0.
                    bool activatesInspiration = ParseBoolSafe(parts[3], false);
                    // The gain is not clamped here, so a negative value passes through to the
                    // definition.
                    float gainPercentBonus = ParseFloatSafe(parts[4], 0f);
                    int maxInspirationBonus = ParseIntSafe(parts[5], 0);

                    result.Add(new InspirationSystem.InspirationSourceDef
                    {
                        DisplayName = string.IsNullOrWhiteSpace(displayName) ? sourceName : displayName,
                        Name = sourceName,
                        SourceType = sourceType,
                        SourceName = sourceName,
                        ActivatesInspiration = activatesInspiration,
                        InspirationGainPercentBonus = gainPercentBonus,
                        MaxInspirationBonus = maxInspirationBonus
                    });

                    continue;
                }

                // Legacy format:
                // SourceType|SourceName|ActivatesInspiration|GainPercent|MaxBonus
                if (parts.Length >= 5)
                {
                    // The legacy five-field row has no display name, so SourceName is used for it.
                    InspirationSystem.InspirationSourceType sourceType;

                    if (!TryParseSourceType(parts[0], out sourceType))
                    {
                        Log(string.Format("Invalid source type in line {0}: '{1}'", i + 1, parts[0]));
                        continue;
                    }

                    string sourceName = parts[1].Trim();
                    if (string.IsNullOrWhiteSpace(sourceName))
                    {
                        Log(string.Format("Empty source name in line {0}: '{1}'", i + 1, line));
                        continue;
                    }

                    bool activatesInspiration = ParseBoolSafe(parts[2], false);
                    float gainPercentBonus = ParseFloatSafe(parts[3], 0f);
                    int maxInspirationBonus = ParseIntSafe(parts[4], 0);

                    result.Add(new InspirationSystem.InspirationSourceDef
                    {
                        DisplayName = sourceName,
                        Name = sourceName,
                        SourceType = sourceType,
                        SourceName = sourceName,
                        ActivatesInspiration = activatesInspiration,
                        InspirationGainPercentBonus = gainPercentBonus,
                        MaxInspirationBonus = maxInspirationBonus
                    });

                    continue;
                }

                Log(string.Format("Invalid source config line {0}: '{1}'", i + 1, line));
            }
        }

        /// <summary>
        /// Turns the stored consumers text into definitions, accepting four-field current rows and
        /// three-field legacy rows.
        /// </summary>
        private static void ParseConsumersConfig(
            string raw,
            List<InspirationSystem.InspirationUsageDef> result)
        {
            if (string.IsNullOrWhiteSpace(raw) || result == null)
                return;

            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // Four or more fields use the current format and exactly three the legacy one;
                // anything shorter is logged as invalid.
                string[] parts = line.Split('|');

                // Current format:
                // DisplayName|PrefabName|PrimaryCost|SecondaryCost
                if (parts.Length >= 4)
                {
                    string displayName = parts[0].Trim();
                    string prefabName = parts[1].Trim();

                    if (string.IsNullOrWhiteSpace(prefabName))
                    {
                        Log(string.Format("Empty consumer prefab name in line {0}: '{1}'", i + 1, line));
                        continue;
                    }

                    // Costs below zero become 0, and unparsable text also becomes 0, e.g. "-2" and
                    // "abc" both give 0.
                    int primaryCost = Mathf.Max(0, ParseIntSafe(parts[2], 0));
                    int secondaryCost = Mathf.Max(0, ParseIntSafe(parts[3], 0));

                    // Each UsesInspiration flag is true only when that cost is above zero, so a
                    // cost of 0 turns that attack's Inspiration use off.
                    result.Add(new InspirationSystem.InspirationUsageDef
                    {
                        DisplayName = string.IsNullOrWhiteSpace(displayName) ? prefabName : displayName,
                        PrefabName = prefabName,
                        PrimaryInspirationCost = primaryCost,
                        SecondaryInspirationCost = secondaryCost,
                        PrimaryUsesInspiration = primaryCost > 0,
                        SecondaryUsesInspiration = secondaryCost > 0
                    });

                    continue;
                }

                // Legacy format:
                // PrefabName|PrimaryCost|SecondaryCost
                if (parts.Length >= 3)
                {
                    // The legacy row begins with the prefab name, which is also used as the
                    // display name.
                    string prefabName = parts[0].Trim();

                    if (string.IsNullOrWhiteSpace(prefabName))
                    {
                        Log(string.Format("Empty consumer prefab name in line {0}: '{1}'", i + 1, line));
                        continue;
                    }

                    int primaryCost = Mathf.Max(0, ParseIntSafe(parts[1], 0));
                    int secondaryCost = Mathf.Max(0, ParseIntSafe(parts[2], 0));

                    result.Add(new InspirationSystem.InspirationUsageDef
                    {
                        DisplayName = prefabName,
                        PrefabName = prefabName,
                        PrimaryInspirationCost = primaryCost,
                        SecondaryInspirationCost = secondaryCost,
                        PrimaryUsesInspiration = primaryCost > 0,
                        SecondaryUsesInspiration = secondaryCost > 0
                    });

                    continue;
                }

                Log(string.Format("Invalid consumer config line {0}: '{1}'", i + 1, line));
            }
        }

        /// <summary>
        /// Matches after removing spaces, underscores and hyphens and ignoring case, so "Status
        /// Effect", "status_effect" and "Item-Stat" are all accepted.
        /// </summary>
        private static bool TryParseSourceType(string raw, out InspirationSystem.InspirationSourceType sourceType)
        {
            // The out value is StatusEffect on failure too; callers must check the return value.
            sourceType = InspirationSystem.InspirationSourceType.StatusEffect;

            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string cleaned = raw.Trim().Replace(" ", "").Replace("_", "").Replace("-", "");

            if (string.Equals(cleaned, "StatusEffect", StringComparison.OrdinalIgnoreCase))
            {
                sourceType = InspirationSystem.InspirationSourceType.StatusEffect;
                return true;
            }

            if (string.Equals(cleaned, "Item", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cleaned, "ItemStat", StringComparison.OrdinalIgnoreCase))
            {
                sourceType = InspirationSystem.InspirationSourceType.Item;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Accepts whatever bool.TryParse accepts ("true"/"false" in any case), then 1/yes/on and
        /// 0/no/off; anything else returns the fallback.
        /// </summary>
        private static bool ParseBoolSafe(string raw, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;

            string cleaned = raw.Trim();

            bool parsed;
            if (bool.TryParse(cleaned, out parsed))
                return parsed;

            if (string.Equals(cleaned, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cleaned, "yes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cleaned, "on", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(cleaned, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cleaned, "no", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cleaned, "off", StringComparison.OrdinalIgnoreCase))
                return false;

            return fallback;
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Integer allows a sign and surrounding spaces but no
        /// decimal point, so "1.5" returns the fallback.
        /// </summary>
        private static int ParseIntSafe(string raw, int fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;

            int parsed;
            if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return parsed;

            return fallback;
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Float: "2.5" parses, but "2,5" returns the fallback
        /// because thousands separators are not allowed.
        /// </summary>
        private static float ParseFloatSafe(string raw, float fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;

            float parsed;
            if (float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return parsed;

            return fallback;
        }

        /// <summary>
        /// Index 0 is StatusEffect and index 1 is ItemStat; DrawSourceTypeField relies on this
        /// order.
        /// </summary>
        private static readonly string[] SourceTypeDisplayOptions = new string[]
        {
    "Status Effect",
    "Item Stat",
};
        /// <summary>
        /// Static sets of expanded rows keyed by position, e.g. "source_2", shared by every drawer;
        /// the same row index shows expanded in the main panel and in each pack panel.
        /// </summary>
        private static readonly HashSet<string> ExpandedSourceRows = new HashSet<string>();
        private static readonly HashSet<string> ExpandedConsumerRows = new HashSet<string>();

        /// <summary>
        /// IMGUI drawer called by the configuration manager on each GUI pass; it draws the sources
        /// block and then the consumers block inside one box.
        /// </summary>
        private static void DrawCombinedConfig(
            string modName,
            ConfigEntryBase sourcesEntry,
            ConfigEntryBase consumersEntry,
            string defaultSourcesRaw,
            string defaultConsumersRaw)
        {
            GUILayout.BeginVertical("box");

            // A blank name falls back to the label "Inspiration".
            GUILayout.Label(
                string.IsNullOrWhiteSpace(modName) ? "Inspiration" : modName,
                new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold
                });

            GUILayout.Space(4f);

            DrawSourcesConfig(sourcesEntry, defaultSourcesRaw, "Sources");

            GUILayout.Space(6f);

            DrawConsumersConfig(consumersEntry, defaultConsumersRaw, "Consumers");

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Re-parses the entry's stored string on every call, so row edits only persist through the
        /// write-back at the end of this same call.
        /// </summary>
        private static void DrawSourcesConfig(
            ConfigEntryBase entry,
            string defaultRaw,
            string title)
        {
            // BoxedValue is read as a string; a non-string value is treated as empty.
            var rows = ParseEditableSourceRows(entry.BoxedValue as string ?? string.Empty);
            // Defaults are matched to current rows by SourceName only, with case-sensitive keys.
            var defaultRows = BuildSourceRowsByName(defaultRaw);

            bool changed = false;

            GUILayout.BeginVertical("box");

            GUILayout.BeginHorizontal();
            GUILayout.Label(string.IsNullOrWhiteSpace(title) ? "Inspiration Sources" : title);
            GUILayout.FlexibleSpace();

            // Restore writes the default text, collapses every expanded source row (the shared set
            // covers all panels), and rebuilds at once.
            if (GUILayout.Button("Restore All Defaults", GUILayout.Width(150f)))
            {
                entry.BoxedValue = defaultRaw ?? string.Empty;
                ExpandedSourceRows.Clear();
                RebuildDefinitionsFromConfig();

                // The layout groups opened above are closed before the early return so the IMGUI
                // Begin/End calls stay balanced.
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }

            GUILayout.EndHorizontal();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                string rowKey = "source_" + i;
                bool expanded = ExpandedSourceRows.Contains(rowKey);

                EditableSourceRow defaultRow;
                // Rows whose name is not in the defaults count as user-added.
                bool hasDefaultRow = defaultRows.TryGetValue(row.SourceName ?? string.Empty, out defaultRow);

                // Rows are compared after normalization, so "20" and "20.0" do not count as a
                // change.
                bool isNewerThanDefault = hasDefaultRow && !EditableSourceRowsEqual(row, defaultRow);
                bool isUserAdded = !hasDefaultRow;

                string displayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.SourceName : row.DisplayName;
                string activatesLabel = row.ActivatesInspiration ? "Activates" : "Bonus Only";
                string headerText = displayName +
                                    "  |  " + row.SourceTypeRaw +
                                    "  |  " + activatesLabel +
                                    "  |  +" + row.GainPercentRaw + "%" +
                                    "  |  +" + row.MaxBonusRaw + " Max";

                // Blue marks rows that are not in the defaults, and amber marks default rows that
                // were edited.
                if (isUserAdded)
                    headerText = "<color=#86D9FF>" + headerText + "</color>";
                else if (isNewerThanDefault)
                    headerText = "<color=#FFD37A>" + headerText + "</color>";

                GUILayout.BeginHorizontal("box");

                if (GUILayout.Button(expanded ? "▼" : "▶", GUILayout.Width(28f)))
                {
                    if (expanded)
                        ExpandedSourceRows.Remove(rowKey);
                    else
                        ExpandedSourceRows.Add(rowKey);
                }

                // richText must be enabled, or the color tags would show as literal text.
                GUILayout.Label(headerText, new GUIStyle(GUI.skin.label) { richText = true });

                // The per-row reset button appears only for rows that have a default to reset to.
                if (!isUserAdded)
                {
                    if (GUILayout.Button("R", GUILayout.Width(28f)))
                    {
                        row.DisplayName = defaultRow.DisplayName;
                        row.SourceTypeRaw = defaultRow.SourceTypeRaw;
                        row.SourceName = defaultRow.SourceName;
                        row.ActivatesInspiration = defaultRow.ActivatesInspiration;
                        row.GainPercentRaw = defaultRow.GainPercentRaw;
                        row.MaxBonusRaw = defaultRow.MaxBonusRaw;
                        changed = true;
                    }
                }

                // Removing a row lowers i so the next row, shifted into this index, is not
                // skipped; the horizontal group is closed because the continue skips the normal
                // EndHorizontal.
                if (GUILayout.Button("X", GUILayout.Width(28f)))
                {
                    rows.RemoveAt(i);
                    changed = true;
                    i--;
                    GUILayout.EndHorizontal();
                    continue;
                }

                GUILayout.EndHorizontal();

                if (!expanded)
                    continue;

                GUILayout.BeginVertical("box");

                // The changed flags are OR-ed together so that an edit in any field triggers the
                // write-back.
                changed |= DrawStringField("Display Name", ref row.DisplayName);
                changed |= DrawSourceTypeField(row);
                changed |= DrawStringField("Source Name", ref row.SourceName);

                // Toggle returns the new state, so a change is detected by comparing it with the
                // value before drawing.
                bool activatesBeforeDraw = row.ActivatesInspiration;
                row.ActivatesInspiration = GUILayout.Toggle(row.ActivatesInspiration, "Activates Inspiration");
                if (activatesBeforeDraw != row.ActivatesInspiration)
                    changed = true;

                changed |= DrawStringField("Gain Percent", ref row.GainPercentRaw);
                changed |= DrawStringField("Max Bonus", ref row.MaxBonusRaw);

                GUILayout.EndVertical();
            }

            GUILayout.Space(4f);

            if (GUILayout.Button("+ Add Source"))
            {
                // The placeholder name is not in the defaults, so the new row shows as user-added
                // until renamed to a default name.
                rows.Add(new EditableSourceRow
                {
                    DisplayName = "New Source",
                    SourceTypeRaw = "StatusEffect",
                    SourceName = "Prefab or Status Effect",
                    ActivatesInspiration = false,
                    GainPercentRaw = "0",
                    MaxBonusRaw = "0",
                });
                changed = true;
            }

            GUILayout.EndVertical();

            // Writing back only on change keeps BoxedValue from being set on every GUI pass; the
            // serializer also normalizes the text.
            if (changed)
                entry.BoxedValue = SerializeEditableSourceRows(rows);
        }

        /// <summary>
        /// Consumer version of DrawSourcesConfig, with rows matched to defaults by PrefabName and
        /// its own shared expansion set.
        /// </summary>
        private static void DrawConsumersConfig(
            ConfigEntryBase entry,
            string defaultRaw,
            string title)
        {
            var rows = ParseEditableConsumerRows(entry.BoxedValue as string ?? string.Empty);
            var defaultRows = BuildConsumerRowsByPrefab(defaultRaw);

            bool changed = false;

            GUILayout.BeginVertical("box");

            GUILayout.BeginHorizontal();
            GUILayout.Label(string.IsNullOrWhiteSpace(title) ? "Inspiration Consumers" : title);
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Restore All Defaults", GUILayout.Width(150f)))
            {
                // Restore replaces all consumer rows with the default text and collapses every
                // expanded consumer row.
                entry.BoxedValue = defaultRaw ?? string.Empty;
                ExpandedConsumerRows.Clear();
                RebuildDefinitionsFromConfig();

                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }

            GUILayout.EndHorizontal();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                string rowKey = "consumer_" + i;
                bool expanded = ExpandedConsumerRows.Contains(rowKey);

                EditableConsumerRow defaultRow;
                // Defaults are matched by prefab name, case-sensitively.
                bool hasDefaultRow = defaultRows.TryGetValue(row.PrefabName ?? string.Empty, out defaultRow);

                // Costs are compared as normalized integers, so "02" equals "2".
                bool isNewerThanDefault = hasDefaultRow && !EditableConsumerRowsEqual(row, defaultRow);
                bool isUserAdded = !hasDefaultRow;

                string displayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.PrefabName : row.DisplayName;
                string headerText = displayName +
                                    "  |  Primary " + row.PrimaryCostRaw +
                                    "  |  Secondary " + row.SecondaryCostRaw;

                if (isUserAdded)
                    headerText = "<color=#86D9FF>" + headerText + "</color>";
                else if (isNewerThanDefault)
                    headerText = "<color=#FFD37A>" + headerText + "</color>";

                GUILayout.BeginHorizontal("box");

                if (GUILayout.Button(expanded ? "▼" : "▶", GUILayout.Width(28f)))
                {
                    if (expanded)
                        ExpandedConsumerRows.Remove(rowKey);
                    else
                        ExpandedConsumerRows.Add(rowKey);
                }

                GUILayout.Label(headerText, new GUIStyle(GUI.skin.label) { richText = true });

                if (!isUserAdded)
                {
                    if (GUILayout.Button("R", GUILayout.Width(28f)))
                    {
                        row.DisplayName = defaultRow.DisplayName;
                        row.PrefabName = defaultRow.PrefabName;
                        row.PrimaryCostRaw = defaultRow.PrimaryCostRaw;
                        row.SecondaryCostRaw = defaultRow.SecondaryCostRaw;
                        changed = true;
                    }
                }

                // Removal steps i back one and closes the row's horizontal group before
                // continuing.
                if (GUILayout.Button("X", GUILayout.Width(28f)))
                {
                    rows.RemoveAt(i);
                    changed = true;
                    i--;
                    GUILayout.EndHorizontal();
                    continue;
                }

                GUILayout.EndHorizontal();

                if (!expanded)
                    continue;

                GUILayout.BeginVertical("box");

                changed |= DrawStringField("Display Name", ref row.DisplayName);
                changed |= DrawStringField("Prefab Name", ref row.PrefabName);
                changed |= DrawStringField("Primary Cost", ref row.PrimaryCostRaw);
                changed |= DrawStringField("Secondary Cost", ref row.SecondaryCostRaw);

                GUILayout.EndVertical();
            }

            GUILayout.Space(4f);

            if (GUILayout.Button("+ Add Consumer"))
            {
                // The placeholder prefab name is not in the defaults, so the new row shows as
                // user-added.
                rows.Add(new EditableConsumerRow
                {
                    DisplayName = "New Consumer",
                    PrefabName = "PrefabNameHere",
                    PrimaryCostRaw = "0",
                    SecondaryCostRaw = "0",
                });
                changed = true;
            }

            GUILayout.EndVertical();

            if (changed)
                entry.BoxedValue = SerializeEditableConsumerRows(rows);
        }

        /// <summary>
        /// Maps default rows by SourceName for lookup by the drawer; rows with blank names are left
        /// out, and a later row with the same name replaces an earlier one.
        /// </summary>
        private static Dictionary<string, EditableSourceRow> BuildSourceRowsByName(string raw)
        {
            var map = new Dictionary<string, EditableSourceRow>();
            var rows = ParseEditableSourceRows(raw);

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null || string.IsNullOrWhiteSpace(row.SourceName))
                    continue;

                map[row.SourceName] = row;
            }

            return map;
        }

        /// <summary>
        /// Maps default consumer rows by PrefabName; rows with blank names are left out and later
        /// duplicates replace earlier ones.
        /// </summary>
        private static Dictionary<string, EditableConsumerRow> BuildConsumerRowsByPrefab(string raw)
        {
            var map = new Dictionary<string, EditableConsumerRow>();
            var rows = ParseEditableConsumerRows(raw);

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null || string.IsNullOrWhiteSpace(row.PrefabName))
                    continue;

                map[row.PrefabName] = row;
            }

            return map;
        }

        /// <summary>
        /// Compares every field after the same normalization the serializer uses, so "Item" equals
        /// "ItemStat" and "20" equals "20.00"; either row being null counts as different.
        /// </summary>
        private static bool EditableSourceRowsEqual(EditableSourceRow a, EditableSourceRow b)
        {
            if (a == null || b == null)
                return false;

            return string.Equals(a.DisplayName ?? string.Empty, b.DisplayName ?? string.Empty, StringComparison.Ordinal) &&
                   string.Equals(NormalizeSourceTypeForConfig(a.SourceTypeRaw), NormalizeSourceTypeForConfig(b.SourceTypeRaw), StringComparison.Ordinal) &&
                   string.Equals(a.SourceName ?? string.Empty, b.SourceName ?? string.Empty, StringComparison.Ordinal) &&
                   a.ActivatesInspiration == b.ActivatesInspiration &&
                   string.Equals(NormalizeFloatText(a.GainPercentRaw, "0"), NormalizeFloatText(b.GainPercentRaw, "0"), StringComparison.Ordinal) &&
                   string.Equals(NormalizeIntText(a.MaxBonusRaw, "0"), NormalizeIntText(b.MaxBonusRaw, "0"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares all four consumer fields, the costs as normalized integers; a null row never
        /// compares equal.
        /// </summary>
        private static bool EditableConsumerRowsEqual(EditableConsumerRow a, EditableConsumerRow b)
        {
            if (a == null || b == null)
                return false;

            return string.Equals(a.DisplayName ?? string.Empty, b.DisplayName ?? string.Empty, StringComparison.Ordinal) &&
                   string.Equals(a.PrefabName ?? string.Empty, b.PrefabName ?? string.Empty, StringComparison.Ordinal) &&
                   string.Equals(NormalizeIntText(a.PrimaryCostRaw, "0"), NormalizeIntText(b.PrimaryCostRaw, "0"), StringComparison.Ordinal) &&
                   string.Equals(NormalizeIntText(a.SecondaryCostRaw, "0"), NormalizeIntText(b.SecondaryCostRaw, "0"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Draws a labeled text field and reports a change only when the text differs; null is
        /// shown as empty, and leaving it empty does not count as a change.
        /// </summary>
        private static bool DrawStringField(string label, ref string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(135f));
            string next = GUILayout.TextField(value ?? string.Empty);
            GUILayout.EndHorizontal();

            if (string.Equals(next, value ?? string.Empty, StringComparison.Ordinal))
                return false;

            value = next;
            return true;
        }

        /// <summary>
        /// Shows the source type as a two-button choice; any Item spelling selects index 1, and a
        /// new choice writes the canonical "ItemStat" or "StatusEffect".
        /// </summary>
        private static bool DrawSourceTypeField(EditableSourceRow row)
        {
            int currentIndex = IsItemSourceTypeRaw(row.SourceTypeRaw) ? 1 : 0;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Source Type", GUILayout.Width(135f));

            // The column count equals the option count, so both buttons sit in a single row.
            int nextIndex = GUILayout.SelectionGrid(
                currentIndex,
                SourceTypeDisplayOptions,
                SourceTypeDisplayOptions.Length);

            GUILayout.EndHorizontal();

            if (nextIndex == currentIndex)
                return false;

            row.SourceTypeRaw = nextIndex == 1 ? "ItemStat" : "StatusEffect";
            return true;
        }

        /// <summary>
        /// Uses the same cleanup as TryParseSourceType, so both agree on what counts as an item
        /// type.
        /// </summary>
        private static bool IsItemSourceTypeRaw(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string cleaned = raw.Trim().Replace(" ", "").Replace("_", "").Replace("-", "");

            return string.Equals(cleaned, "Item", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cleaned, "ItemStat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Editor-side parser, more lenient than ParseSourcesConfig: unknown types become
        /// StatusEffect and blank names are kept, so the user can still see and fix them, while
        /// rows with fewer than five fields are silently left out.
        /// </summary>
        private static List<EditableSourceRow> ParseEditableSourceRows(string raw)
        {
            var result = new List<EditableSourceRow>();
            if (string.IsNullOrWhiteSpace(raw))
                return result;

            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                string[] parts = line.Split('|');

                // The field layout matches ParseSourcesConfig's current-format branch, with the
                // values normalized for display.
                if (parts.Length >= 6)
                {
                    result.Add(new EditableSourceRow
                    {
                        DisplayName = parts[0].Trim(),
                        SourceTypeRaw = NormalizeSourceTypeForConfig(parts[1]),
                        SourceName = parts[2].Trim(),
                        ActivatesInspiration = ParseBoolSafe(parts[3], false),
                        GainPercentRaw = NormalizeFloatText(parts[4], "0"),
                        MaxBonusRaw = NormalizeIntText(parts[5], "0"),
                    });
                    continue;
                }

                // Legacy five-field rows are loaded with the source name as display name; saving
                // rewrites them in the six-field format.
                if (parts.Length >= 5)
                {
                    string sourceName = parts[1].Trim();
                    result.Add(new EditableSourceRow
                    {
                        DisplayName = sourceName,
                        SourceTypeRaw = NormalizeSourceTypeForConfig(parts[0]),
                        SourceName = sourceName,
                        ActivatesInspiration = ParseBoolSafe(parts[2], false),
                        GainPercentRaw = NormalizeFloatText(parts[3], "0"),
                        MaxBonusRaw = NormalizeIntText(parts[4], "0"),
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Editor-side consumer parser; rows with fewer than three fields are silently left out.
        /// </summary>
        private static List<EditableConsumerRow> ParseEditableConsumerRows(string raw)
        {
            var result = new List<EditableConsumerRow>();
            if (string.IsNullOrWhiteSpace(raw))
                return result;

            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                string[] parts = line.Split('|');

                if (parts.Length >= 4)
                {
                    result.Add(new EditableConsumerRow
                    {
                        DisplayName = parts[0].Trim(),
                        PrefabName = parts[1].Trim(),
                        PrimaryCostRaw = NormalizeIntText(parts[2], "0"),
                        SecondaryCostRaw = NormalizeIntText(parts[3], "0"),
                    });
                    continue;
                }

                if (parts.Length >= 3)
                {
                    string prefabName = parts[0].Trim();
                    result.Add(new EditableConsumerRow
                    {
                        DisplayName = prefabName,
                        PrefabName = prefabName,
                        PrimaryCostRaw = NormalizeIntText(parts[1], "0"),
                        SecondaryCostRaw = NormalizeIntText(parts[2], "0"),
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Always writes the six-field current format, drops rows whose sanitized SourceName is
        /// blank, and returns an empty string when no rows remain.
        /// </summary>
        private static string SerializeEditableSourceRows(List<EditableSourceRow> rows)
        {
            if (rows == null || rows.Count <= 0)
                return string.Empty;

            var lines = new List<string>();
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null)
                    continue;

                // Pipes and line breaks are removed so a field cannot split a row, e.g. "A|B"
                // becomes "AB".
                string sourceName = SanitizeConfigField(row.SourceName);
                if (string.IsNullOrWhiteSpace(sourceName))
                    continue;

                // A blank display name is saved as the source name, so the stored row always has
                // all six fields filled.
                string displayName = SanitizeConfigField(string.IsNullOrWhiteSpace(row.DisplayName) ? sourceName : row.DisplayName);
                string sourceType = NormalizeSourceTypeForConfig(row.SourceTypeRaw);
                string activatesInspiration = row.ActivatesInspiration ? "true" : "false";
                string gainPercent = NormalizeFloatText(row.GainPercentRaw, "0");
                string maxBonus = NormalizeIntText(row.MaxBonusRaw, "0");

                lines.Add(displayName + "|" + sourceType + "|" + sourceName + "|" + activatesInspiration + "|" + gainPercent + "|" + maxBonus);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Always writes the four-field format; rows whose sanitized PrefabName is blank are
        /// dropped.
        /// </summary>
        private static string SerializeEditableConsumerRows(List<EditableConsumerRow> rows)
        {
            if (rows == null || rows.Count <= 0)
                return string.Empty;

            var lines = new List<string>();
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null)
                    continue;

                string prefabName = SanitizeConfigField(row.PrefabName);
                if (string.IsNullOrWhiteSpace(prefabName))
                    continue;

                string displayName = SanitizeConfigField(string.IsNullOrWhiteSpace(row.DisplayName) ? prefabName : row.DisplayName);
                string primaryCost = NormalizeIntText(row.PrimaryCostRaw, "0");
                string secondaryCost = NormalizeIntText(row.SecondaryCostRaw, "0");

                lines.Add(displayName + "|" + prefabName + "|" + primaryCost + "|" + secondaryCost);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Anything not recognized as an item type becomes "StatusEffect", so "Foo" saves as
        /// "StatusEffect".
        /// </summary>
        private static string NormalizeSourceTypeForConfig(string raw)
        {
            return IsItemSourceTypeRaw(raw) ? "ItemStat" : "StatusEffect";
        }

        /// <summary>
        /// Parses as an integer and floors it at 0, e.g. "-3" gives "0", " 7 " gives "7", and "abc"
        /// gives the parsed fallback.
        /// </summary>
        private static string NormalizeIntText(string raw, string fallback)
        {
            return Mathf.Max(0, ParseIntSafe(raw, ParseIntSafe(fallback, 0)))
                        .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats with up to two decimals and no floor: 2.5 gives "2.5", 1.239 gives "1.24", 600
        /// gives "600", and "-5" stays "-5".
        /// </summary>
        private static string NormalizeFloatText(string raw, string fallback)
        {
            return ParseFloatSafe(raw, ParseFloatSafe(fallback, 0f))
                        .ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null or empty input gives an empty string; otherwise pipes and line breaks are stripped
        /// and the result is trimmed.
        /// </summary>
        private static string SanitizeConfigField(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return string.Empty;

            return raw.Replace("|", "")
                      .Replace("\r", "")
                      .Replace("\n", "")
                      .Trim();
        }

        /// <summary>
        /// Holds one source row as editable text; the fields are public fields rather than
        /// properties so DrawStringField can take them by ref.
        /// </summary>
        private sealed class EditableSourceRow
        {
            public string DisplayName;
            public string SourceTypeRaw;
            public string SourceName;
            public bool ActivatesInspiration;
            public string GainPercentRaw;
            public string MaxBonusRaw;
        }

        /// <summary>
        /// Holds one consumer row as text; the costs stay strings while being edited and are
        /// normalized on save.
        /// </summary>
        private sealed class EditableConsumerRow
        {
            public string DisplayName;
            public string PrefabName;
            public string PrimaryCostRaw;
            public string SecondaryCostRaw;
        }
    }
}
