/*
 * Runs after a character dies and, for each configured def whose required status effect is on the
 * corpse, instantiates that def's prefab. The postfix walks the def array in order and hands each
 * match to ProcessDef. ProcessDef resolves the prefab and gathers players within RecipientRadius,
 * then branches on the location mode. In the players-nearby mode, each qualifying player gets a
 * spawn at their position. In the corpse mode, one spawn appears at the death point, owned by a
 * chosen nearby player. SpawnAoe creates the object and calls Setup on its IProjectile with that
 * owner.
 */
using HarmonyLib;
using UnityEngine;

namespace Magic_Supremacy
{
    // =========================================================================
    // DeathTriggerSpawn_Character_OnDeath
    //
    // Postfix on Character.OnDeath: for every configured def whose
    // RequiredDeathSEHash is active on the dying character, spawns the def's
    // prefab either at each matching nearby player or at the death position.
    //
    // Multiple defs with the same RequiredDeathSEHash: each def produces its
    // own spawn.
    // =========================================================================
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class DeathTriggerSpawn_Character_OnDeath
    {
        /// <summary>
        /// Harmony calls this after OnDeath has returned, so the status-effect check sees the dying
        /// character's SEMan as it stands at that point.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            // An exception from any def is caught here, so it never reaches OnDeath, but the loop
            // stops and later defs in the array are not processed.
            try
            {
                SEMan seMan = __instance.GetSEMan();
                if (seMan == null) return;

                // The position is read once, so every def measures distance from the same point.
                Vector3 deathPosition = __instance.transform.position;

                for (int i = 0; i < DeathTriggerSpawnConfig.Defs.Length; i++)
                {
                    DeathTriggerSpawnDef def =
                        DeathTriggerSpawnConfig.Defs[i];
                    if (def == null) continue;
                    // A zero hash means no required effect, and such a def never spawns.
                    if (def.RequiredDeathSEHash == 0) continue;

                    if (!seMan.HaveStatusEffect(def.RequiredDeathSEHash))
                        continue;

                    ProcessDef(__instance, deathPosition, def, i);
                }
            }
            catch (System.Exception)
            {
            }
        }

        private static void ProcessDef(
            Character deadCharacter,
            Vector3 deathPosition,
            DeathTriggerSpawnDef def,
            int defIndex)
        {
            // Without a ZNetScene there is no way to look up prefabs, so the def is skipped.
            if (ZNetScene.instance == null)
            {
                return;
            }

            // The lookup is by name, so a misspelled or unregistered name quietly skips this def.
            GameObject prefab = ZNetScene.instance.GetPrefab(def.SpawnPrefabName);
            if (prefab == null)
            {
                return;
            }

            // Find nearby players ONCE per def (used by every mode + the
            // recipient-gate filtering).
            System.Collections.Generic.List<Player> nearbyPlayers =
                FindNearbyPlayers(deathPosition, def.RecipientRadius);

            // Mode A — world AoE, spawn at each matching player.
            if (def.SpawnLocationMode == DeathTriggerSpawnLocationMode.AtPlayersNearby)
            {
                // If SpawnLocationMode matches neither branch, nothing spawns for this def.
                ProcessAtPlayersNearby(
                    deadCharacter, deathPosition, prefab, def, defIndex, nearbyPlayers);
                return;
            }

            // Mode B — corpse object, spawn at deadChar's death position.
            if (def.SpawnLocationMode == DeathTriggerSpawnLocationMode.AtDeadCharacter)
            {
                ProcessAtDeadCharacter(
                    deadCharacter, deathPosition, prefab, def, defIndex, nearbyPlayers);
                return;
            }
        }

        private static void ProcessAtPlayersNearby(
            Character deadCharacter,
            Vector3 deathPosition,
            GameObject prefab,
            DeathTriggerSpawnDef def,
            int defIndex,
            System.Collections.Generic.List<Player> nearbyPlayers)
        {
            int spawnedCount = 0;
            for (int i = 0; i < nearbyPlayers.Count; i++)
            {
                Player player = nearbyPlayers[i];
                if (player == null) continue;

                // A zero hash lets every nearby player receive a spawn. For example, with three
                // players in range and two carrying the effect, this makes two spawns, each at one
                // of those players and owned by them.
                if (def.RecipientPlayerSEHash != 0)
                {
                    SEMan playerSeMan = player.GetSEMan();
                    if (playerSeMan == null) continue;
                    if (!playerSeMan.HaveStatusEffect(def.RecipientPlayerSEHash))
                        continue;
                }

                SpawnAoe(prefab, player.transform.position, player);
                spawnedCount++;
            }
        }

