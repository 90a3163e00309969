using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Solrirex.CombatPatches
{
    /// <summary>
    /// Prevents specific bloodcaller attacks from terminating mid-attack due to health drain.
    /// </summary>
    public static class HealthLowBlockUseFix
    {
        /// <summary>
        /// Matched against the drop prefab's name, case-sensitively; other weapons keep the game's
        /// own behaviour.
        /// </summary>
        public static readonly HashSet<string> PatchedWeapons = new HashSet<string>
        {
            "StaffBloodcallerHeal_DO",
            "StaffBloodcallerShotgun_DO"
        };

        /// <summary>
        /// Each lookup is null if the game lacks that member, and the prefix then defers to the
        /// game's own code.
        /// </summary>
        private static readonly MethodInfo AttackGetAttackHealthMethod =
            AccessTools.Method(typeof(Attack), "GetAttackHealth");

        private static readonly FieldInfo AttackHealthLowBlockUseField =
            AccessTools.Field(typeof(Attack), "m_attackHealthLowBlockUse");

        private static readonly FieldInfo AttackCharacterField =
            AccessTools.Field(typeof(Attack), "m_character");

        private static readonly FieldInfo AttackWeaponField =
            AccessTools.Field(typeof(Attack), "m_weapon");

        /// <summary>
        /// Prevent the attack from starting if the player doesn't have enough health to complete it.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        public static class Attack_Start_HealthLowBlockUse_Patch
        {
            /// <summary>
            /// Harmony binds these parameters by name, so they must keep Attack.Start's names even
            /// where unused here.
            /// </summary>
            private static bool Prefix(
                Attack __instance,
                Humanoid character,
                Rigidbody body,
                ZSyncAnimation zanim,
                CharacterAnimEvent animEvent,
                VisEquipment visEquipment,
                ItemDrop.ItemData weapon,
                Attack previousAttack,
                float timeSinceLastAttack,
                float attackDrawPercentage,
                ref bool __result)
            {
                try
                {
                    // Only care about players
                    if (!(character is Player player)) return true;

                    // Short-circuit on weapons that we do not want to patch
                    if (weapon == null || weapon.m_dropPrefab == null) return true;
                    var prefab = Utils.GetPrefabName(weapon.m_dropPrefab);
                    if (!PatchedWeapons.Contains(prefab)) return true;

                    // Ensure the required methods & fields are accessible
                    if (AttackGetAttackHealthMethod == null ||
                        AttackHealthLowBlockUseField == null ||
                        AttackCharacterField == null ||
                        AttackWeaponField == null) return true;

                    // Bypass this check if m_attackHealthLowBlockUse is false.
                    var blockUseWhenLow = (bool)AttackHealthLowBlockUseField.GetValue(__instance);
                    // When the game doesn't block low-health use for this attack, nothing changes.
                    if (!blockUseWhenLow) return true;

                    // Set both fields so GetAttackHealth() doesn't NullReferenceException
                    AttackCharacterField.SetValue(__instance, character);
                    AttackWeaponField.SetValue(__instance, weapon);

                    // Get the health cost of this attack
                    float attackHealth =
                        (float)AttackGetAttackHealthMethod.Invoke(__instance, null);

                    // No cost? Let vanilla logic continue
                    if (attackHealth <= 0f) return true;

                    // Check whether the player has enough health to perform the full attack
                    if (!player.HaveHealth(attackHealth + 0.1f))
                    {
                        Hud.instance.FlashHealthBar();

                        // Start's caller reads false as the attack not starting.
                        __result = false;
                        // Skipping Start leaves the attack unstarted, so no health is drained.
                        return false; // skip the vanilla method
                    }

                    // Enough health: the game's Start runs and applies the cost itself.
                    return true;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[HealthLowBlockUseFix] Error in Attack.Start prefix: {e}");
                    // Any failure, such as a reflection or cast error, falls back to the game's
                    // own Start.
                    return true;
                }
            }
        }
    }
}
