/*
 * Caps how many instances of certain player-cast AOE prefabs can exist at once, counted per player
 * and per prefab. A Harmony postfix on Aoe.Setup cuts the clone suffix from the spawned object's
 * name and looks up its limit in LimitedAoeMap, which is built once from LimitedAoes. It then
 * records the object in ActiveAoesByPlayer under the owner's player ID. When a list grows past its
 * limit, EnforceLimit destroys the oldest entries by spawn sequence. RegisteredInstanceIds holds
 * the instance ID of every tracked object for all players, and destroyed objects are pruned from a
 * list whenever that list is touched.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Magic_Supremacy.Patches
{
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    public static class AoeCount
    {
        private sealed class LimitedAoeConfig
        {
            public string PrefabName;
            public int MaxCount;

            public LimitedAoeConfig(string prefabName, int maxCount)
            {
                PrefabName = prefabName;
                MaxCount = maxCount;
            }
        }

        private static readonly LimitedAoeConfig[] LimitedAoes = new LimitedAoeConfig[]
        {
            new LimitedAoeConfig("aoe_mushroomcaller_set_DO", 6),
            new LimitedAoeConfig("aoe_mushroomcaller_staff_trap_DO", 6),
            new LimitedAoeConfig("aoe_mushroomcaller_staff_light_DO", 4),
            new LimitedAoeConfig("aoe_totemcaller_staff_pull_DO", 2),
            new LimitedAoeConfig("aoe_totemcaller_staff_buff_DO", 2),
            new LimitedAoeConfig("aoe_frostcaller_staff_bow_trap_DO", 3),
            new LimitedAoeConfig("aoe_lightcaller_staff_sigil_DO", 3),
            new LimitedAoeConfig("aoe_lightcaller_staff_light_DO", 3),
            new LimitedAoeConfig("aoe_stormcaller_staff_sphere_trap_DO", 6)
        };

        /// <summary>
        /// Filled from LimitedAoes when the type is initialized. LimitedAoes must stay declared
        /// above this field, because static field initializers run in textual order and
        /// BuildConfigMap would otherwise read a null array.
        /// </summary>
        private static readonly Dictionary<string, int> LimitedAoeMap = BuildConfigMap();

        /// <summary>
        /// Maps a player ID to a prefab name, and the prefab name to that prefab's live entries.
        /// Each player's limit for each prefab is therefore counted on its own, so one player can
        /// hold 6 "aoe_mushroomcaller_set_DO" and 6 "aoe_mushroomcaller_staff_trap_DO" at the same
        /// time.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, List<TrackedAoeEntry>>> ActiveAoesByPlayer =
            new Dictionary<long, Dictionary<string, List<TrackedAoeEntry>>>();

        /// <summary>
        /// Holds the instance IDs of the entries in all lists. An ID is added together with its
        /// entry and released when that entry is destroyed or found dead.
        /// </summary>
        private static readonly HashSet<int> RegisteredInstanceIds = new HashSet<int>();
        /// <summary>
        /// A single counter shared by all players and prefabs that gives each registration a
        /// unique, rising Sequence. A lower Sequence means an older spawn.
        /// </summary>
        private static long _spawnSequence = 0L;

        private const bool DebugLogs = false;

        /// <summary>
        /// Describes one tracked spawn. Once the object is destroyed, Unity makes GameObject
        /// compare equal to null, and that is how CleanupDeadEntries finds dead entries.
        /// </summary>
        private sealed class TrackedAoeEntry
        {
            public GameObject GameObject;
            public int InstanceId;
            public long Sequence;
            public string PrefabName;
            public long PlayerId;
        }

        /// <summary>
        /// Harmony runs this after Aoe.Setup and fills owner from the Setup parameter with the same
        /// name. Any exception is logged here instead of being passed up to Setup's caller.
        /// </summary>
        private static void Postfix(Aoe __instance, Character owner)
        {
            try
            {
                if (__instance == null)
                {
                    Log("Setup postfix skipped: __instance is null.");
                    return;
                }

                GameObject aoeObject = __instance.gameObject;
                if (aoeObject == null)
                {
                    Log("Setup postfix skipped: aoeObject is null.");
                    return;
                }

                string clonelessName = NormalizeName(aoeObject.name);

                // Считаем только свои AOE из словаря
                if (!LimitedAoeMap.TryGetValue(clonelessName, out int maxCount))
                    return;

                // A limit below 1 would make EnforceLimit destroy every instance, so such a prefab
                // is left unlimited.
                if (maxCount <= 0)
                {
                    Log($"Prefab '{clonelessName}' is configured with invalid maxCount={maxCount}. Skipping.");
                    return;
                }

                // An AOE with no owner, or with an owner that is not a Player, is never limited.
                Player player = owner as Player;
                if (player == null)
                {
                    Log($"Prefab '{clonelessName}' skipped: owner is not Player.");
                    return;
                }

                long playerId = player.GetPlayerID();
                if (playerId == 0L)
                {
                    Log($"Prefab '{clonelessName}' skipped: playerId is 0.");
                    return;
                }

                int instanceId = aoeObject.GetInstanceID();

                // Защита от двойного Setup на одном и том же объекте
                if (RegisteredInstanceIds.Contains(instanceId))
                {
                    Log($"Duplicate Setup registration skipped for '{clonelessName}', instanceId={instanceId}, playerId={playerId}");
                    return;
                }

                if (!ActiveAoesByPlayer.TryGetValue(playerId, out Dictionary<string, List<TrackedAoeEntry>> prefabMap))
                {
                    prefabMap = new Dictionary<string, List<TrackedAoeEntry>>();
                    ActiveAoesByPlayer[playerId] = prefabMap;
                }

                if (!prefabMap.TryGetValue(clonelessName, out List<TrackedAoeEntry> entries))
                {
                    entries = new List<TrackedAoeEntry>();
                    prefabMap[clonelessName] = entries;
                }

                // Dead objects are pruned before the new entry is added, so the count and the
                // limit check cover live instances only.
                CleanupDeadEntries(entries);

                var newEntry = new TrackedAoeEntry
                {
                    GameObject = aoeObject,
                    InstanceId = instanceId,
                    Sequence = ++_spawnSequence,
                    PrefabName = clonelessName,
                    PlayerId = playerId
                };

                entries.Add(newEntry);
                RegisteredInstanceIds.Add(instanceId);

                Log($"Registered AOE '{clonelessName}' for playerId={playerId}. Count={entries.Count}/{maxCount}. Pos={aoeObject.transform.position}");

                // Worked case with a limit of 3: the live sequences are 4, 7 and 9, and the new
                // spawn gets 10. The count of 4 is above 3, so sequence 4 is destroyed and 7, 9
                // and 10 remain. The entry just added always survives, because it has the highest
                // sequence and the limit is at least 1.
                EnforceLimit(entries, maxCount, clonelessName, playerId);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AoeCount] Exception in Setup postfix: {ex}");
            }
        }

        /// <summary>
        /// Destroys one oldest entry per pass until the list fits maxCount. Each entry is taken out
        /// of the list directly, because a destroyed GameObject need not compare equal to null
        /// straight away, and relying on that could make the loop destroy the same object twice.
        /// </summary>
        private static void EnforceLimit(List<TrackedAoeEntry> entries, int maxCount, string prefabName, long playerId)
        {
            CleanupDeadEntries(entries);

            while (entries.Count > maxCount)
            {
                TrackedAoeEntry oldest = FindOldest(entries);
                // FindOldest returns null only when the list has no non-null entries. Breaking
                // here stops the loop from spinning forever.
                if (oldest == null)
                {
                    Log($"EnforceLimit: oldest entry is null for prefab='{prefabName}', playerId={playerId}");
                    break;
                }

                Log($"Limit exceeded for prefab='{prefabName}', playerId={playerId}. Count={entries.Count}, limit={maxCount}. Removing oldest instanceId={oldest.InstanceId}, sequence={oldest.Sequence}");

                DestroyTrackedEntry(oldest);
                entries.Remove(oldest);
            }

            CleanupDeadEntries(entries);

            Log($"Post-limit state for prefab='{prefabName}', playerId={playerId}: Count={entries.Count}/{maxCount}");
        }

        private static TrackedAoeEntry FindOldest(List<TrackedAoeEntry> entries)
        {
            TrackedAoeEntry oldest = null;

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (entry == null) continue;

                if (oldest == null || entry.Sequence < oldest.Sequence)
                    oldest = entry;
            }

            return oldest;
        }

        private static void DestroyTrackedEntry(TrackedAoeEntry entry)
        {
            if (entry == null)
                return;

            // The ID is released even when the object is already gone, so RegisteredInstanceIds
            // stays in step with the lists.
            RegisteredInstanceIds.Remove(entry.InstanceId);

            if (entry.GameObject == null)
            {
                Log($"DestroyTrackedEntry skipped: GameObject already null for instanceId={entry.InstanceId}");
                return;
            }

            string prefabName = entry.PrefabName;
            Vector3 pos = entry.GameObject.transform.position;

            // The scene's ZNetScene.Destroy is used when a ZNetScene instance exists, and Unity's
            // Object.Destroy only when it does not.
            if (ZNetScene.instance != null)
            {
                Log($"Destroying oldest AOE via ZNetScene.Destroy: prefab='{prefabName}', instanceId={entry.InstanceId}, pos={pos}");
                ZNetScene.instance.Destroy(entry.GameObject);
            }
            else
            {
                Log($"ZNetScene.instance is null, fallback Object.Destroy: prefab='{prefabName}', instanceId={entry.InstanceId}, pos={pos}");
                UnityEngine.Object.Destroy(entry.GameObject);
            }
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt never shifts entries that have not been checked
        /// yet. An AOE destroyed elsewhere, for example by AoeOneHit after its hit, shows up here
        /// as a null GameObject, and its ID is released.
        /// </summary>
        private static void CleanupDeadEntries(List<TrackedAoeEntry> entries)
        {
            if (entries == null || entries.Count == 0)
                return;

            for (int i = entries.Count - 1; i >= 0; i--)
            {
                TrackedAoeEntry entry = entries[i];
                if (entry == null || entry.GameObject == null)
                {
                    if (entry != null)
                        RegisteredInstanceIds.Remove(entry.InstanceId);

                    entries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Keys are stored normalized and compared case-sensitively. Null configs and blank names
        /// are skipped, and a limit below 1 is skipped with a warning. When a name is repeated, the
        /// later entry overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, int> BuildConfigMap()
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < LimitedAoes.Length; i++)
            {
                var cfg = LimitedAoes[i];
                if (cfg == null) continue;

                string prefabName = NormalizeName(cfg.PrefabName);
                if (string.IsNullOrWhiteSpace(prefabName))
                    continue;

                if (cfg.MaxCount <= 0)
                {
                    Debug.LogWarning($"[AoeCount] Config skipped for '{prefabName}': MaxCount must be > 0.");
                    continue;
                }

                if (map.ContainsKey(prefabName))
                {
                    Debug.LogWarning($"[AoeCount] Duplicate config for prefab '{prefabName}'. Last value wins.");
                }

                map[prefabName] = cfg.MaxCount;
            }

            return map;
        }

        /// <summary>
        /// Drops everything from the first "(Clone)" onwards and trims spaces, so
        /// "aoe_totemcaller_staff_pull_DO(Clone)" becomes "aoe_totemcaller_staff_pull_DO". A null
        /// or empty name gives an empty string, which matches no key.
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            const string cloneSuffix = "(Clone)";
            int idx = name.IndexOf(cloneSuffix, StringComparison.Ordinal);
            if (idx >= 0)
                name = name.Substring(0, idx);

            return name.Trim();
        }

        private static void Log(string message)
        {
        }
    }
}