        private static void ProcessAtDeadCharacter(
            Character deadCharacter,
            Vector3 deathPosition,
            GameObject prefab,
            DeathTriggerSpawnDef def,
            int defIndex,
            System.Collections.Generic.List<Player> nearbyPlayers)
        {
            // Corpse mode makes at most one spawn per def, however many players are near.
            Player owner = SelectOwnerForCorpseSpawn(
                nearbyPlayers, deathPosition, def.RecipientPlayerSEHash);
            // Nobody within RecipientRadius means no owner, so nothing spawns.
            if (owner == null)
            {
                return;
            }

            SpawnAoe(prefab, deathPosition, owner);
        }

        // Find all Players within center-radius. Players list is small in
        // practice; linear scan per def per death.
        private static System.Collections.Generic.List<Player> FindNearbyPlayers(
            Vector3 center, float radius)
        {
            System.Collections.Generic.List<Player> result =
                new System.Collections.Generic.List<Player>();

            System.Collections.Generic.List<Player> allPlayers =
                Player.GetAllPlayers();
            // Returning an empty list makes both modes spawn nothing.
            if (allPlayers == null || allPlayers.Count == 0) return result;

            // Comparing squared distances avoids a square root. With radius 10, radiusSqr is 100,
            // so a player 8 m away (64) is included and the boundary counts as inside. A negative
            // radius squares to the same positive value.
            float radiusSqr = radius * radius;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                Player p = allPlayers[i];
                if (p == null) continue;
                float distSqr = (p.transform.position - center).sqrMagnitude;
                if (distSqr <= radiusSqr)
                    result.Add(p);
            }
            return result;
        }

        // Mode B owner selection — prefers the nearest player carrying the
        // preferred SE; if there is none (or no preferred SE is set), falls
        // back to the nearest player overall.
        private static Player SelectOwnerForCorpseSpawn(
            System.Collections.Generic.List<Player> nearbyPlayers,
            Vector3 deathPosition,
            int preferredSEHash)
        {
            Player bestOwner = null;
            float bestOwnerDist = float.MaxValue;
            Player bestAny = null;
            float bestAnyDist = float.MaxValue;

            for (int i = 0; i < nearbyPlayers.Count; i++)
            {
                Player player = nearbyPlayers[i];
                if (player == null) continue;

                // A squared distance keeps the same ordering as the real distance, which is all
                // the comparisons here need.
                float dist = (player.transform.position - deathPosition).sqrMagnitude;

                // The strict less-than means that on a tie the player earlier in the list is kept.
                if (dist < bestAnyDist)
                {
                    bestAnyDist = dist;
                    bestAny = player;
                }

                // bestAny is updated before the effect check, so the fallback considers every
                // player in range.
                if (preferredSEHash == 0) continue;
                SEMan seMan = player.GetSEMan();
                if (seMan == null) continue;
                if (!seMan.HaveStatusEffect(preferredSEHash)) continue;
                if (dist < bestOwnerDist)
                {
                    bestOwnerDist = dist;
                    bestOwner = player;
                }
            }

            // Example: A is 4 m away without the effect and B is 6 m away with it, so B is
            // returned. If neither carried it, A would be returned.
            return bestOwner != null ? bestOwner : bestAny;
        }

        // Direct prefab instantiation, set up with the supplied owner.
        private static GameObject SpawnAoe(
            GameObject prefab, Vector3 position, Character owner)
        {
            // The spawn faces the owner's facing. A null owner gives identity rotation.
            Quaternion rotation = owner != null
                ? owner.transform.rotation
                : Quaternion.identity;

            GameObject go = Object.Instantiate(prefab, position, rotation);

            // The root is searched first, then children, including inactive ones because of the
            // true argument.
            IProjectile projectile = go.GetComponent<IProjectile>();
            if (projectile == null)
                projectile = go.GetComponentInChildren<IProjectile>(true);
            // Setup receives zero velocity, zero for the float argument and null for the rest, so
            // only the owner is given. Prefabs without an IProjectile are left unconfigured.
            if (projectile != null)
                projectile.Setup(owner, Vector3.zero, 0f, null, null, null);

            return go;
        }

        /// <summary>
        /// A null character yields the literal text "null" instead of throwing.
        /// </summary>
        private static string SafeName(Character character)
        {
            return character != null ? character.name : "null";
        }
    }
}
