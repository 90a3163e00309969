/*
 * Adds item-driven stat bonuses on top of the game's own results by Harmony-patching skill level,
 * max carry weight, the status-effect manager's adrenaline, walk velocity, fall damage and jump
 * hooks, and the static item tooltip builder. Each gameplay hook resolves the player, either
 * directly or through the status-effect manager's private character field. It then walks the
 * inventory's equipped items and matches each item's drop prefab name, ignoring case, against the
 * shared ExtendedStatsConfig list, summing or applying the matching entries. The tooltip postfix
 * formats the same entries for a single item and splices them into the game's text ahead of its
 * effect sections. Every hook catches and logs its own exceptions, so a failing lookup never
 * propagates into the patched game method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MagicSupremacy
{
    public static class ItemDropExtendedStats
    {
        #region Dev Logging Switches (set to true for verbose debug prints)
        /// <summary>
        /// Compile-time switches: a category prints only when both Enabled and its own flag are
        /// true, so with Enabled false every DLog helper below does nothing whatever the
        /// per-category flags say.
        /// </summary>
        private static class DevLog
        {
            public const bool Enabled = false;        // master switch

            public const bool Skill = false;
            public const bool CarryWeight = false;
            public const bool Adrenaline = false;
            public const bool MaxFallSpeed = false;
            public const bool FallDamage = false;
            public const bool Jump = false;
            public const bool Tooltips = false;       // tooltip injection / static tooltip calls
        }

        /// <summary>
        /// The caller's string interpolation has already built msg before this check runs, so a
        /// disabled category still pays for formatting the message.
        /// </summary>
        private static void DLogSkill(string msg)
        {
            if (DevLog.Enabled && DevLog.Skill)
                Debug.Log("[ItemDropExtendedStats] " + msg);
        }

        private static void DLogCarry(string msg)
        {
            if (DevLog.Enabled && DevLog.CarryWeight)
                Debug.Log("[ItemDropExtendedStats] " + msg);
        }

        private static void DLogAdrenaline(string msg)
        {
            if (DevLog.Enabled && DevLog.Adrenaline)
                Debug.Log("[ItemDropExtendedStats] " + msg);
        }

        private static void DLogMaxFallSpeed(string msg)
        {
            if (DevLog.Enabled && DevLog.MaxFallSpeed)
                Debug.Log("[ItemDropExtendedStats] " + msg);
        }

        private static void DLogFallDamage(string msg)
        {
            if (DevLog.Enabled && DevLog.FallDamage)
                Debug.Log("[ItemDropExtendedStats] " + msg);
        }

        private static void DLogJump(string msg)
        {
            if (DevLog.Enabled && DevLog.Jump)
                Debug.Log("[ItemDropExtendedStats] " + msg);
        }

        private static void DLogTooltip(string msg)
        {
            if (DevLog.Enabled && DevLog.Tooltips)
                Debug.Log("[ItemDropExtendedStats] " + msg);
        }

        private static void LogError(string msg)
        {
            // Errors are not gated by the dev switches, so every exception caught in these
            // patches is written.
            Debug.LogError("[ItemDropExtendedStats] " + msg);
        }
        #endregion

        #region Runtime Caches

        /// <summary>
        /// Cached field accessor for private SEMan.m_character.
        /// </summary>
        private static AccessTools.FieldRef<SEMan, Character> _semanCharacterRef;
        /// <summary>
        /// Lazy-init guard for _semanCharacterRef: the field accessor is resolved on first use by
        /// EnsureSEManInit, not at type load.
        /// </summary>
        private static bool _semanInit;

        private static void EnsureSEManInit()
        {
            if (_semanInit) return;
            // The flag is set before the lookup, so the lookup is attempted only once; if it
            // throws, GetPlayerFromSEMan catches and logs the exception and returns null.
            _semanInit = true;

            // FieldRefAccess produces a typed getter for the private field, so later reads need no
            // per-call reflection lookup.
            _semanCharacterRef = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        }

        /// <summary>
        /// Safe replacement for reflection-based access to SEMan.m_character.
        /// </summary>
        private static Player GetPlayerFromSEMan(SEMan seman)
        {
            if (seman == null) return null;

            try
            {
                EnsureSEManInit();
                var character = _semanCharacterRef(seman);
                // The as-cast yields null for any character that is not a Player, so every SEMan
                // hook below returns early and leaves the game's value alone for non-player
                // characters.
                return character as Player;
            }
            catch (Exception ex)
            {
                LogError("Exception in GetPlayerFromSEMan: " + ex);
                return null;
            }
        }
        #endregion

        #region Extended Stat Types

        /// <summary>
        /// Selects which hook consumes an entry and which field carries its amount: SkillLevelBonus
        /// reads SkillType and Value; CarryWeightBonus, AdrenalineGainModifier, MaxFallSpeed and
        /// FallDamageModifier read Value; JumpModifier reads VectorValue.
        /// </summary>
        public enum ExtendedStatType
        {
            SkillLevelBonus,
            CarryWeightBonus,
            AdrenalineGainModifier,
            MaxFallSpeed,
            FallDamageModifier,
            JumpModifier
        }

        /// <summary>
        /// One bonus granted by one item prefab; a prefab may have several entries, and every entry
        /// that matches an equipped item is applied.
        /// </summary>
        public class ExtendedStatEntry
        {
            public string PrefabName;
            public ExtendedStatType StatType;
            public Skills.SkillType SkillType;
            public float Value;
            public Vector3 VectorValue;

            /// <summary>
            /// Scalar form for stats whose consumers read only Value.
            /// </summary>
            public ExtendedStatEntry(string prefab, ExtendedStatType statType, float value)
            {
                PrefabName = prefab;
                StatType = statType;
                SkillType = default;
                Value = value;
                VectorValue = Vector3.zero;
            }

            /// <summary>
            /// Skill form: Value is a number of skill levels, added to GetSkillLevel's result when
            /// SkillType equals the queried skill or is SkillType.All.
            /// </summary>
            public ExtendedStatEntry(string prefab, ExtendedStatType statType, Skills.SkillType skillType, float value)
            {
                PrefabName = prefab;
                StatType = statType;
                SkillType = skillType;
                Value = value;
                VectorValue = Vector3.zero;
            }

            /// <summary>
            /// Vector form used by JumpModifier: each component is a fraction of the base jump
            /// along that axis, so (0, 0.2, 0) adds 20% of the base height.
            /// </summary>
            public ExtendedStatEntry(string prefab, ExtendedStatType statType, Vector3 vectorValue)
            {
                PrefabName = prefab;
                StatType = statType;
                SkillType = default;
                Value = 0f;
                VectorValue = vectorValue;
            }
        }

        /// <summary>
        /// Scanned linearly for each equipped item on every patched call, so the cost grows with
        /// entries times equipped items. Matching entries stack: if one prefab had two
        /// SkillLevelBonus lines for the same skill, both values would be added. readonly fixes
        /// only the reference, so entries added or removed at runtime take effect on the next call.
        /// </summary>
        public static readonly List<ExtendedStatEntry> ExtendedStatsConfig = new List<ExtendedStatEntry>
        {
            new ExtendedStatEntry("ArmorInspirationTrinketMountain_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 2),
            new ExtendedStatEntry("ArmorInspirationTrinketPlains_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 2),
            new ExtendedStatEntry("ArmorInspirationTrinketMistlands_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 2),
            new ExtendedStatEntry("ArmorInspirationTrinketAshlands_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 2),
            new ExtendedStatEntry("ArmorMushroomcallerChest_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 2),
            new ExtendedStatEntry("ArmorTotemcallerChest_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.BloodMagic, 2),
            new ExtendedStatEntry("ArmorDeathcallerLegs_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 4),
            new ExtendedStatEntry("ArmorFrostcallerHelmet_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 6),
            new ExtendedStatEntry("ArmorFirecallerChest_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 8),
            new ExtendedStatEntry("ArmorStonecallerChest_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 8),
            new ExtendedStatEntry("ArmorWindcallerLegs_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 10),
            new ExtendedStatEntry("ArmorLightcallerLegs_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 10),
            new ExtendedStatEntry("ArmorStormcallerHelmet_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.ElementalMagic, 12),
            new ExtendedStatEntry("ArmorBloodcallerChest_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.BloodMagic, 14),
            new ExtendedStatEntry("ArmorMushroomcallerCape_DO", ExtendedStatType.CarryWeightBonus, 20f),
            new ExtendedStatEntry("ArmorFirecallerCape_DO", ExtendedStatType.AdrenalineGainModifier, 0.15f),
            new ExtendedStatEntry("ArmorBloodcallerCape_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.BloodMagic, 20f),
            new ExtendedStatEntry("ArmorBloodcallerTrinket_DO", ExtendedStatType.SkillLevelBonus, Skills.SkillType.BloodMagic, 5f),
        };
        #endregion

        #region Skill Level Bonus Postfix

        /// <summary>
        /// Postfix on Skills.GetSkillLevel that adds equipped-item levels to whatever the game
        /// computed. Example: an ElementalMagic level of 30, with ArmorFrostcallerHelmet_DO (+6)
        /// and ArmorDeathcallerLegs_DO (+4) equipped, reads as 40.
        /// </summary>
        [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
        public static class Skills_GetSkillLevel_ItemDropExtendedStatsPatch
        {
            private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
            {
                try
                {
                    if (__instance == null) return;
                    Player player = __instance.m_player;
                    if (player == null) return;
                    // Queries for SkillType.None always return the game's value unchanged, even
                    // when an entry targets SkillType.All.
                    if (skillType == Skills.SkillType.None) return;

                    float bonus = GetEquippedSkillBonus(player, skillType);
                    // Returning on zero only skips the debug log, since adding zero would not
                    // change __result.
                    if (bonus == 0f)
                        return;

                    __result += bonus;

                    DLogSkill($"Applied item-based skill bonus to {skillType}: +{bonus}, result={__result}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in Skills_GetSkillLevel_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Sums Value over every pair of equipped item and config entry where the entry is a
        /// SkillLevelBonus, the prefab names match ignoring case, and the entry's skill is the
        /// requested one or All. If an exception interrupts the scan, the partial total accumulated
        /// so far is returned, not zero.
        /// </summary>
        private static float GetEquippedSkillBonus(Player player, Skills.SkillType requestedSkill)
        {
            if (player == null)
                return 0f;

            float total = 0f;

            try
            {
                var inventory = player.GetInventory();
                if (inventory == null)
                    return 0f;

                var equipped = inventory.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    var item = equipped[i];
                    // Items without a drop prefab have no name to match, so they contribute
                    // nothing.
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    // The drop prefab's object name is the key compared against each entry's
                    // PrefabName.
                    string prefab = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        var entry = ExtendedStatsConfig[j];
                        if (entry.StatType != ExtendedStatType.SkillLevelBonus)
                            continue;

                        if (!string.Equals(prefab, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Skills.SkillType.All matches any skill
                        if (entry.SkillType == Skills.SkillType.All || entry.SkillType == requestedSkill)
                        {
                            total += entry.Value;
                            DLogSkill($"Matched {prefab} for {requestedSkill}: +{entry.Value}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Exception in GetEquippedSkillBonus: " + ex);
            }

            return total;
        }
        #endregion

        #region Carry Weight Bonus Postfix

        /// <summary>
        /// Postfix on Player.GetMaxCarryWeight. Example: a base limit of 300 with
        /// ArmorMushroomcallerCape_DO equipped becomes 320.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        public static class Player_GetMaxCarryWeight_ItemDropExtendedStatsPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                try
                {
                    if (__instance == null) return;

                    float bonus = GetEquippedBonusByType(__instance, ExtendedStatType.CarryWeightBonus);
                    if (bonus == 0f)
                        return;

                    __result += bonus;
                    // A negative summed bonus can lower the limit, but never below zero: a base of
                    // 10 with a total bonus of -25 gives 0.
                    if (__result < 0f)
                        __result = 0f;

                    DLogCarry($"Applied item-based carry weight bonus: +{bonus}, result={__result}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in Player_GetMaxCarryWeight_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Generic scalar sum used for carry weight and adrenaline. Unlike GetEquippedSkillBonus it
        /// ignores SkillType, so every entry of the requested type on an equipped prefab counts.
        /// The partial total is returned if an exception stops the scan.
        /// </summary>
        private static float GetEquippedBonusByType(Player player, ExtendedStatType statType)
        {
            if (player == null)
                return 0f;

            float total = 0f;

            try
            {
                var inventory = player.GetInventory();
                if (inventory == null)
                    return 0f;

                var equipped = inventory.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    var item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefab = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        var entry = ExtendedStatsConfig[j];
                        if (entry.StatType != statType)
                            continue;

                        if (!string.Equals(prefab, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Two equipped items with 0.15 and 0.10 of the same type give 0.25.
                        total += entry.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Exception in GetEquippedBonusByType({statType}): " + ex);
            }

            return total;
        }
        #endregion

        #region SEMan Hooks (Adrenaline / Fall Speed / Fall Damage / Jump)

        /// <summary>
        /// Item-based extended stats:
        ///  - AdrenalineGainModifier  (stacking across items)
        ///  - MaxFallSpeed            (strongest limit wins)
        ///  - FallDamageModifier      (additive modifiers)
        ///  - JumpModifier            (additive modifiers)
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyAdrenaline")]
        public static class SEMan_ModifyAdrenaline_ItemDropExtendedStatsPatch
        {
            /// <summary>
            /// The code treats baseValue as the unmodified amount and use as the running result.
            /// The bonus is computed from baseValue, so it adds alongside other modifiers instead
            /// of compounding them. Example: baseValue 10, use 12 after other effects, multiplier
            /// 0.15 gives use = 12 + 10 × 0.15 = 13.5.
            /// </summary>
            private static void Postfix(SEMan __instance, float baseValue, ref float use)
            {
                try
                {
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null)
                        return;

                    float multiplier = GetEquippedBonusByType(player, ExtendedStatType.AdrenalineGainModifier);
                    // A negative summed multiplier lowers the gain by the same fraction of
                    // baseValue.
                    if (multiplier == 0f)
                        return;

                    // e.g. multiplier = 0.15f -> +15% to adrenaline gain
                    use += baseValue * multiplier;

                    DLogAdrenaline(
                        $"Applied item-based adrenaline gain modifier: {multiplier * 100f:+0;-0}% " +
                        $"baseValue={baseValue}, result={use}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ModifyAdrenaline_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Applies MaxFallSpeed caps through the walk-velocity hook. As a postfix it runs after the
        /// original method's changes to vel, so the cap is imposed on the already-modified
        /// velocity.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyWalkVelocity")]
        public static class SEMan_ModifyWalkVelocity_ItemDropExtendedStatsPatch
        {
            private static void Postfix(SEMan __instance, ref Vector3 vel)
            {
                try
                {
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null) return;

                    ApplyEquippedMaxFallSpeed(player, ref vel);
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ModifyWalkVelocity_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Passes both the pre-modifier baseDamage and the running damage, so item modifiers scale
        /// the base amount while adding to whatever the game already applied.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
        public static class SEMan_ModifyFallDamage_ItemDropExtendedStatsPatch
        {
            private static void Postfix(SEMan __instance, float baseDamage, ref float damage)
            {
                try
                {
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null) return;

                    ApplyEquippedFallDamageModifiers(player, baseDamage, ref damage);
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ModifyFallDamage_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// The prefix copies jump as it was on entry into __state, and Harmony hands that copy to
        /// the postfix. The extra impulse is therefore computed from the unmodified jump, not from
        /// the value status effects have already multiplied.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectJumpMods")]
        public static class SEMan_ApplyStatusEffectJumpMods_ItemDropExtendedStatsPatch
        {
            private static void Prefix(ref Vector3 jump, out Vector3 __state)
            {
                __state = jump;
            }

            /// <summary>
            /// Example: with an entry jump of (0, 8, 0) that status effects raise to (0, 10, 0) and
            /// a summed scale of (0, 0.25, 0), extra is (0, 2, 0) and the result is (0, 12, 0).
            /// </summary>
            private static void Postfix(SEMan __instance, ref Vector3 jump, Vector3 __state)
            {
                try
                {
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null) return;

                    Vector3 scale = GetEquippedVectorBonusByType(player, ExtendedStatType.JumpModifier);
                    // Components may be negative. A component of -1 subtracts an amount equal to
                    // the base jump on that axis.
                    if (scale == Vector3.zero) return;

                    // 1) Capture original jump (before vanilla SE multipliers).
                    Vector3 baseJump = __state;

                    // 2) Additive extra = base * (scale - 0).
                    //    So:
                    //    - scale.y > 0 → extra height
                    //    - scale.x / scale.z > 0 → extra horizontal impulse
                    Vector3 extra = new Vector3(
                        baseJump.x * scale.x,
                        baseJump.y * scale.y,
                        baseJump.z * scale.z
                    );

                    jump += extra;

                    DLogJump($"Applied item-based jump modifier: modifier={scale}, baseJump={baseJump}, extra={extra}, result={jump}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ApplyStatusEffectJumpMods_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }
        #endregion

        #region Fall Speed / Fall Damage / Jump helpers

        /// <summary>
        /// Each matching MaxFallSpeed entry with a positive Value caps downward speed in turn, so
        /// the smallest limit ends in effect. With caps of 15 and 10 and a vel.y of -20, the first
        /// gives -15 and the second gives -10, in either order. Rising velocity and falls slower
        /// than every limit are left untouched.
        /// </summary>
        private static void ApplyEquippedMaxFallSpeed(Player player, ref Vector3 vel)
        {
            if (player == null)
                return;

            try
            {
                var inventory = player.GetInventory();
                if (inventory == null)
                    return;

                var equipped = inventory.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    var item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefab = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        var entry = ExtendedStatsConfig[j];
                        if (entry.StatType != ExtendedStatType.MaxFallSpeed)
                            continue;

                        if (!string.Equals(prefab, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Zero or negative limits are skipped; a limit of 0 would otherwise set
                        // any downward velocity to zero.
                        if (entry.Value <= 0f)
                            continue;

                        // Max fall speed is a cap on downward velocity:
                        //  - negative velocityY (e.g. -20 m/s while falling)
                        //  - limit -15 → clamp to -15 (stop falling faster than 15 m/s)
                        if (vel.y < -entry.Value)
                        {
                            vel.y = -entry.Value;
                        }

                        DLogMaxFallSpeed(
                            $"Matched {prefab}: limit={entry.Value}, velocityY={vel.y}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Exception in ApplyEquippedMaxFallSpeed: " + ex);
            }
        }

        /// <summary>
        /// Each matching entry adds baseDamage × Value to the running damage, so modifiers from
        /// several items add together instead of multiplying. For example, base 40 with +0.1 and
        /// -0.2 lowers damage by 4. The clamp after the loop keeps the result at zero or above:
        /// base 40, damage 40 and modifier -1.5 give -20, clamped to 0.
        /// </summary>
        private static void ApplyEquippedFallDamageModifiers(Player player, float baseDamage, ref float damage)
        {
            if (player == null)
                return;

            try
            {
                var inventory = player.GetInventory();
                if (inventory == null)
                    return;

                var equipped = inventory.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    var item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefab = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        var entry = ExtendedStatsConfig[j];
                        if (entry.StatType != ExtendedStatType.FallDamageModifier)
                            continue;

                        if (!string.Equals(prefab, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Additive modifiers, e.g.:
                        // +0.1f → +10% fall damage
                        // -0.2f → -20% fall damage
                        damage += baseDamage * entry.Value;

                        DLogFallDamage(
                            $"Matched {prefab}: modifier={entry.Value * 100f:+0;-0}%, baseDamage={baseDamage}, result={damage}");
                    }
                }

                // The clamp runs only after all items, so intermediate totals may go negative. It
                // is skipped if an exception interrupts the loop.
                if (damage < 0f)
                    damage = 0f;
            }
            catch (Exception ex)
            {
                LogError("Exception in ApplyEquippedFallDamageModifiers: " + ex);
            }
        }

        /// <summary>
        /// Component-wise sum of VectorValue over matching entries: items with (0, 0.1, 0) and (0,
        /// 0.2, 0) yield (0, 0.3, 0). The partial sum is returned if an exception stops the scan.
        /// </summary>
        private static Vector3 GetEquippedVectorBonusByType(Player player, ExtendedStatType statType)
        {
            if (player == null)
                return Vector3.zero;

            Vector3 total = Vector3.zero;

            try
            {
                var inventory = player.GetInventory();
                if (inventory == null)
                    return Vector3.zero;

                var equipped = inventory.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    var item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefab = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        var entry = ExtendedStatsConfig[j];
                        if (entry.StatType != statType)
                            continue;

                        if (!string.Equals(prefab, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        total += entry.VectorValue;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Exception in GetEquippedVectorBonusByType({statType}): " + ex);
            }

            return total;
        }
        #endregion

        #region Tooltip helpers

        /// <summary>
        /// Builds the extra tooltip lines for one item from every config entry for its prefab, in
        /// table order. Each line starts with a newline so the block can be inserted or appended as
        /// it stands. It returns empty when the item has no prefab or no entries, and the tooltip
        /// postfix then leaves the text unchanged.
        /// </summary>
        private static string BuildExtendedTooltipBlock(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
                return string.Empty;

            string prefab = item.m_dropPrefab.name;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < ExtendedStatsConfig.Count; i++)
            {
                var entry = ExtendedStatsConfig[i];
                if (!string.Equals(prefab, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                    continue;

                switch (entry.StatType)
                {
                    case ExtendedStatType.SkillLevelBonus:
                    {
                        // The token comes from the lower-cased enum name, so BloodMagic becomes
                        // $skill_bloodmagic. It is localized only when the localization instance
                        // exists; otherwise the raw token is shown.
                        string skillToken = "$skill_" + entry.SkillType.ToString().ToLower();
                        string localized = skillToken;

                        if (Localization.instance != null)
                            localized = Localization.instance.Localize(skillToken);

                        // The format "+0;-0" rounds to a whole number and always prints a sign: 2
                        // gives +2, -3 gives -3, and 0 gives +0.
                        sb.AppendFormat("\n{0} <color=orange>{1}</color>",
                            localized,
                            entry.Value.ToString("+0;-0"));
                        break;
                    }

                    case ExtendedStatType.CarryWeightBonus:
                        sb.AppendFormat("\n$se_max_carryweight: <color=orange>{0}</color>",
                            entry.Value.ToString("+0;-0"));
                        break;

                    case ExtendedStatType.AdrenalineGainModifier:
                        // The fraction is shown as a percentage, so 0.15 reads +15%.
                        sb.AppendFormat("\n$se_adrenaline: <color=orange>{0}%</color>",
                            (entry.Value * 100f).ToString("+0;-0"));
                        break;

                    case ExtendedStatType.MaxFallSpeed:
                        // The limit is shown unsigned and rounded to whole metres per second.
                        sb.AppendFormat("\n$item_limitfallspeed: <color=orange>{0}m/s</color>",
                            entry.Value.ToString("0"));
                        break;

                    case ExtendedStatType.FallDamageModifier:
                        sb.AppendFormat("\n$item_falldamage: <color=orange>{0}%</color>",
                            (entry.Value * 100f).ToString("+0;-0"));
                        break;

                    case ExtendedStatType.JumpModifier:
                    {
                        // The height line shows Y only when Y is non-zero and above -1. The length
                        // line shows the larger of X and Z when either is non-zero and both Y and
                        // X are above -1, so (0.1, 0, 0.3) reads +30%.
                        Vector3 mod = entry.VectorValue;

                        // Tooltip for Y-axis (jump height), X+Z (jump length) are independent
                        if (mod.y != 0f && mod.y > -1f)
                        {
                            sb.AppendFormat("\n$se_jumpheight: <color=orange>{0}%</color>",
                                (mod.y * 100f).ToString("+0;-0"));
                        }

                        if ((mod.x != 0f || mod.z != 0f) && mod.y > -1f && mod.x > -1f)
                        {
                            // Show as horizontal-length modifier using the larger of X and Z.
                            sb.AppendFormat("\n$se_jumplength: <color=orange>{0}%</color>",
                                (Mathf.Max(mod.x, mod.z) * 100f).ToString("+0;-0"));
                        }

                        break;
                    }

                }
            }

            return sb.ToString();
        }
        #endregion

        #region Tooltip Postfix

        [HarmonyPatch]
        public static class ItemData_StaticGetTooltip_ItemDropExtendedStatsPatch
        {
            /// <summary>
            /// Selects the six-parameter static ItemData.GetTooltip overload by its exact parameter
            /// types; Harmony patches whichever method this returns.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                // Static:
                // public static string GetTooltip(
                //     ItemData item, int qualityLevel, bool crafting,
                //     float worldLevel, int stackOverride, bool appending)
                var method = AccessTools.Method(
                    typeof(ItemDrop.ItemData),
                    "GetTooltip",
                    new Type[] {
                        typeof(ItemDrop.ItemData),
                        typeof(int),
                        typeof(bool),
                        typeof(float),
                        typeof(int),
                        typeof(bool)
                    });

                return method;
            }

            // Static method: use parameters, no __instance
            private static void Postfix(
                ItemDrop.ItemData item,
                int qualityLevel,
                bool crafting,
                float worldLevel,
                int stackOverride,
                bool appending,
                ref string __result)
            {
                try
                {
                    if (item == null || item.m_dropPrefab == null)
                        return;

                    string prefab = item.m_dropPrefab.name;

                    DLogTooltip($"Static GetTooltip Postfix called for {prefab}, q={qualityLevel}, crafting={crafting}, worldLevel={worldLevel}, stackOverride={stackOverride}, appending={appending}");

                    string block = BuildExtendedTooltipBlock(item);
                    if (string.IsNullOrEmpty(block))
                    {
                        // No extended stats for this item
                        return;
                    }

                    // Level for effect tooltips: use local player skill if available
                    float level = 0f;
                    // With no local player the level stays 0. If this level differs from the one
                    // the game used, the rebuilt strings may not match and the search falls
                    // through to the next anchor.
                    if (Player.m_localPlayer != null)
                        level = Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);

                    // Rebuild the exact substrings that vanilla GetTooltip appended
                    string statusTooltip = item.GetStatusEffectTooltip(qualityLevel, level);
                    string chainTooltip = item.GetChainTooltip(qualityLevel, level);
                    string setTooltip = item.GetSetStatusEffectTooltip(qualityLevel, level);
                    
                    // Find earliest occurrence of any of these to decide where to insert
                    int insertIndex = -1;

                    // Anchors are tried in priority order: status-effect text, chain text, the
                    // eitr-regen line, the set-effect header, then the full-adrenaline line. The
                    // first anchor found fixes the insertion point, and the block goes in front of
                    // it.
                    if (!string.IsNullOrEmpty(statusTooltip))
                    {
                        int idx = __result.IndexOf(statusTooltip, StringComparison.Ordinal);
                        if (idx >= 0)
                        {
                            // When a blank-line separator "\n\n" precedes the match, the block
                            // goes before that separator so the blank line stays between the stats
                            // and the effect section. Example: in "Armor: 10\n\nStatus…" the
                            // status text is found at 11 and the block is inserted at 9.
                            insertIndex = (idx >= 2 && __result.Substring(idx - 2, 2) == "\n\n")
                                ? idx - 2
                                : idx;
                        }
                    }

                    // The chain tooltip is consulted only when the status-effect text gave no
                    // position.
                    if (insertIndex < 0 && !string.IsNullOrEmpty(chainTooltip))
                    {
                        int idx = __result.IndexOf(chainTooltip, StringComparison.Ordinal);
                        if (idx >= 0)
                        {
                            insertIndex = (idx >= 2 && __result.Substring(idx - 2, 2) == "\n\n")
                                ? idx - 2
                                : idx;
                        }
                    }

                    // Fallback: Eitr modifier, which appears just before status + set tooltips
                    if (insertIndex < 0)
                    {
                        int eitrModIdx = __result.IndexOf("\n$item_eitrregen_modifier:", StringComparison.Ordinal);
                        if (eitrModIdx >= 0)
                        {
                            insertIndex = eitrModIdx;
                        }
                    }

                    // Additional fallback: SetStatusEffectTooltip, which starts with "\n\n$item_seteffect"
                    if (insertIndex < 0 && !string.IsNullOrEmpty(setTooltip))
                    {
                        int idx = __result.IndexOf("\n\n$item_seteffect", StringComparison.Ordinal);
                        if (idx >= 0)
                            insertIndex = idx;
                    }

                    // Additional fallback: Adrenaline modifier, which appears just before status + set tooltips
                    if (insertIndex < 0)
                    {
                        int AdrenalineModIdx = __result.IndexOf("\n$item_fulladrenaline:", StringComparison.Ordinal);
                        if (AdrenalineModIdx >= 0)
                        {
                            insertIndex = AdrenalineModIdx;
                        }
                    }

                    if (insertIndex >= 0)
                    {
                        DLogTooltip($"Inserting extended ItemDrop stats before special/effect section for {prefab}");
                        // The block's lines begin with a newline, so inserting at an anchor that
                        // itself starts with a newline keeps each stat on its own line.
                        __result = __result.Insert(insertIndex, block);
                    }
                    else
                    {
                        // No custom/special tooltip sections found; append at the end
                        DLogTooltip($"No special/effect section found, appending extended ItemDrop stats at end for {prefab}");
                        // Appending works without extra separators because every line in the block
                        // begins with its own newline.
                        __result += block;
                    }
                }
                catch (Exception ex)
                {
                    LogError("Exception in ItemData_StaticGetTooltip_ItemDropExtendedStatsPatch: " + ex);
                }
            }
            #endregion
        }
    }
}
