/*
 * Raises the level CraftingStation.GetLevel reports for listed station prefabs so that it is never
 * below a configured base plus the station's current extension count. The Harmony postfix builds
 * the BaseLevels lookup from Defs on its first call. It then maps the station instance back to its
 * prefab name and can only raise the game's result, never lower it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal static class CraftingStationBaseLevel
{
    /// <summary>
    /// While false, Log returns before writing anything, though callers still build their message
    /// strings.
    /// </summary>
    private const bool LoggingEnabled = false;

    /// <summary>
    /// Set before the Defs loop runs, so the lookup is filled only on the first GetLevel call and
    /// later calls return at once.
    /// </summary>
    private static bool _initialized;

    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        // Null defs and empty prefab names are skipped silently, base levels below 1 are skipped
        // with a log line, and a repeated prefab name overwrites the earlier value through the
        // indexer.
        foreach (StationDef def in Defs)
        {
            if (def == null || string.IsNullOrEmpty(def.PrefabName))
            {
                continue;
            }

            if (def.BaseLevel < 1)
            {
                Log(
                    "Invalid def ignored | " +
                    "prefab=" + def.PrefabName + " | " +
                    "baseLevel=" + def.BaseLevel);

                continue;
            }

            BaseLevels[def.PrefabName] = def.BaseLevel;

            Log(
                "Registered | " +
                "prefab=" + def.PrefabName + " | " +
                "baseLevel=" + def.BaseLevel);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
    private static class CraftingStation_GetLevel_Patch
    {
        private static void Postfix(
            CraftingStation __instance,
            ref int __result)
        {
            EnsureInitialized();

            string prefabName = GetPrefabName(__instance);

            if (string.IsNullOrEmpty(prefabName))
            {
                return;
            }

            int baseLevel;

            if (!BaseLevels.TryGetValue(prefabName, out baseLevel))
            {
                return;
            }

            // Example: MagicWeaver_DO has base 4, so with 2 extensions the floor is 6. A game
            // result of 3 becomes 6, while 7 stays 7 because Math.Max never lowers the level.
            int extensions = __instance.GetExtentionCount(false);
            int minimumLevel = baseLevel + extensions;
            int before = __result;

            __result = Math.Max(__result, minimumLevel);

            if (__result != before)
            {
                Log(
                    "Level adjusted | " +
                    "prefab=" + prefabName + " | " +
                    "baseLevel=" + baseLevel + " | " +
                    "extensions=" + extensions + " | " +
                    "before=" + before + " | " +
                    "after=" + __result);
            }
        }
    }

    private static string GetPrefabName(CraftingStation station)
    {
        if (station == null || station.gameObject == null)
        {
            return null;
        }

        // Spawned stations carry Unity's "(Clone)" suffix, and removing one trailing copy lets
        // "MagicWeaver_DO(Clone)" match the key "MagicWeaver_DO". Null is returned when the
        // station, its object or its name is missing.
        string name = station.gameObject.name;

        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        const string CloneSuffix = "(Clone)";

        if (name.EndsWith(CloneSuffix, StringComparison.Ordinal))
        {
            name = name.Substring(
                0,
                name.Length - CloneSuffix.Length);
        }

        return name;
    }

    private static void Log(string message)
    {
        if (!LoggingEnabled)
        {
            return;
        }

        Debug.Log("[CraftingStationBaseLevel] " + message);
    }

    private sealed class StationDef
    {
        public readonly string PrefabName;
        public readonly int BaseLevel;

        public StationDef(string prefabName, int baseLevel)
        {
            PrefabName = prefabName;
            BaseLevel = baseLevel;
        }
    }

    private static readonly StationDef[] Defs = new StationDef[]
    {
        new StationDef("MagicWeaver_DO", 4),
    };

    /// <summary>
    /// Uses an ordinal comparer, so lookups are case-sensitive. Only EnsureInitialized fills it.
    /// </summary>
    private static readonly Dictionary<string, int> BaseLevels =
        new Dictionary<string, int>(StringComparer.Ordinal);

}
