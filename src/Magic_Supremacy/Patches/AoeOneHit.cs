/*
 * Makes certain trap-style AOE prefabs fire only once. A Harmony postfix on Aoe.OnHit acts when
 * OnHit returned true for a prefab listed in OneHitAoeRegistry. It spawns that prefab's center
 * effect at the AOE's position and rotation, then destroys the AOE. PendingDestroyInstanceIds
 * marks the AOE on its first hit, so later hits that arrive before it is gone spawn no second
 * effect.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Magic_Supremacy.Patches
{
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
    public static class AoeOneHit
    {
        /// <summary>
        /// The key is the AOE prefab name after NormalizeName, and the value is the effect prefab
        /// to spawn. A blank value destroys the AOE without any effect. Each of these prefabs is
        /// also capped by AoeCount, whose entries go dead once the AOE is destroyed here.
        /// </summary>
        private static readonly Dictionary<string, string> OneHitAoeRegistry = new Dictionary<string, string>
        {
            { "aoe_mushroomcaller_set_DO",          "fx_mushroomcaller_staff_trap_hit_DO" },
            { "aoe_mushroomcaller_staff_trap_DO",   "fx_mushroomcaller_staff_trap_hit_DO" },
            { "aoe_lightcaller_staff_sigil_DO",     "fx_lightcaller_staff_sigil_hit_DO" },
            { "aoe_frostcaller_staff_bow_trap_DO",  "fx_frostcaller_staff_bow_trap_hit_DO" },
            { "aoe_stormcaller_staff_sphere_trap_DO","fx_stormcaller_staff_sphere_trap_hit_DO" },
        };

        /// <summary>
        /// Holds the instance IDs of AOEs that have already received an effect and a destroy call.
        /// </summary>
        private static readonly HashSet<int> PendingDestroyInstanceIds = new HashSet<int>();

        private const bool DebugLogs = false;

        /// <summary>
        /// __result is OnHit's return value. A false result is ignored, so only a reported hit uses
        /// up the AOE.
        /// </summary>
        private static void Postfix(Aoe __instance, bool __result)
        {
            try
            {
                if (!__result)
                    return;

                if (__instance == null)
                {
                    Log("Postfix skipped: __instance is null.");
                    return;
                }

                GameObject aoeObject = __instance.gameObject;
                if (aoeObject == null)
                {
                    Log("Postfix skipped: AOE gameObject is null.");
                    return;
                }

                string clonelessName = NormalizeName(aoeObject.name);

                if (!OneHitAoeRegistry.TryGetValue(clonelessName, out string fxPrefabName))
                    return;

                int instanceId = aoeObject.GetInstanceID();

                if (PendingDestroyInstanceIds.Contains(instanceId))
                {
                    Log($"Destroy skipped (already pending): {clonelessName}");
                    return;
                }

                // The AOE is marked before its effect is spawned or it is destroyed, so any hit
                // that arrives while the destroy is still pending stops at the check above.
                PendingDestroyInstanceIds.Add(instanceId);

                Log($"One-hit AOE triggered: {clonelessName}");

                if (!string.IsNullOrWhiteSpace(fxPrefabName))
                {
                    SpawnCenterFx(
                        fxPrefabName,
                        __instance.transform.position,
                        __instance.transform.rotation,
                        clonelessName);
                }
                else
                {
                    Log($"No center FX configured for: {clonelessName}");
                }

                // The AOE is destroyed the same way as in AoeCount: through ZNetScene when an
                // instance exists, and through Unity's Object.Destroy otherwise.
                if (ZNetScene.instance != null)
                {
                    Log($"Destroying AOE via ZNetScene.Destroy: {clonelessName}");
                    ZNetScene.instance.Destroy(aoeObject);
                }
                else
                {
                    Log($"ZNetScene.instance is null, fallback Object.Destroy: {clonelessName}");
                    UnityEngine.Object.Destroy(aoeObject);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AoeOneHit] Exception in Postfix: {ex}");
            }
        }

        private static void SpawnCenterFx(string fxPrefabName, Vector3 position, Quaternion rotation, string aoePrefabName)
        {
            GameObject fxPrefab = FindPrefab(fxPrefabName);
            if (fxPrefab == null)
            {
                Log($"Center FX prefab not found for AOE '{aoePrefabName}': {fxPrefabName}");
                return;
            }

            UnityEngine.Object.Instantiate(fxPrefab, position, rotation);
            Log($"Spawned center FX '{fxPrefabName}' for AOE '{aoePrefabName}' at {position}");
        }

        /// <summary>
        /// Looks up the cleaned name with ZNetScene.GetPrefab first and ObjectDB.GetItemPrefab
        /// second. If the name is blank or neither lookup finds it, the method returns null and
        /// SpawnCenterFx spawns nothing.
        /// </summary>
        private static GameObject FindPrefab(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                return null;

            string normalized = NormalizeName(prefabName);

            if (ZNetScene.instance != null)
            {
                GameObject fromScene = ZNetScene.instance.GetPrefab(normalized);
                if (fromScene != null)
                    return fromScene;
            }

            if (ObjectDB.instance != null)
            {
                GameObject fromDb = ObjectDB.instance.GetItemPrefab(normalized);
                if (fromDb != null)
                    return fromDb;
            }

            return null;
        }

        /// <summary>
        /// Cuts the name from the first "(Clone)" onwards and trims it, so
        /// "aoe_lightcaller_staff_sigil_DO(Clone)" becomes "aoe_lightcaller_staff_sigil_DO". Null
        /// or empty input gives an empty string.
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            const string cloneSuffix = "(Clone)";

            int idx = name.IndexOf(cloneSuffix);
            if (idx >= 0)
                name = name.Substring(0, idx);

            return name.Trim();
        }

        private static void Log(string message)
        {
        }
    }
}
