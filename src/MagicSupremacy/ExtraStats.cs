/*
 * Adds flat health, stamina and eitr bonuses, attack speed and immunity to the Wet status effect,
 * all driven by one static list keyed by the prefab name of an equipped item or an active status
 * effect. Two lookup methods scan that list, filtered by source type, and several aggregators walk
 * a character's equipped items and status-effect list through them. Harmony patches add the sums
 * to the player's food totals, insert a coloured stat block into item and status-effect tooltips,
 * and block Wet when immunity is found. For attack speed, the multiplier is stored per humanoid
 * when an attack starts, then used to scale attack time, animator speed and hit-freeze length
 * until stop, stagger or death resets it. EnsureAttackInit must run before ApplyAnimSpeed, because
 * the animator field accessor is created lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using UnityEngine;

using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace MagicSupremacy
{
    /// <summary>
    /// All members are static, so the config list, the init flags and the per-humanoid attack table
    /// are shared by every character in the process.
    /// </summary>
    public static class ExtraStats
    {
        // ==============================================================
        // EXTRA STATS CONFIG (LIST-BASED)
        // ==============================================================

        public enum ExtraStatType
        {
            Health,
            Stamina,
            Eitr,
            /// <summary>
            /// Treated as a percent, not a multiplier: entries are summed across all sources and
            /// later converted, so 15 means a 1.15x speed multiplier.
            /// </summary>
            AttackSpeed,
            /// <summary>
            /// Value is ignored for this stat; one matching entry is enough to make the lookup
            /// report immunity.
            /// </summary>
            WetImmune
        }

        /// <summary>
        /// Selects which lookup an entry can match. ItemDrop entries are compared with an equipped
        /// item's drop prefab name. StatusEffect entries are compared with a status effect's name
        /// after Utils.GetPrefabName has cleaned it.
        /// </summary>
        public enum ExtraSourceType
        {
            ItemDrop,
            StatusEffect
        }

        /// <summary>
        /// One bonus row. Several rows may share a PrefabName: the lookups add every match, so two
        /// Eitr rows of 10 for the same prefab give 20 in total.
        /// </summary>
        public class ExtraStatEntry
        {
            /// <summary>
            /// Matched with an ordinal, case-insensitive full-string comparison, so a partial name
            /// never matches.
            /// </summary>
            public string PrefabName;
            public ExtraStatType StatType;

            // Normal numeric value used in actual gameplay modifiers.
            // For AttackSpeed: stored as percentage (e.g. 15 => +15% attack speed).
            public float Value;

            // Optional display-only value used in tooltips.
            // If null, the tooltip uses Value instead.
            public float? DisplayValue;

            /// <summary>
            /// Keeps an item and a status effect with the same name apart: each lookup skips
            /// entries of the other source type.
            /// </summary>
            public ExtraSourceType SourceType;

            /// <summary>
            /// Leaves DisplayValue null, so the tooltip shows the same number that gameplay uses.
            /// </summary>
            public ExtraStatEntry(string prefab, ExtraStatType stat, float value, ExtraSourceType source)
            {
                PrefabName = prefab;
                StatType = stat;
                Value = value;
                DisplayValue = null;
                SourceType = source;
            }

            /// <summary>
            /// Lets the tooltip number differ from the applied one. The display value only feeds
            /// the attack-speed tooltip line; it never changes gameplay.
            /// </summary>
            public ExtraStatEntry(string prefab, ExtraStatType stat, float value, float? displayValue, ExtraSourceType source)
            {
                PrefabName = prefab;
                StatType = stat;
                Value = value;
                DisplayValue = displayValue;
                SourceType = source;
            }
        }

        // Master list for all "Extra Stats"
        public static readonly List<ExtraStatEntry> ExtraStatsConfig = new List<ExtraStatEntry>
        {
            // === INSPIRATION: EITR (+10) ===
            new ExtraStatEntry("ArmorInspirationTrinketPlains_DO",   ExtraStatType.Eitr,         10f, ExtraSourceType.ItemDrop),
            new ExtraStatEntry("ArmorInspirationTrinketMistlands_DO",ExtraStatType.Eitr,         10f, ExtraSourceType.ItemDrop),
            new ExtraStatEntry("ArmorInspirationTrinketAshlands_DO", ExtraStatType.Eitr,         10f, ExtraSourceType.ItemDrop),

            // === CALLER EQUIPMENT ===
            new ExtraStatEntry("ArmorBloodcallerTrinket_DO",        ExtraStatType.Health,        5f, ExtraSourceType.ItemDrop),
            new ExtraStatEntry("ArmorMushroomcallerLegs_DO",        ExtraStatType.Eitr,          5f, ExtraSourceType.ItemDrop),
            new ExtraStatEntry("ArmorTotemcallerLegs_DO",           ExtraStatType.Health,        5f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorDeathcallerHelmet_DO",         ExtraStatType.Eitr,          10f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorFrostcallerChest_DO",          ExtraStatType.Eitr,          15f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorFirecallerLegs_DO",            ExtraStatType.Eitr,          20f, ExtraSourceType.ItemDrop),
            new ExtraStatEntry("ArmorStonecallerLegs_DO",           ExtraStatType.Eitr,          20f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorWindcallerHelmet_DO",          ExtraStatType.Eitr,          25f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorLightcallerHelmet_DO",         ExtraStatType.Eitr,          25f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorStormcallerChest_DO",          ExtraStatType.Eitr,          30f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorBloodcallerLegs_DO",           ExtraStatType.Health,        35f, ExtraSourceType.ItemDrop),

            new ExtraStatEntry("ArmorFrostcallerCape_DO",           ExtraStatType.Eitr,          10f, ExtraSourceType.ItemDrop),
            new ExtraStatEntry("ArmorWindcallerCape_DO",            ExtraStatType.Stamina,       20f, ExtraSourceType.ItemDrop),
            new ExtraStatEntry("ArmorBloodcallerCape_DO",           ExtraStatType.Health,        50f, ExtraSourceType.ItemDrop),

            // === GRIMOIRE STATUS EFFECTS ===
            new ExtraStatEntry("SE_MushroomcallerTome_DO",          ExtraStatType.Eitr,          10f, ExtraSourceType.StatusEffect),

            new ExtraStatEntry("SE_DeathcallerTome_DO",             ExtraStatType.Eitr,          15f, ExtraSourceType.StatusEffect),
            new ExtraStatEntry("SE_FrostcallerTome_DO",             ExtraStatType.Eitr,          15f, ExtraSourceType.StatusEffect),

            new ExtraStatEntry("SE_FirecallerTome_DO",              ExtraStatType.Eitr,          20f, ExtraSourceType.StatusEffect),
            new ExtraStatEntry("SE_StonecallerTome_DO",             ExtraStatType.Eitr,          20f, ExtraSourceType.StatusEffect),
            new ExtraStatEntry("SE_LightcallerTome_DO",             ExtraStatType.Eitr,          20f, ExtraSourceType.StatusEffect),

            new ExtraStatEntry("SE_StormcallerTome_DO",             ExtraStatType.Eitr,          25f, ExtraSourceType.StatusEffect),

            new ExtraStatEntry("SE_TotemcallerUtility_DO",          ExtraStatType.Health,        10f, ExtraSourceType.StatusEffect),

            new ExtraStatEntry("SE_WindcallerUtility_DO",           ExtraStatType.Stamina,       15f, ExtraSourceType.StatusEffect),

            new ExtraStatEntry("SE_BloodcallerBuff_DO",             ExtraStatType.Health,        50f, ExtraSourceType.StatusEffect),
        };

        public static bool DEBUG = false;

        /// <summary>
        /// Set once by EnsureAttackInit, which guards the lazy creation of _zanimRef.
        /// </summary>
        private static bool _attackInit;

        // Per-humanoid "desired speed" and "freeze-frame guard" state.
        // ConditionalWeakTable keeps us from leaking player objects.
        private static readonly ConditionalWeakTable<Humanoid, HumanoidState> _attackState =
            new ConditionalWeakTable<Humanoid, HumanoidState>();

        // Cache for m_zanim (private field in Character)
        private static AccessTools.FieldRef<Character, ZSyncAnimation> _zanimRef;

        // Vanilla default for Attack.HitFreeze is 0.15f
        private const float HitFreeze_Default = 0.15f;
        /// <summary>
        /// Tolerance for recognising the vanilla hit freeze: any duration from 0.14 to 0.16 counts
        /// as 0.15 and may be scaled; 0.3, for example, is left alone.
        /// </summary>
        private const float HitFreeze_Epsilon = 0.01f;

        // Safety: do not allow freeze frame to be scaled to near-instant
        private const float HitFreeze_Min = 0.03f;

        /// <summary>
        /// Same pattern as _attackInit, but it guards the creation of _semanCharacterRef in
        /// EnsureWetInit.
        /// </summary>
        private static bool _wetInit;

        // Cache for SEMan.m_character
        private static AccessTools.FieldRef<SEMan, Character> _semanCharacterRef;

        // =====================================================================
        // Per-topic debug switches
        // =====================================================================
        private static class DevLog
        {
            public const bool Enabled = false;

            public const bool AttackSpeed = false;
            public const bool WetImmune = false;
            public const bool Tooltips = false;
            public const bool FoodStats = false;
        }

        // --- DEBUG HELPERS ---
        private static void LogInfo(string msg)
        {
        }

        private static void LogError(string msg)
        {
        }

        private static void DLogAttackSpeed(string msg)
        {
        }

        private static void DLogWet(string msg)
        {
        }

        private static void DLogTooltip(string msg)
        {
        }

        private static void DLogFood(string msg)
        {
        }

        // ---------------------------------------------------------
        // Flat values accumulator for ItemDrop (EXTRA_ITEMS)
        // Does Hp/Stamina/Eitr/AttackSpeed + WetImmune
        // ---------------------------------------------------------
        private static void GetItemDropBonusesForPrefab(
            string prefabName,
            out float extraHp,
            out float extraStamina,
            out float extraEitr,
            out float extraAttackSpeedPercent,
            out float displayAttackSpeedPercent,
            out bool wetImmune)
        {
            // Out parameters must be assigned before the early return. These zero or false
            // defaults are what callers see for a prefab that has no entry.
            extraHp = 0f;
            extraStamina = 0f;
            extraEitr = 0f;
            extraAttackSpeedPercent = 0f;
            displayAttackSpeedPercent = 0f;
            wetImmune = false;

            // A null or empty name yields no bonus at all, without scanning the list.
            if (string.IsNullOrEmpty(prefabName))
                return;

            // Scans the whole list on every call, so the cost is list length times the number of
            // items or effects the caller walks.
            for (int i = 0; i < ExtraStatsConfig.Count; i++)
            {
                ExtraStatEntry entry = ExtraStatsConfig[i];
                // Status-effect rows are skipped, so an item can only pick up ItemDrop bonuses
                // even if a status effect shares its name.
                if (entry.SourceType != ExtraSourceType.ItemDrop)
                    continue;

                // The name is used as given, with no clone-suffix stripping; callers pass
                // m_dropPrefab.name.
                if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Every matching row adds to its own stat, so duplicate rows stack instead of
                // overriding one another.
                switch (entry.StatType)
                {
                    case ExtraStatType.Health:
                        extraHp += entry.Value;
                        break;
                    case ExtraStatType.Stamina:
                        extraStamina += entry.Value;
                        break;
                    case ExtraStatType.Eitr:
                        extraEitr += entry.Value;
                        break;
                    case ExtraStatType.AttackSpeed:
                        extraAttackSpeedPercent += entry.Value;
                        // The fallback is chosen per row. Example: a row with Value 15 and
                        // DisplayValue 10, plus a row with Value 5 and no display value, gives 20
                        // applied and 15 displayed.
                        displayAttackSpeedPercent += entry.DisplayValue.HasValue ? entry.DisplayValue.Value : entry.Value;
                        break;
                    case ExtraStatType.WetImmune:
                        // Flag only; Value plays no part, and further matching rows change
                        // nothing.
                        wetImmune = true;
                        break;
                }
            }
        }

        // Overload without the display value
        private static void GetItemDropBonusesForPrefab(
            string prefabName,
            out float extraHp,
            out float extraStamina,
            out float extraEitr,
            out float extraAttackSpeedPercent,
            out bool wetImmune)
        {
            // Takes the display sum and discards it, for callers that only need the gameplay
            // values.
            float dummyDisplay;
            GetItemDropBonusesForPrefab(
                prefabName,
                out extraHp,
                out extraStamina,
                out extraEitr,
                out extraAttackSpeedPercent,
                out dummyDisplay,
                out wetImmune);
        }

        // ---------------------------------------------------------
        // Flat values accumulator for StatusEffects (EXTRA_STATUSEFFECTS)
        // Does Hp/Stamina/Eitr/AttackSpeed + WetImmune
        // Takes SE raw name (e.g. "SE_Stats_DrakeJoints_DO (Clone)") and
        // strips " (Clone)" internally.
        // ---------------------------------------------------------
        private static void GetStatusEffectBonuses(
            string seRawName,
            out float extraHp,
            out float extraStamina,
            out float extraEitr,
            out float extraAttackSpeedPercent,
            out float displayAttackSpeedPercent,
            out bool wetImmune)
        {
            // Same out-parameter defaults as the item lookup, so an unmatched effect reports no
            // bonus.
            extraHp = 0f;
            extraStamina = 0f;
            extraEitr = 0f;
            extraAttackSpeedPercent = 0f;
            displayAttackSpeedPercent = 0f;
            wetImmune = false;

            // A null or empty name returns the defaults, before Utils.GetPrefabName is ever
            // called.
            if (string.IsNullOrEmpty(seRawName))
                return;

            // Clean prefab/asset name for SE (strip " (Clone)" suffix)
            string seClean = Utils.GetPrefabName(seRawName);

            // Compares the cleaned name, so an instance name like "SE_FirecallerTome_DO(Clone)"
            // still matches its config row.
            for (int i = 0; i < ExtraStatsConfig.Count; i++)
            {
                ExtraStatEntry entry = ExtraStatsConfig[i];
                // Item rows are ignored here, mirroring the source filter in the item lookup.
                if (entry.SourceType != ExtraSourceType.StatusEffect)
                    continue;

                // Ordinal, case-insensitive, full-name comparison against the cleaned name.
                if (!string.Equals(seClean, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Same summing rules as the item lookup: duplicate rows stack, and WetImmune only
                // sets the flag.
                switch (entry.StatType)
                {
                    case ExtraStatType.Health:
                        extraHp += entry.Value;
                        break;
                    case ExtraStatType.Stamina:
                        extraStamina += entry.Value;
                        break;
                    case ExtraStatType.Eitr:
                        extraEitr += entry.Value;
                        break;
                    case ExtraStatType.AttackSpeed:
                        extraAttackSpeedPercent += entry.Value;
                        // Per-row fallback to Value when DisplayValue is null, as in the item
                        // lookup.
                        displayAttackSpeedPercent += entry.DisplayValue.HasValue ? entry.DisplayValue.Value : entry.Value;
                        break;
                    case ExtraStatType.WetImmune:
                        wetImmune = true;
                        break;
                }
            }
        }

        // Overload without the display value
        private static void GetStatusEffectBonuses(
            string seRawName,
            out float extraHp,
            out float extraStamina,
            out float extraEitr,
            out float extraAttackSpeedPercent,
            out bool wetImmune)
        {
            // Discards the display sum for callers that only need gameplay values.
            float dummyDisplay;
            GetStatusEffectBonuses(
                seRawName,
                out extraHp,
                out extraStamina,
                out extraEitr,
                out extraAttackSpeedPercent,
                out dummyDisplay,
                out wetImmune);
        }

        // ---------------------------------------------------------
        // Unified EXTRA STATS tooltip block (orange)
        // IMPORTANT:
        //   AttackSpeed value is already stored as percent (e.g. 15 => 15%)
        //   We display it as int percent with NO extra multiplication.
        // ---------------------------------------------------------
        private static string BuildExtraStatsTooltipBlock(
            float extraHp,
            float extraStamina,
            float extraEitr,
            float displayAttackSpeedPercent,
            bool wetImmune)
        {
            // Final safety: only build when we actually have something
            if (extraHp == 0f &&
                extraStamina == 0f &&
                extraEitr == 0f &&
                displayAttackSpeedPercent == 0f &&
                !wetImmune)
            {
                // Callers check the result with IsNullOrEmpty, so an empty string means nothing is
                // inserted or appended.
                return string.Empty;
            }

            // Each appended line begins with "\n", so a non-empty block always starts with a line
            // break; callers rely on this when placing it.
            StringBuilder sb = new StringBuilder();

            // Try to use "extra stats" labels for item drops.
            // NOTE:
            //   $e_max_DO, $s_max_DO, $ea_max_DO are used for FOOD extra bonuses and
            //   must keep their food-specific wording. We do NOT redefine those.
            string healthLabel   = "$health_DO";
            string staminaLabel  = "$stamina_DO";
            string eitrLabel     = "$eitr_DO";
            string attackLabel   = "$attackspeed_DO";
            string wetLabel      = "$immune_DO";
            string wetValueLabel = "$wet_DO";

            // Without a Localization instance the raw $ tokens are shown unchanged.
            if (Localization.instance != null)
            {
                healthLabel   = Localization.instance.Localize(healthLabel);
                staminaLabel  = Localization.instance.Localize(staminaLabel);
                eitrLabel     = Localization.instance.Localize(eitrLabel);
                attackLabel   = Localization.instance.Localize(attackLabel);
                wetLabel      = Localization.instance.Localize(wetLabel);   // "Immunity"
                wetValueLabel = Localization.instance.Localize(wetValueLabel); // "Wet"
            }

            // F0 rounds to a whole number, and the explicit "+" is only added for zero or positive
            // values, since negatives already print their own minus sign. Example: 10 becomes
            // "\nEitr: +10" inside the colour tag.
            if (extraHp != 0f)
            {
                string sign = extraHp >= 0f ? "+" : "";
                sb.Append(string.Format(
                    "\n{0}: <color=#f27979>{1}{2:F0}</color>",
                    healthLabel,
                    sign,
                    extraHp
                ));
            }

            // Same format as health, using the stamina colour.
            if (extraStamina != 0f)
            {
                string sign = extraStamina >= 0f ? "+" : "";
                sb.Append(string.Format(
                    "\n{0}: <color=#ffff80>{1}{2:F0}</color>",
                    staminaLabel,
                    sign,
                    extraStamina
                ));
            }

            // Same format, using the eitr colour.
            if (extraEitr != 0f)
            {
                string sign = extraEitr >= 0f ? "+" : "";
                sb.Append(string.Format(
                    "\n{0}: <color=#8686ee>{1}{2:F0}</color>",
                    eitrLabel,
                    sign,
                    extraEitr
                ));
            }

            if (displayAttackSpeedPercent != 0f)
            {
                // Rounds to a whole percent, so 14.6 shows as 15. A small non-zero value such as
                // 0.3 passes the check above but prints as "+0%".
                int displayPercent = Mathf.RoundToInt(displayAttackSpeedPercent);
                string sign = displayPercent >= 0 ? "+" : "";

                sb.Append(string.Format(
                    "\n{0}: <color=orange>{1}{2}%</color>",
                    attackLabel,
                    sign,
                    displayPercent
                ));
            }

            // The immunity line has no number: a localized label, then the localized value word
            // inside the colour tag.
            if (wetImmune)
            {
                sb.Append("\n" + wetLabel + ": <color=orange>" + wetValueLabel + "</color>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reports immunity if any equipped item or active status effect has a WetImmune row, and
        /// returns on the first match. Items are only checked when the character is a Player;
        /// status effects are checked for any character.
        /// </summary>
        private static bool HasWetImmune(Character c)
        {
            if (c == null) return false;

            try
            {
                // 1) ItemDrops (equipped gear / trinkets / tools)
                if (c is Player player)
                {
                    // Equipment is read from the inventory's equipped list. Items without a drop
                    // prefab cannot be matched and are skipped.
                    Inventory inv = player.GetInventory();
                    if (inv != null)
                    {
                        List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                        for (int i = 0; i < equipped.Count; i++)
                        {
                            ItemDrop.ItemData item = equipped[i];
                            if (item == null || item.m_dropPrefab == null)
                                continue;

                            string prefabName = item.m_dropPrefab.name;

                            float extraHp;
                            float extraStamina;
                            float extraEitr;
                            float extraAttackSpeedPercent;
                            bool wetImmune;

                            // Only the wetImmune result is used here; the numeric outputs are
                            // discarded.
                            GetItemDropBonusesForPrefab(
                                prefabName,
                                out extraHp,
                                out extraStamina,
                                out extraEitr,
                                out extraAttackSpeedPercent,
                                out wetImmune
                            );

                            // Returns early; the remaining items and all status effects are not
                            // examined.
                            if (wetImmune)
                            {
                                DLogWet("WetImmune from ItemDrop: " + prefabName);
                                return true;
                            }
                        }
                    }
                }

                // 2) StatusEffects on the character (effects, foods, environment, etc.)
                if (c.m_seman != null && c.m_seman.m_statusEffects != null)
                {
                    // Walks the manager's live effect list by index, matching each by its instance
                    // name.
                    List<StatusEffect> effects = c.m_seman.m_statusEffects;
                    for (int i = 0; i < effects.Count; i++)
                    {
                        StatusEffect se = effects[i];
                        if (se == null)
                            continue;

                        string rawName = se.name;

                        float extraHp;
                        float extraStamina;
                        float extraEitr;
                        float extraAttackSpeedPercent;
                        bool wetImmune;

                        GetStatusEffectBonuses(
                            rawName,
                            out extraHp,
                            out extraStamina,
                            out extraEitr,
                            out extraAttackSpeedPercent,
                            out wetImmune
                        );

                        // A status-effect match only gets here when no equipped item has already
                        // returned true.
                        if (wetImmune)
                        {
                            string seClean = Utils.GetPrefabName(rawName);
                            DLogWet("WetImmune from StatusEffect: " + rawName + " (clean=" + seClean + ")");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method falls through to false, so a failure
                // leaves Wet allowed.
                LogError("Exception in HasWetImmune: " + ex);
            }

            return false;
        }

        // ---------------------------------------------------------
        // Attack speed aggregator
        // Iterates ItemDrop + StatusEffect (by prefab name) and sums
        // AttackSpeed (stored as percent).
        // ---------------------------------------------------------
        private static float ComputeTotalAttackSpeedPercentForHumanoid(Humanoid h)
        {
            // Sums attack-speed percent from equipped items (players only) and from all active
            // status effects. Example: an item row of 15 and an effect row of 10 give 25. Negative
            // rows are summed too, which can lower the total.
            float totalPercent = 0f;

            if (h == null)
                return 0f;

            try
            {
                // 1) ItemDrops (gear / trinkets)
                if (h is Player player)
                {
                    Inventory inv = player.GetInventory();
                    if (inv != null)
                    {
                        List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                        for (int i = 0; i < equipped.Count; i++)
                        {
                            ItemDrop.ItemData item = equipped[i];
                            if (item == null || item.m_dropPrefab == null)
                                continue;

                            string prefabName = item.m_dropPrefab.name;

                            float extraHp;
                            float extraStamina;
                            float extraEitr;
                            float extraAttackSpeedPercent;
                            float displayAttackSpeedPercent;
                            bool wetImmune;

                            GetItemDropBonusesForPrefab(
                                prefabName,
                                out extraHp,
                                out extraStamina,
                                out extraEitr,
                                out extraAttackSpeedPercent,
                                out displayAttackSpeedPercent,
                                out wetImmune
                            );

                            // Only non-zero values are added and logged; zero contributions leave
                            // the total unchanged.
                            if (extraAttackSpeedPercent != 0f)
                            {
                                totalPercent += extraAttackSpeedPercent;
                                DLogAttackSpeed($"AttackSpeed from ItemDrop: {prefabName} → {extraAttackSpeedPercent}%");
                            }
                        }
                    }
                }

                // 2) StatusEffects on the character (effects, foods, environment, flasks, etc.)
                if (h.m_seman != null && h.m_seman.m_statusEffects != null)
                {
                    List<StatusEffect> effects = h.m_seman.m_statusEffects;
                    for (int i = 0; i < effects.Count; i++)
                    {
                        StatusEffect se = effects[i];
                        if (se == null)
                            continue;

                        string rawName = se.name;

                        float extraHp;
                        float extraStamina;
                        float extraEitr;
                        float extraAttackSpeedPercent;
                        float displayAttackSpeedPercent;
                        bool wetImmune;

                        GetStatusEffectBonuses(
                            rawName,
                            out extraHp,
                            out extraStamina,
                            out extraEitr,
                            out extraAttackSpeedPercent,
                            out displayAttackSpeedPercent,
                            out wetImmune
                        );

                        // Same for status effects; the cleaned name is computed only for the log
                        // message.
                        if (extraAttackSpeedPercent != 0f)
                        {
                            totalPercent += extraAttackSpeedPercent;

                            string seClean = Utils.GetPrefabName(rawName);
                            DLogAttackSpeed($"AttackSpeed from StatusEffect: {rawName} (clean={seClean}) → {extraAttackSpeedPercent}%");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the sum gathered so far is still returned, because the return
                // comes after the catch.
                LogError("Exception in ComputeTotalAttackSpeedPercentForHumanoid: " + ex);
            }

            return totalPercent;
        }

        // ==============================================================
        // FOOD EXTRA STATS PATCH (SIMPLE TOTALS)
        // ==============================================================
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        public static class Player_GetTotalFoodValue_ExtraStatsPatch
        {
            // Runs at the very end, after the vanilla totals are computed
            [HarmonyPostfix]
            private static void Postfix(
                Player __instance,
                ref float hp,
                ref float stamina,
                ref float eitr)
            {
                // Adds the configured Health, Stamina and Eitr bonuses to the totals the original
                // method produced. Example: wearing ArmorBloodcallerCape_DO (+50 Health) while
                // SE_BloodcallerBuff_DO is active raises hp by 100.
                if (__instance == null)
                    return;

                // Totals are applied after the try block, so sums gathered before an exception are
                // still added.
                float totalExtraHp = 0f;
                float totalExtraStamina = 0f;
                float totalExtraEitr = 0f;

                try
                {
                    // 1) ItemDrops (any gear/trinket/cape/whatever configured as ItemDrop source)
                    Inventory inv = __instance.GetInventory();
                    if (inv != null)
                    {
                        List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                        // Every equipped item is looked up by its drop prefab name; attack speed
                        // and immunity outputs are ignored in this patch.
                        foreach (ItemDrop.ItemData item in equipped)
                        {
                            if (item == null || item.m_dropPrefab == null)
                                continue;

                            string prefabName = item.m_dropPrefab.name;

                            GetItemDropBonusesForPrefab(
                                prefabName,
                                out float extraHp,
                                out float extraStamina,
                                out float extraEitr,
                                out float extraAttackSpeedPercentTmp,
                                out bool wetImmuneTmp);

                            // Only items with a health, stamina or eitr bonus contribute.
                            if (extraHp != 0f || extraStamina != 0f || extraEitr != 0f)
                            {
                                totalExtraHp += extraHp;
                                totalExtraStamina += extraStamina;
                                totalExtraEitr += extraEitr;

                                DLogFood(
                                    $"ItemDrop matched for food stats: {prefabName} → +HP {extraHp}, +Stamina {extraStamina}, +Eitr {extraEitr}");
                            }
                        }
                    }

                    // 2) StatusEffects – look at raw names, strip " (Clone)" for lookup
                    if (__instance.m_seman != null &&
                        __instance.m_seman.m_statusEffects != null)
                    {
                        // Every active status effect is looked up by its raw name; the lookup
                        // strips the clone suffix itself.
                        foreach (StatusEffect se in __instance.m_seman.m_statusEffects)
                        {
                            if (se == null)
                                continue;

                            string rawName = se.name;

                            GetStatusEffectBonuses(
                                rawName,
                                out float extraHp,
                                out float extraStamina,
                                out float extraEitr,
                                out float extraAttackSpeedPercentTmp,
                                out bool wetImmuneTmp);

                            if (extraHp != 0f || extraStamina != 0f || extraEitr != 0f)
                            {
                                totalExtraHp += extraHp;
                                totalExtraStamina += extraStamina;
                                totalExtraEitr += extraEitr;

                                string seClean = Utils.GetPrefabName(rawName);
                                DLogFood(
                                    $"StatusEffect matched for food stats: {rawName} (clean={seClean}) → +HP {extraHp}, +Stamina {extraStamina}, +Eitr {extraEitr}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError("Exception in ExtraStats Player.GetTotalFoodValue Postfix: " + ex);
                }

                // The ref parameters are only touched when some bonus exists, leaving the original
                // totals as they were otherwise.
                if (totalExtraHp != 0f || totalExtraStamina != 0f || totalExtraEitr != 0f)
                {
                    DLogFood(
                        $"Total food bonuses applied to player: +HP {totalExtraHp}, +Stamina {totalExtraStamina}, +Eitr {totalExtraEitr}");

                    hp      += totalExtraHp;
                    stamina += totalExtraStamina;
                    eitr    += totalExtraEitr;
                }
            }
        }

        // ==============================================================
        // EXTRA STATS TOOLTIP PATCH (ItemDrop)
        // ==============================================================
        [HarmonyPatch]
        public static class ItemData_StaticGetTooltip_ExtraStatsPatch
        {
            // Manually target the static GetTooltip(ItemData, int, bool, float, int, bool)
            private static MethodBase TargetMethod()
            {
                // Selects the static GetTooltip overload by its exact parameter list. The postfix
                // below declares the same parameter names so Harmony can bind them.
                return AccessTools.Method(
                    typeof(ItemDrop.ItemData),
                    "GetTooltip",
                    new[]
                    {
                        typeof(ItemDrop.ItemData), // item
                        typeof(int),               // qualityLevel
                        typeof(bool),              // crafting
                        typeof(float),             // worldLevel
                        typeof(int),               // stackOverride
                        typeof(bool)               // appending
                    }
                );
            }

            /// <summary>
            /// Runs after the tooltip text is built. The stat block is inserted before the first
            /// effect section that can be found, or appended at the end.
            /// </summary>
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
                    // Items without a drop prefab have no name to look up, so their tooltip is
                    // left unchanged.
                    if (item == null || item.m_dropPrefab == null)
                        return;

                    string prefabName = item.m_dropPrefab.name;

                    DLogTooltip(
                        "Static GetTooltip Postfix called for " + prefabName +
                        $", q={qualityLevel}, crafting={crafting}, worldLevel={worldLevel}, " +
                        $"stackOverride={stackOverride}, appending={appending}"
                    );

                    float extraHp;
                    float extraStamina;
                    float extraEitr;
                    float extraAttackSpeedPercent;
                    float displayAttackSpeedPercent;
                    bool wetImmune;

                    // The gameplay attack-speed value is fetched but only the display value
                    // reaches the tooltip.
                    GetItemDropBonusesForPrefab(
                        prefabName,
                        out extraHp,
                        out extraStamina,
                        out extraEitr,
                        out extraAttackSpeedPercent,
                        out displayAttackSpeedPercent,
                        out wetImmune
                    );

                    // Nothing configured → leave tooltip untouched
                    if (extraHp == 0f &&
                        extraStamina == 0f &&
                        extraEitr == 0f &&
                        displayAttackSpeedPercent == 0f &&
                        !wetImmune)
                    {
                        // Same emptiness test as BuildExtraStatsTooltipBlock, checked here so the
                        // section searches are skipped.
                        return;
                    }

                    // Build the orange block using DISPLAY AttackSpeed only
                    string extraBlock = BuildExtraStatsTooltipBlock(
                        extraHp,
                        extraStamina,
                        extraEitr,
                        displayAttackSpeedPercent,
                        wetImmune
                    );

                    // Second guard, in case the builder returns nothing.
                    if (string.IsNullOrEmpty(extraBlock))
                        return;

                    // ---------------------------------------------------------
                    // POSITIONING:
                    // Put EXTRA STATS AFTER:
                    //   - Base stats + vanilla stat modifiers
                    // and BEFORE:
                    //   - Any item/status effect descriptions
                    //   - Adrenaline section (item + drinking)
                    //
                    // Strategy:
                    //   1) Find specific known effect sections:
                    //        - StatusEffect tooltip text
                    //        - Chain tooltip text
                    //        - Eitr regen modifier line
                    //        - Set status-effect header ("\n\n$item_seteffect")
                    //   2) Fallback: adrenaline ("\n$item_fulladrenaline:"), then append at end
                    // ---------------------------------------------------------
                    var player = Player.m_localPlayer;
                    // Effect sections are regenerated with the local player's skill level (0 when
                    // there is none), so they can be found inside __result by exact text. If the
                    // generated text differs from what the tooltip holds, that search fails and
                    // the next marker is tried.
                    float level = player != null ? player.GetSkillLevel(item.m_shared.m_skillType) : 0f;

                    // The three regenerated texts are used only as search keys; none is added to
                    // the tooltip here.
                    string seEffectText  = item.GetStatusEffectTooltip(qualityLevel, level);
                    string chainEffect   = item.GetChainTooltip(qualityLevel, level);
                    string setEffectText = item.GetSetStatusEffectTooltip(qualityLevel, level);

                    // Stays -1 until a marker is found. Markers are tried in priority order, and
                    // the first hit wins.
                    int insertIndex = -1;

                    // 1) StatusEffect tooltip (the big blue/gold "Effects" section)
                    if (!string.IsNullOrEmpty(seEffectText))
                    {
                        // Ordinal search for the first occurrence of the status-effect text.
                        int seIdx = __result.IndexOf(seEffectText, StringComparison.Ordinal);
                        if (seIdx >= 0)
                        {
                            // see if we can step back to the "\n\n..." prefix
                            insertIndex = (seIdx - 2 >= 0 && __result.Substring(seIdx - 2, 2) == "\n\n")
                                ? seIdx - 2
                                : seIdx;
                        }
                    }

                    // 2) Chain tooltip (if chain effect exists)
                    if (insertIndex < 0 && !string.IsNullOrEmpty(chainEffect))
                    {
                        int chainIdx = __result.IndexOf(chainEffect, StringComparison.Ordinal);
                        if (chainIdx >= 0)
                        {
                            // Same step-back rule for the chain-effect text.
                            insertIndex = (chainIdx - 2 >= 0 && __result.Substring(chainIdx - 2, 2) == "\n\n")
                                ? chainIdx - 2
                                : chainIdx;
                        }
                    }

                    // 3) Specific vanilla marker for weapon mod effects:
                    //    "$item_eitrregen_modifier"
                    if (insertIndex < 0)
                    {
                        // The search string includes the leading newline, so inserting at its
                        // index keeps that line whole. It relies on __result still holding the raw
                        // $ token.
                        int weaponModIdx = __result.IndexOf("\n$item_eitrregen_modifier:", StringComparison.Ordinal);
                        if (weaponModIdx >= 0)
                        {
                            insertIndex = weaponModIdx;
                        }
                    }

                    // 4) Set status-effect header "\n\n$item_seteffect"
                    if (insertIndex < 0 && !string.IsNullOrEmpty(setEffectText))
                    {
                        // Only searched when the item has set-effect text; inserting at this index
                        // puts the block before the set header and its blank line.
                        int setIdx = __result.IndexOf("\n\n$item_seteffect", StringComparison.Ordinal);
                        if (setIdx >= 0)
                        {
                            // Insert right before this header (before sets).
                            insertIndex = setIdx;
                        }
                    }

                    // 5) Fallback: adrenaline section (item + drinking)
                    if (insertIndex < 0)
                    {
                        // Last marker before the end-of-text fallback; it also relies on the raw
                        // token being present.
                        int adrenIdx = __result.IndexOf("\n$item_fulladrenaline:", StringComparison.Ordinal);
                        if (adrenIdx >= 0)
                        {
                            insertIndex = adrenIdx;
                        }
                    }

                    // Insert and append both work because the block starts with its own "\n".
                    if (insertIndex >= 0)
                    {
                        DLogTooltip("Inserting ItemDrop extras before special/effect section for " + prefabName);
                        __result = __result.Insert(insertIndex, extraBlock);
                    }
                    else
                    {
                        DLogTooltip("No special/effect section found, appending ItemDrop extras at end for " + prefabName);
                        __result += extraBlock;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception leaves __result as it stood when the exception was raised.
                    LogError("Exception in ItemData_StaticGetTooltip_ExtraStatsPatch: " + ex);
                }
            }
        }

        // ==============================================================
        // EXTRA STATS TOOLTIP PATCH (StatusEffects)
        // ==============================================================
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
        public static class SE_Stats_GetTooltipString_ExtraStatsPatch
        {
            [HarmonyPostfix]
            private static void Postfix(
                SE_Stats __instance,
                ref string __result)
            {
                try
                {
                    // Appends the configured bonuses to a status effect's tooltip text, matched by
                    // the effect's instance name.
                    if (__instance == null)
                        return;

                    // CRITICAL:
                    // Use instance.name so Masterwork variants don't "fall back" onto base SE entries.
                    string rawName = __instance.name;
                    // The cleaned name is computed only for the log lines; the lookup below strips
                    // the suffix itself.
                    string seClean = Utils.GetPrefabName(rawName);

                    DLogTooltip("SE GetTooltipString for " + rawName + " (clean=" + seClean + ")");

                    float extraHp;
                    float extraStamina;
                    float extraEitr;
                    float extraAttackSpeedPercent;
                    float displayAttackSpeedPercent;
                    bool wetImmune;

                    // Matches StatusEffect rows by the effect's own instance name.
                    GetStatusEffectBonuses(
                        rawName,
                        out extraHp,
                        out extraStamina,
                        out extraEitr,
                        out extraAttackSpeedPercent,
                        out displayAttackSpeedPercent,
                        out wetImmune
                    );

                    // Nothing configured → leave tooltip untouched
                    if (extraHp == 0f &&
                        extraStamina == 0f &&
                        extraEitr == 0f &&
                        displayAttackSpeedPercent == 0f &&
                        !wetImmune)
                    {
                        // Effects with no configured bonuses keep their tooltip unchanged.
                        return;
                    }

                    // Build the EXTRA STATS block using DISPLAY AttackSpeed only
                    string extraBlock = BuildExtraStatsTooltipBlock(
                        extraHp,
                        extraStamina,
                        extraEitr,
                        displayAttackSpeedPercent,
                        wetImmune
                    );

                    // Guard in case the builder returns nothing.
                    if (string.IsNullOrEmpty(extraBlock))
                        return;

                    // If the block starts with "\n" and the SE text is empty or already ends with one,
                    // strip it once so we don't get a blank line; otherwise keep it to start a new line.
                    if (extraBlock.StartsWith("\n") && (string.IsNullOrEmpty(__result) || __result.EndsWith("\n")))
                    {
                        // Removes only the first newline. Example: for an effect text "...\n", the
                        // block "\nEitr: +15" becomes "Eitr: +15", so no blank line appears.
                        extraBlock = extraBlock.Substring(1);
                    }

                    DLogTooltip($"Appending SE extras for {rawName} (clean={seClean}): HP {extraHp}, Stamina {extraStamina}, Eitr {extraEitr}, AttackSpeed(Display)% {displayAttackSpeedPercent}, WetImmune {wetImmune}");

                    // Just append at the end – the list layout will place it cleanly.
                    __result += extraBlock;
                }
                catch (Exception ex)
                {
                    LogError("Exception in SE_Stats_GetTooltipString_ExtraStatsPatch: " + ex);
                }
            }
        }

        // ==============================================================
        // ATTACK SPEED + HIT ANIM SPEED PATCH
        // (Uses composite attack-speed percent and keeps strict behavior:
        //  - Animation speed changes only DURING attack window
        //  - Damage-hit timing is pulled forward proportional to +% speed
        //  - FreezeFrame duration is scaled to match effective mul
        //  - Resets to vanilla immediately on attack end / stagger / death
        // ==============================================================
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new[] { typeof(Character), typeof(bool) })]
        public static class Humanoid_StartAttack_AttackSpeedPatch
        {
            // Runs after StartAttack and sets up the speed state only when the original reports
            // that an attack actually started.
            [HarmonyPostfix]
            private static void Postfix(
                Humanoid __instance,
                Character target,
                bool secondaryAttack,
                ref bool __result)
            {
                // Creates the animator accessor that ApplyAnimSpeed needs; the patch must not use
                // it before this call.
                EnsureAttackInit();

                // Only care when an attack actually started
                if (!__result)
                    return;

                // Creates the state on this humanoid's first attack and reuses it afterwards.
                HumanoidState state = GetAttackState(__instance);
                // Sums rows from both equipment and status effects, read fresh at every attack
                // start.
                float totalPercent = ComputeTotalAttackSpeedPercentForHumanoid(__instance);

                // No speed mods → keep vanilla
                if (totalPercent == 0f)
                {
                    // With no speed rows, animator speed and dt scaling are both returned to
                    // neutral, clearing leftovers from an earlier attack.
                    state.DesiredSpeed = 1f;
                    state.HasDesiredSpeed = false;
                    ApplyAnimSpeed(__instance, state, 1f);

                    state.ActiveAttackDepth = 0;
                    state.ActiveAttackMul = 1f;
                    return;
                }

                // Convert percent to multiplier: +15% -> 1.15x
                float mul = 1f + (totalPercent / 100f);

                // Safety: never < / = 0, no NaN/Inf
                if (mul <= 0f || float.IsNaN(mul) || float.IsInfinity(mul))
                {
                    // Rejected multipliers fall back to neutral. Example: a total of -100 percent
                    // gives 0 and ends up here.
                    state.DesiredSpeed = 1f;
                    state.HasDesiredSpeed = false;
                    ApplyAnimSpeed(__instance, state, 1f);

                    state.ActiveAttackDepth = 0;
                    state.ActiveAttackMul = 1f;
                    return;
                }

                // The multiplier is 1 + percent / 100. Example: 15 gives 1.15 and -50 gives 0.5, a
                // slower attack that is still accepted.
                state.DesiredSpeed = mul;
                state.HasDesiredSpeed = true;

                // STRICT: animator speed is applied immediately...
                ApplyAnimSpeed(__instance, state, mul);

                // ...but damage-hit time is pulled forward via dt scaling during attack window
                state.ActiveAttackDepth++;
                // The depth is only raised here and only reset to zero by ResetForHumanoid or a
                // neutral start. dt scaling uses the multiplier of the most recent start.
                state.ActiveAttackMul = mul;

                DLogAttackSpeed($"StartAttack: total AttackSpeed%={totalPercent} → mul={mul} (activeDepth={state.ActiveAttackDepth})");
            }
        }

        /// <summary>
        /// Attack.Stop is treated as the end of every attack, canceled or completed, and clears all
        /// speed state for the attacker.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
        public static class Attack_Stop_AttackSpeedResetPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Attack __instance)
            {
                try
                {
                    // Needed because ResetForHumanoid calls ApplyAnimSpeed.
                    EnsureAttackInit();

                    if (__instance == null)
                        return;

                    // The attacking humanoid comes from the attack's own m_character field.
                    Humanoid h = __instance.m_character;
                    if (h == null)
                        return;

                    // Most reliable universal end-of-attack trigger (includes cancel).
                    ResetForHumanoid(h);

                    DLogAttackSpeed("Attack.Stop: ResetForHumanoid");
                }
                catch (Exception)
                {
                    // swallow
                }
            }
        }

        // IMPORTANT:
        // This makes the HIT happen earlier by scaling dt while an attack started by us is active.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateAttack))]
        public static class Humanoid_UpdateAttack_AttackSpeedDtPatch
        {
            /// <summary>
            /// Changing the ref dt changes the time step the original UpdateAttack sees. Example:
            /// dt 0.02 at 1.15x becomes 0.023, so timers inside the attack advance faster.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Humanoid __instance, ref float dt)
            {
                try
                {
                    EnsureAttackInit();

                    if (__instance == null)
                        return;

                    HumanoidState state = GetAttackState(__instance);
                    // Scaling applies only between a start that set a multiplier and the next
                    // reset.
                    if (state.ActiveAttackDepth <= 0)
                        return;

                    float mul = state.ActiveAttackMul;
                    // Guards against a multiplier that would freeze or corrupt the time step.
                    if (mul <= 0f || float.IsNaN(mul) || float.IsInfinity(mul))
                        return;

                    // dt scaling = animation progression speed in main loop → damage hit happens earlier
                    dt *= mul;
                }
                catch (Exception ex)
                {
                    LogError("Exception in Humanoid_UpdateAttack_AttackSpeedDtPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Every fixed update keeps the animator at the desired speed during an attack and restores
        /// it once when the attack window ends.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate))]
        public static class Humanoid_CustomFixedUpdate_AttackSpeedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(
                Humanoid __instance,
                float fixedDeltaTime)
            {
                EnsureAttackInit();

                // State is fetched for every humanoid that updates, so an entry is created even
                // for characters that never attack.
                HumanoidState state = GetAttackState(__instance);
                // InAttack is compared with the previous frame's value to detect when the attack
                // window ends.
                bool nowInAttack = __instance.InAttack();

                if (nowInAttack)
                {
                    // While attacking: keep applying our desired speed (if any)
                    if (state.HasDesiredSpeed)
                    {
                        // Re-applied every frame while attacking; the cache in ApplyAnimSpeed
                        // makes repeats cheap.
                        ApplyAnimSpeed(__instance, state, state.DesiredSpeed);
                    }
                    else
                    {
                        // Safety: ensure vanilla speed when we don't have a desired value
                        ApplyAnimSpeed(__instance, state, 1f);
                    }
                }
                else
                {
                    // Just left the attack window → restore vanilla immediately
                    if (state.WasInAttack)
                    {
                        // Runs only on the frame the attack ends. It does not clear
                        // ActiveAttackDepth, so dt scaling continues until a reset through Stop,
                        // stagger or death.
                        ApplyAnimSpeed(__instance, state, 1f);
                        state.HasDesiredSpeed = false;
                        state.DesiredSpeed = 1f;
                    }
                }

                // Stored for the transition test on the next fixed update.
                state.WasInAttack = nowInAttack;
            }
        }

        // Extra hard-resets on death/stagger (prevents “stuck fast” look cases)
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
        public static class Character_RPC_Stagger_AttackSpeedResetPatch
        {
            /// <summary>
            /// A stagger clears speed state at once for humanoids; other characters are ignored.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Character __instance, long sender, Vector3 forceDirection)
            {
                try
                {
                    EnsureAttackInit();

                    Humanoid h = __instance as Humanoid;
                    if (h == null)
                        return;

                    // Same full reset as Attack.Stop: animator speed, desired speed and dt
                    // scaling.
                    ResetForHumanoid(h);
                }
                catch (Exception)
                {
                    // swallow
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        public static class Character_OnDeath_AttackSpeedResetPatch
        {
            /// <summary>
            /// Death performs the same full reset for humanoids.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Character __instance)
            {
                try
                {
                    EnsureAttackInit();

                    Humanoid h = __instance as Humanoid;
                    if (h == null)
                        return;

                    ResetForHumanoid(h);
                }
                catch (Exception)
                {
                    // swallow
                }
            }
        }

        // Scale hit-freeze duration by the current effective multiplier (for strict +% speed).
        // We only act when duration == vanilla freeze (0.15) to avoid touching other freeze usages.
        [HarmonyPatch(typeof(Character), nameof(Character.FreezeFrame))]
        public static class Character_FreezeFrame_AttackSpeedScalePatch
        {
            /// <summary>
            /// Shortens the vanilla hit freeze when a faster attack multiplier is active.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Character __instance, ref float duration)
            {
                try
                {
                    EnsureAttackInit();

                    if (__instance == null)
                        return;

                    // Only durations within the epsilon of 0.15 are scaled; other freeze lengths
                    // pass through unchanged.
                    if (Mathf.Abs(duration - HitFreeze_Default) > HitFreeze_Epsilon)
                        return;

                    Humanoid h = __instance as Humanoid;
                    if (h == null)
                        return;

                    HumanoidState state = GetAttackState(h);
                    // Without a desired speed from StartAttack, the freeze stays vanilla.
                    if (!state.HasDesiredSpeed)
                        return;

                    float mul = state.DesiredSpeed;
                    // Multipliers at or below 1.001 leave the duration as it is, so a slower
                    // attack never lengthens the freeze.
                    if (mul <= 1.001f)
                        return;

                    if (mul <= 0f || float.IsNaN(mul) || float.IsInfinity(mul))
                        return;

                    // Divided by the multiplier, with a floor. Example: 0.15 at 1.15x gives about
                    // 0.130; at 6x the result 0.025 is raised to 0.03.
                    float scaled = duration / mul;
                    if (scaled < HitFreeze_Min)
                        scaled = HitFreeze_Min;

                    DLogAttackSpeed($"FreezeFrame scale: {duration:F3} -> {scaled:F3} (mul={mul:F3})");
                    // The ref assignment is the value the original FreezeFrame receives.
                    duration = scaled;
                }
                catch (Exception ex)
                {
                    LogError("Exception in Character_FreezeFrame_AttackSpeedScalePatch: " + ex);
                }
            }
        }

        /// <summary>
        /// After each freeze-frame update, sets the animator speed again for the owning humanoid.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.UpdateFreezeFrame))]
        public static class CharacterAnimEvent_UpdateFreezeFrame_ReapplySpeedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(CharacterAnimEvent __instance, float dt)
            {
                try
                {
                    EnsureAttackInit();

                    if (__instance == null)
                        return;

                    // Searches this object and its parents for the owning character.
                    Character owner = __instance.GetComponentInParent<Character>();

                    Humanoid h = owner as Humanoid;
                    if (h == null)
                        return;

                    HumanoidState state = GetAttackState(h);

                    // The desired speed is kept while an attack started by StartAttack is tracked
                    // or the humanoid is still in an attack; otherwise speed 1 is applied.
                    if (state.HasDesiredSpeed && (state.ActiveAttackDepth > 0 || h.InAttack()))
                    {
                        ApplyAnimSpeed(h, state, state.DesiredSpeed);
                    }
                    else
                    {
                        // The cache in ApplyAnimSpeed turns this into a no-op when speed 1 was
                        // already the last value set.
                        ApplyAnimSpeed(h, state, 1f);
                    }
                }
                catch (Exception ex)
                {
                    LogError("Exception in CharacterAnimEvent_UpdateFreezeFrame_ReapplySpeedPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Mutable per-humanoid record, reached only through GetAttackState and the weak table.
        /// </summary>
        private sealed class HumanoidState
        {
            /// <summary>
            /// True only between a StartAttack with a valid non-zero multiplier and the next reset
            /// or attack end.
            /// </summary>
            public bool HasDesiredSpeed;
            public float DesiredSpeed = 1f;

            // Track attack-state transitions so we can reset on end
            public bool WasInAttack;

            // For proper hit timing we scale dt only during the attack window
            public int ActiveAttackDepth;
            /// <summary>
            /// Multiplier used for dt scaling while ActiveAttackDepth is above zero; 1 when
            /// neutral.
            /// </summary>
            public float ActiveAttackMul = 1f;

            // Cache last applied animator speed to avoid redundant SetSpeed calls
            public float LastAppliedSpeed = 1f;
        }

        /// <summary>
        /// Lazily builds the accessor for the private m_zanim field. Every attack patch calls this
        /// before it uses ApplyAnimSpeed.
        /// </summary>
        private static void EnsureAttackInit()
        {
            if (_attackInit)
                return;

            _attackInit = true;

            // Cache the private field accessor for m_zanim
            _zanimRef = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        }

        /// <summary>
        /// Returns the same state object for a humanoid on every call, creating it on first use.
        /// The entry lives only as long as the humanoid is referenced elsewhere.
        /// </summary>
        private static HumanoidState GetAttackState(Humanoid h)
        {
            return _attackState.GetValue(h, _ => new HumanoidState());
        }

        /// <summary>
        /// Sets the animator speed through the humanoid's ZSyncAnimation, skipping the call when
        /// the value already matches the last one it set.
        /// </summary>
        private static void ApplyAnimSpeed(Humanoid h, HumanoidState state, float speed)
        {
            ZSyncAnimation zanim = null;
            try
            {
                // Any failure to read the field, including an accessor that was never created,
                // returns without changing anything.
                zanim = _zanimRef.Invoke(h);
            }
            catch (Exception)
            {
                return;
            }

            if (zanim == null)
                return;

            // Cache to avoid redundant SetSpeed calls (keeps FreezeFrame poking safe & cheap)
            if (Mathf.Approximately(state.LastAppliedSpeed, speed))
                return;

            // Reached only when the speed differs from the cached one. Example: last 1.15 and now
            // 1 calls SetSpeed and caches 1. LastAppliedSpeed starts at 1, so a first request for
            // speed 1 makes no call.
            zanim.SetSpeed(speed);
            state.LastAppliedSpeed = speed;
        }

        /// <summary>
        /// Puts a humanoid's attack state back to neutral: animator speed 1, no desired speed, no
        /// transition flag, no dt scaling.
        /// </summary>
        private static void ResetForHumanoid(Humanoid h)
        {
            if (h == null)
                return;

            // Callers may reach this before any attack patch has created the accessor.
            EnsureAttackInit();

            HumanoidState state = GetAttackState(h);

            // Always restore vanilla immediately
            ApplyAnimSpeed(h, state, 1f);

            // Clear desired-speed tracking
            state.HasDesiredSpeed = false;
            // Neutral values, so the freeze-frame patch sees no active multiplier.
            state.DesiredSpeed = 1f;

            // Cleared so the next fixed update does not count this as a fresh attack-end
            // transition.
            state.WasInAttack = false;

            // Also clear the attack-window dt scaling
            state.ActiveAttackDepth = 0;
            // Zero depth stops the dt scaling in the UpdateAttack prefix.
            state.ActiveAttackMul = 1f;
        }

        /// <summary>
        /// Lazily builds the accessor for SEMan's private m_character field. Only the add-by-hash
        /// prefix uses it.
        /// </summary>
        private static void EnsureWetInit()
        {
            if (_wetInit)
                return;

            _wetInit = true;

            // Cache the private field accessor for SEMan.m_character
            _semanCharacterRef = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        }

        /// <summary>
        /// Blocks Wet added by name hash when the manager's character is immune. Returning false
        /// from a Harmony prefix skips the original method.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
            new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        public static class SEMan_AddStatusEffect_ByHash_WetImmunePatch
        {
            // Block Wet from being added by hash, if WetImmune is active
            [HarmonyPrefix]
            private static bool Prefix(
                SEMan __instance,
                int nameHash,
                bool resetTime,
                int itemLevel,
                float skillLevel,
                short variant)
            {
                try
                {
                    EnsureWetInit();

                    // Only the Wet hash is handled; every other effect goes to the original.
                    if (nameHash != SEMan.s_statusEffectWet)
                        return true; // Not Wet → don't care

                    // SEMan.m_character is private, so we use the cached accessor for it.
                    Character character = null;
                    try
                    {
                        // If the accessor fails, the character stays null and Wet is allowed.
                        character = _semanCharacterRef(__instance);
                    }
                    catch (Exception)
                    {
                        character = null;
                    }

                    // Wet is allowed when the character is unknown or has no immunity source.
                    if (character != null && HasWetImmune(character))
                    {
                        DLogWet($"Blocked Wet (AddStatusEffect by hash) due to WetImmune | variant={variant}");

                        // Skip the original so Wet is never added.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_AddStatusEffect_ByHash_WetImmunePatch: " + ex);
                }

                // Fall-through, including after a logged exception, runs the original.
                return true;
            }
        }

        /// <summary>
        /// Blocks Wet added as a StatusEffect object. The caller gets a null result instead of an
        /// effect.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
            new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        public static class SEMan_AddStatusEffect_BySE_WetImmunePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                SEMan __instance,
                StatusEffect statusEffect,
                bool resetTime,
                int itemLevel,
                float skillLevel,
                short variant,
                ref StatusEffect __result)
            {
                try
                {
                    // A null effect is left for the original to handle.
                    if (statusEffect == null)
                        return true;

                    // Checked by the effect's name hash against the Wet hash.
                    if (statusEffect.NameHash() != SEMan.s_statusEffectWet)
                        return true; // Not Wet → don't care

                    // Uses the effect's own character field, not the manager's, so an effect with
                    // no character set is never blocked.
                    Character character = statusEffect.m_character;
                    if (character != null && HasWetImmune(character))
                    {
                        DLogWet($"Blocked Wet (AddStatusEffect by SE) due to WetImmune | variant={variant}");

                        // Null out the result and skip the original.
                        __result = null;
                        // Sets the returned value to null and skips the original, so the effect is
                        // never added.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_AddStatusEffect_BySE_WetImmunePatch: " + ex);
                }

                // Any other case, including an exception, lets the original add the effect.
                return true;
            }
        }
    }
}
