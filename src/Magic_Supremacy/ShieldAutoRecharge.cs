/*
 * Keeps a linked shield status effect on the local player while a matching trigger status effect
 * is active, re-adding it after a per-entry cooldown once it disappears, and appends recharge and
 * shield details to the trigger effect's tooltip. A Harmony postfix on Player.Update attaches a
 * controller component to the local player and feeds it frame time. The controller acts only every
 * CheckInterval seconds, walking the static Defs table with one runtime state per trigger hash.
 * EnsureInitialized fills the cached hashes lazily, and every entry point calls it before hash
 * lookups. A second postfix on SE_Stats.GetTooltipString matches effects to defs by name hash, and
 * the UI query methods read the controller's states to report remaining time and progress.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Magic_Supremacy
{
    public static class ShieldAutoRecharge
    {
        /// <summary>
        /// One table entry pairing a trigger effect with the shield effect it keeps alive.
        /// </summary>
        public sealed class ShieldAutoRechargeDef
        {
            public string TriggerSeName;
            public string ShieldSeName;
            /// <summary>
            /// Seconds to wait after the shield goes missing before re-adding it; negative values
            /// are clamped to 0 when a countdown starts.
            /// </summary>
            public float ReapplyCooldown;
            /// <summary>
            /// Localization key for the tooltip label; null or empty falls back to
            /// DefaultTooltipLabelKey.
            /// </summary>
            public string TooltipLabelKey;
            /// <summary>
            /// When true and the shield asset is an SE_Shield, the tooltip gains a second line with
            /// the computed absorb amount.
            /// </summary>
            public bool ShowShieldValue;
            /// <summary>
            /// Skill whose level is passed to AddStatusEffect and used in the tooltip absorb
            /// formula; None means a level of 0.
            /// </summary>
            public Skills.SkillType ShieldSkillType;

            // Cached hashes for SE_Stats.GetTooltipString hook / UI
            public int TriggerSeHash;
            /// <summary>
            /// Stays 0 when the name is null or empty, and 0 is treated as "no effect" by every
            /// lookup below.
            /// </summary>
            public int ShieldSeHash;
        }

        /// <summary>
        /// Per-trigger countdown state owned by the controller, keyed by the trigger hash.
        /// </summary>
        public sealed class ShieldAutoRechargeRuntimeState
        {
            /// <summary>
            /// Separates the first check after the trigger appears, which applies the shield
            /// immediately, from later checks, which use the cooldown.
            /// </summary>
            public bool WasTriggerActiveLastTick;
            /// <summary>
            /// True while a countdown is running; reported to the UI as IsRecharging.
            /// </summary>
            public bool WaitingForReapply;
            /// <summary>
            /// Seconds left in the countdown, reduced by the accumulated step on each check.
            /// </summary>
            public float ReapplyTimer;

            // Debug convenience. Not saved.
            public bool LastObservedTriggerActive;
            /// <summary>
            /// Only used to notice changes for detection logging; the state machine reads neither
            /// field.
            /// </summary>
            public bool LastObservedShieldActive;
        }

        private static class DevLog
        {
            public const bool Enabled = false;

            public const bool Lifecycle = true;
            public const bool Detection = true;
            public const bool Cooldown = true;
            public const bool Reapply = true;
            public const bool Tooltip = true;
            public const bool Perf = false;
        }

        /// <summary>
        /// Minimum accumulated frame time between checks; at 60 fps a check runs about every sixth
        /// frame.
        /// </summary>
        private const float CheckInterval = 0.1f;

        private const string LocSeconds = "$seconds_DO";
        private const string LocShieldDamage = "$se_shield_damage";

        // Default table fields, so table can be minimal:
        // { TriggerSeName = "...", ShieldSeName = "..." }
        private const string DefaultTooltipLabelKey = "$shield_auto_recharge_DO";

        // TOOLTIP STYLE
        private const string TooltipColor_ShieldAutoRecharge_Label = "#FFFFFF";
        /// <summary>
        /// Hex values placed into Unity rich-text color tags by ApplyColor.
        /// </summary>
        private const string TooltipColor_ShieldAutoRecharge_Value = "#a19165";
        private const string TooltipColor_ShieldAutoRecharge_Seconds = "#FFFFFF";

        /// <summary>
        /// Order matters: GetDefByTriggerSeHash returns the first match and TryGetUIData reports
        /// entries in this order. Two entries with the same trigger would share one runtime state
        /// in the controller.
        /// </summary>
        private static readonly List<ShieldAutoRechargeDef> Defs = new List<ShieldAutoRechargeDef>
        {
            new ShieldAutoRechargeDef
            {
                TriggerSeName = "SE_StonecallerArmor_DO",
                ShieldSeName = "SE_StonecallerShield_DO",
                ReapplyCooldown = 30f,
                TooltipLabelKey = "$shield_auto_recharge_DO",
                ShowShieldValue = true,
                ShieldSkillType = Skills.SkillType.ElementalMagic
            },
            new ShieldAutoRechargeDef
            {
                TriggerSeName = "SE_TotemcallerArmor_DO",
                ShieldSeName = "SE_TotemcallerShield_DO",
                ReapplyCooldown = 12f,
                TooltipLabelKey = "$reactive_auto_recharge_DO",
                ShowShieldValue = false,
                ShieldSkillType = Skills.SkillType.BloodMagic
            },
            new ShieldAutoRechargeDef
            {
                TriggerSeName = "SE_FirecallerArmor_DO",
                ShieldSeName = "SE_FirecallerShield_DO",
                ReapplyCooldown = 15f,
                TooltipLabelKey = "$reactive_auto_recharge_DO",
                ShowShieldValue = false,
                ShieldSkillType = Skills.SkillType.ElementalMagic
            }
        };

        /// <summary>
        /// Set once EnsureInitialized has filled every def's hashes; TryGetUIData returns false
        /// until then.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Trigger hashes whose tooltip addition was already logged, so the log fires once per
        /// trigger; it holds at most one hash per def.
        /// </summary>
        private static readonly HashSet<int> _tooltipLogOnce = new HashSet<int>();

        /// <summary>
        /// Snapshot of one active trigger's recharge state for UI code.
        /// </summary>
        public struct ShieldAutoRechargeUIData
        {
            public bool IsActive;
            public string TriggerSeName;
            public string ShieldSeName;
            public float Cooldown;
            public float RemainingTime;
            public bool IsShieldActive;
            public bool IsRecharging;
            /// <summary>
            /// Fraction of the countdown already elapsed, clamped to 0..1; with cooldown 30 and 12
            /// s remaining it is 1 - 12/30 = 0.6.
            /// </summary>
            public float NormalizedCooldown;
        }

        /// <summary>
        /// Public entry for eager setup; repeated calls do nothing after the first.
        /// </summary>
        public static void Initialize()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Computes each def's hashes exactly once, skipping null entries; any path that compares
        /// hashes must run this first, or all hashes would still be 0 and nothing would match.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
                return;

            for (int i = 0; i < Defs.Count; i++)
            {
                ShieldAutoRechargeDef def = Defs[i];
                if (def == null)
                    continue;

                def.TriggerSeHash = string.IsNullOrEmpty(def.TriggerSeName) ? 0 : def.TriggerSeName.GetStableHashCode();
                def.ShieldSeHash = string.IsNullOrEmpty(def.ShieldSeName) ? 0 : def.ShieldSeName.GetStableHashCode();

                LogPerf("Initialized def[" + i + "] " +
                    "Trigger='" + def.TriggerSeName + "' (" + def.TriggerSeHash + "), " +
                    "Shield='" + def.ShieldSeName + "' (" + def.ShieldSeHash + "), " +
                    "Cooldown=" + def.ReapplyCooldown.ToString("0.##") + ", " +
                    "TooltipLabelKey='" + def.TooltipLabelKey + "', " +
                    "ShowShieldValue=" + def.ShowShieldValue + ", " +
                    "ShieldSkillType=" + def.ShieldSkillType);
            }

            _initialized = true;
            LogLifecycle("ShieldAutoRecharge initialized. Def count = " + Defs.Count);
        }

        private static void LogLifecycle(string msg)
        {
        }

        private static void LogDetection(string msg)
        {
        }

        private static void LogCooldown(string msg)
        {
        }

        private static void LogReapply(string msg)
        {
        }

        private static void LogTooltip(string msg)
        {
        }

        private static void LogPerf(string msg)
        {
        }

        /// <summary>
        /// Returns empty for an empty key and the raw key when no Localization instance exists, so
        /// tooltip text still shows something.
        /// </summary>
        private static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            if (Localization.instance == null)
                return key;

            return Localization.instance.Localize(key);
        }

        /// <summary>
        /// An empty input yields empty rather than an empty color tag pair; an empty color leaves
        /// the text unwrapped.
        /// </summary>
        private static string ApplyColor(string raw, string hexColor)
        {
            if (string.IsNullOrEmpty(raw))
                return string.Empty;

            if (string.IsNullOrEmpty(hexColor))
                return raw;

            return "<color=" + hexColor + ">" + raw + "</color>";
        }

        /// <summary>
        /// Whole numbers print without decimals and others with one: 30 gives "30", 12.5 gives
        /// "12.5", 12.46 gives "12.5".
        /// </summary>
        private static string FormatNumber(float value)
        {
            if (Mathf.Approximately(value, Mathf.Round(value)))
                return Mathf.RoundToInt(value).ToString();

            return value.ToString("0.#");
        }

        /// <summary>
        /// Produces "label: value seconds", each part colored; for ReapplyCooldown 15 the value
        /// part reads "15".
        /// </summary>
        private static string BuildRechargeTooltipLine(ShieldAutoRechargeDef def)
        {
            if (def == null)
                return string.Empty;

            string rawLabel = string.IsNullOrEmpty(def.TooltipLabelKey)
                ? DefaultTooltipLabelKey
                : def.TooltipLabelKey;

            string labelText = ApplyColor(Localize(rawLabel), TooltipColor_ShieldAutoRecharge_Label);
            string valueText = ApplyColor(FormatNumber(def.ReapplyCooldown), TooltipColor_ShieldAutoRecharge_Value);
            string secondsText = ApplyColor(Localize(LocSeconds), TooltipColor_ShieldAutoRecharge_Seconds);

            // Exactly one visible space between number and seconds text.
            return labelText + ": " + valueText + " " + secondsText;
        }

        /// <summary>
        /// Absorb amount = base + perSkill * skill level + worldBonus * world level, floored at 0;
        /// with base 50, per-skill 2, level 20 and world level 0 this gives 90. Returns 0 when the
        /// asset is missing or not an SE_Shield.
        /// </summary>
        private static float GetShieldTooltipValue(Player player, ShieldAutoRechargeDef def)
        {
            if (def == null || def.ShieldSeHash == 0)
                return 0f;

            SE_Shield shield = GetStatusEffectAsset(def.ShieldSeHash) as SE_Shield;
            // The as cast already gives null for other types, so this rejects both a missing asset
            // and a non-shield effect.
            if (!(shield is SE_Shield))
                return 0f;

            float skillLevel = 0f;

            // Without a player or skill type the level stays 0 and only the base and world parts
            // count.
            if (player != null && def.ShieldSkillType != Skills.SkillType.None)
            {
                Skills skills = player.GetSkills();
                if (skills != null)
                    skillLevel = skills.GetSkillLevel(def.ShieldSkillType);
            }

            float value = shield.m_absorbDamage + (shield.m_absorbDamagePerSkillLevel * skillLevel);

            // The world bonus is added only for a positive world level.
            if (Game.m_worldLevel > 0)
                value += shield.m_absorbDamageWorldLevel * Game.m_worldLevel;

            LogTooltip(
                "Shield='" + def.ShieldSeName + "', " +
                "Base=" + shield.m_absorbDamage + ", " +
                "PerSkill=" + shield.m_absorbDamagePerSkillLevel + ", " +
                "Skill=" + def.ShieldSkillType + ", " +
                "SkillLevel=" + skillLevel.ToString("0.##") + ", " +
                "WorldLevel=" + Game.m_worldLevel + ", " +
                "WorldBonus=" + shield.m_absorbDamageWorldLevel + ", " +
                "Final=" + value.ToString("0.##"));

            return Mathf.Max(0f, value);
        }

        /// <summary>
        /// Checks the asset itself so a missing or non-shield asset drops the line instead of
        /// showing a value of 0.
        /// </summary>
        private static string BuildShieldValueTooltipLine(Player player, ShieldAutoRechargeDef def)
        {
            if (def == null || !def.ShowShieldValue)
                return string.Empty;

            SE_Shield shield = GetStatusEffectAsset(def.ShieldSeHash) as SE_Shield;
            if (!(shield is SE_Shield))
                return string.Empty;

            float shieldValue = GetShieldTooltipValue(player, def);
            string valueText1 = ApplyColor(Localize(LocShieldDamage), TooltipColor_ShieldAutoRecharge_Label);
            string valueText2 = ApplyColor(FormatNumber(shieldValue), TooltipColor_ShieldAutoRecharge_Value);

            return valueText1 + " " + valueText2;
        }

        /// <summary>
        /// Joins the non-empty lines with newlines; an empty result makes the tooltip patch leave
        /// the original text untouched.
        /// </summary>
        private static string BuildTooltipBlock(Player player, ShieldAutoRechargeDef def)
        {
            if (def == null)
                return string.Empty;

            List<string> lines = new List<string>();

            string rechargeLine = BuildRechargeTooltipLine(def);
            if (!string.IsNullOrEmpty(rechargeLine))
                lines.Add(rechargeLine);

            string shieldLine = BuildShieldValueTooltipLine(player, def);
            if (!string.IsNullOrEmpty(shieldLine))
                lines.Add(shieldLine);

            if (lines.Count == 0)
                return string.Empty;

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Linear scan returning the first def with that trigger hash; a hash of 0 never matches,
        /// so defs without a trigger name are ignored.
        /// </summary>
        private static ShieldAutoRechargeDef GetDefByTriggerSeHash(int triggerSeHash)
        {
            if (triggerSeHash == 0)
                return null;

            for (int i = 0; i < Defs.Count; i++)
            {
                ShieldAutoRechargeDef def = Defs[i];
                if (def == null)
                    continue;

                if (def.TriggerSeHash == triggerSeHash)
                    return def;
            }

            return null;
        }

        /// <summary>
        /// Returns null while ObjectDB has no instance, which makes both add and tooltip paths bail
        /// out.
        /// </summary>
        private static StatusEffect GetStatusEffectAsset(int seHash)
        {
            if (seHash == 0)
                return null;

            if (ObjectDB.instance == null)
                return null;

            return ObjectDB.instance.GetStatusEffect(seHash);
        }

        /// <summary>
        /// Adds the shield using the player's level in ShieldSkillType, or 0 when the skill type is
        /// None or there are no skills.
        /// </summary>
        private static bool TryAddStatusEffect(Player player, ShieldAutoRechargeDef def)
        {
            if (player == null || def == null || def.ShieldSeHash == 0)
                return false;

            SEMan se = player.GetSEMan();
            if (se == null)
            {
                LogReapply("Cannot add SE '" + def.ShieldSeName + "'. Player SEMan is null.");
                return false;
            }

            StatusEffect seAsset = GetStatusEffectAsset(def.ShieldSeHash);
            if (seAsset == null)
            {
                LogReapply("Cannot add SE '" + def.ShieldSeName + "'. ObjectDB returned null.");
                return false;
            }

            float baseValue = 0f;

            if (def.ShieldSkillType != Skills.SkillType.None)
            {
                Skills skills = player.GetSkills();
                if (skills != null)
                    baseValue = skills.GetSkillLevel(def.ShieldSkillType);
            }

            StatusEffect result = se.AddStatusEffect(seAsset, true, 1, baseValue, -1);

            // Success counts if the call returned an effect or the shield is present afterward, so
            // a null return alone is not treated as failure.
            bool hasEffectByHash = se.HaveStatusEffect(def.ShieldSeHash);
            if (result != null || hasEffectByHash)
            {
                LogReapply("AddStatusEffect succeeded. Shield='" + def.ShieldSeName + "', " +
                    "Skill=" + def.ShieldSkillType + ", " +
                    "SkillLevel=" + baseValue.ToString("0.##"));
                return true;
            }

            LogReapply("AddStatusEffect for '" + def.ShieldSeName + "' returned null and effect is still absent after call.");
            return false;
        }

        /// <summary>
        /// Returns false for a null player, hash 0, a missing SEMan, or when RemoveStatusEffect
        /// reports false; quiet is passed through unchanged.
        /// </summary>
        private static bool TryRemoveStatusEffect(Player player, int seHash, string seNameForLogs, bool quiet = true)
        {
            if (player == null || seHash == 0)
                return false;

            SEMan se = player.GetSEMan();
            if (se == null)
            {
                LogReapply("Cannot remove SE '" + seNameForLogs + "'. Player SEMan is null.");
                return false;
            }

            bool removed = se.RemoveStatusEffect(seHash, quiet);
            if (!removed)
            {
                LogReapply("RemoveStatusEffect returned false for '" + seNameForLogs + "'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds and sets up the controller on the first call for a player; later calls return the
        /// existing component. The update patch calls this every local-player frame.
        /// </summary>
        public static ShieldAutoRechargeController GetOrCreateController(Player player)
        {
            if (player == null)
                return null;

            EnsureInitialized();

            ShieldAutoRechargeController controller = player.GetComponent<ShieldAutoRechargeController>();
            if (controller == null)
            {
                controller = player.gameObject.AddComponent<ShieldAutoRechargeController>();
                controller.Setup(player);
                LogLifecycle("Created ShieldAutoRechargeController on local player.");
            }

            return controller;
        }

        /// <summary>
        /// Lookup only; unlike GetOrCreateController this never adds a component.
        /// </summary>
        public static bool TryGetController(Player player, out ShieldAutoRechargeController controller)
        {
            controller = null;

            if (player == null)
                return false;

            controller = player.GetComponent<ShieldAutoRechargeController>();
            return controller != null;
        }

        /// <summary>
        /// Builds one entry per def whose trigger is currently active and whose state exists;
        /// returns false before initialization, before the controller exists, or when no trigger is
        /// active.
        /// </summary>
        public static bool TryGetUIData(Player player, out List<ShieldAutoRechargeUIData> dataList)
        {
            dataList = null;

            if (!_initialized || player == null)
                return false;

            if (!TryGetController(player, out ShieldAutoRechargeController controller))
                return false;

            SEMan se = player.GetSEMan();
            if (se == null)
                return false;

            dataList = new List<ShieldAutoRechargeUIData>();

            foreach (var def in Defs)
            {
                if (def == null || def.TriggerSeHash == 0 || def.ShieldSeHash == 0)
                    continue;

                if (!controller.TryGetRuntimeState(def.TriggerSeHash, out ShieldAutoRechargeRuntimeState state))
                    continue;

                if (state == null)
                    continue;

                // Inactive triggers are skipped even if their state still holds values.
                if (!se.HaveStatusEffect(def.TriggerSeHash))
                    continue;

                bool isShieldActive = se.HaveStatusEffect(def.ShieldSeHash);
                // Clamped so the reported time is never negative.
                float remainingTime = Mathf.Max(0f, state.ReapplyTimer);

                // A zero cooldown is reported as fully recharged.
                float normalized = def.ReapplyCooldown > 0f
                    ? 1f - (remainingTime / def.ReapplyCooldown)
                    : 1f;

                dataList.Add(new ShieldAutoRechargeUIData
                {
                    IsActive = true,
                    TriggerSeName = def.TriggerSeName,
                    ShieldSeName = def.ShieldSeName,
                    Cooldown = def.ReapplyCooldown,
                    RemainingTime = remainingTime,
                    IsShieldActive = isShieldActive,
                    IsRecharging = state.WaitingForReapply,
                    NormalizedCooldown = Mathf.Clamp01(normalized)
                });
            }

            return dataList.Count > 0;
        }

        /// <summary>
        /// Builds the full list, then matches the trigger name with case-sensitive ordinal
        /// comparison.
        /// </summary>
        public static bool TryGetUIDataForTrigger(Player player, string triggerSeName, out ShieldAutoRechargeUIData data)
        {
            data = default(ShieldAutoRechargeUIData);

            if (string.IsNullOrEmpty(triggerSeName))
                return false;

            if (!TryGetUIData(player, out List<ShieldAutoRechargeUIData> dataList))
                return false;

            for (int i = 0; i < dataList.Count; i++)
            {
                if (string.Equals(dataList[i].TriggerSeName, triggerSeName, StringComparison.Ordinal))
                {
                    data = dataList[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when at least one trigger effect is active on the player.
        /// </summary>
        public static bool HasAnyActive(Player player)
        {
            return TryGetUIData(player, out List<ShieldAutoRechargeUIData> dataList) && dataList.Count > 0;
        }

        /// <summary>
        /// True when any active trigger is counting down toward a reapply.
        /// </summary>
        public static bool HasAnyRecharging(Player player)
        {
            if (!TryGetUIData(player, out List<ShieldAutoRechargeUIData> dataList))
                return false;

            foreach (var d in dataList)
            {
                if (d.IsRecharging)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs after the game builds an SE_Stats tooltip and appends the recharge block only for
        /// effects whose name hash matches a trigger def. The local player supplies the skill
        /// level; when it is null the level counts as 0.
        /// </summary>
        [HarmonyPatch(typeof(SE_Stats), "GetTooltipString")]
        private static class ShieldAutoRecharge_SEStats_GetTooltipString_Patch
        {
            private static void Postfix(SE_Stats __instance, ref string __result)
            {
                EnsureInitialized();

                if (__instance == null)
                    return;

                int hash = __instance.NameHash();
                ShieldAutoRechargeDef def = GetDefByTriggerSeHash(hash);
                if (def == null)
                    return;

                string rechargeValue = BuildTooltipBlock(Player.m_localPlayer, def);

                if (string.IsNullOrEmpty(rechargeValue))
                    return;

                if (string.IsNullOrEmpty(__result))
                {
                    __result = rechargeValue;
                }
                else
                {
                    // Adds a separator only when the existing text does not already end with a
                    // newline, so the block always starts on its own line.
                    if (!__result.EndsWith("\n", StringComparison.Ordinal))
                        __result += "\n";

                    __result += rechargeValue;
                }

                if (!_tooltipLogOnce.Contains(def.TriggerSeHash))
                {
                    _tooltipLogOnce.Add(def.TriggerSeHash);
                    LogTooltip("Added tooltip block for trigger SE '" + def.TriggerSeName + "' using label key '" + def.TooltipLabelKey + "'.");
                }
            }
        }

        /// <summary>
        /// Owns the per-trigger states and runs the recharge state machine on each check. Per def:
        /// trigger gone removes the shield and resets; trigger new applies the shield at once;
        /// shield present clears any countdown; shield missing starts a full countdown, then
        /// reapplies when it ends. With cooldown 12, a broken shield is re-added about 12 s after
        /// the check that noticed it.
        /// </summary>
        public sealed class ShieldAutoRechargeController : MonoBehaviour
        {
            /// <summary>
            /// Keyed by trigger hash, so defs sharing a trigger share one state.
            /// </summary>
            private readonly Dictionary<int, ShieldAutoRechargeRuntimeState> _runtimeStates
                = new Dictionary<int, ShieldAutoRechargeRuntimeState>();

            private Player _player;
            /// <summary>
            /// Frame time collected since the last check.
            /// </summary>
            private float _updateAccumulator;

            /// <summary>
            /// Clears all states and creates one fresh state per def with a non-zero trigger hash,
            /// so calling it again cancels every running countdown.
            /// </summary>
            public void Setup(Player player)
            {
                _player = player;
                _updateAccumulator = 0f;
                _runtimeStates.Clear();

                EnsureInitialized();

                for (int i = 0; i < Defs.Count; i++)
                {
                    ShieldAutoRechargeDef def = Defs[i];
                    if (def == null || def.TriggerSeHash == 0)
                        continue;

                    _runtimeStates[def.TriggerSeHash] = new ShieldAutoRechargeRuntimeState();
                }

                LogLifecycle("Controller setup complete. Runtime states = " + _runtimeStates.Count);
            }

            public void ManualUpdate(float dt)
            {
                // Falls back to the Player on the same GameObject when Setup was never called.
                if (_player == null)
                {
                    _player = GetComponent<Player>();
                    if (_player == null)
                        return;
                }

                EnsureInitialized();

                _updateAccumulator += dt;
                if (_updateAccumulator < CheckInterval)
                    return;

                // The whole accumulated time is used as the step, so countdowns follow real time
                // despite throttling: three 0.04 s frames give a step of 0.12.
                float step = _updateAccumulator;
                _updateAccumulator = 0f;

                SEMan se = _player.GetSEMan();
                if (se == null)
                {
                    LogPerf("Skipping update because Player.GetSEMan() returned null.");
                    return;
                }

                for (int i = 0; i < Defs.Count; i++)
                {
                    ShieldAutoRechargeDef def = Defs[i];
                    if (def == null || def.TriggerSeHash == 0 || def.ShieldSeHash == 0)
                        continue;

                    // Recreates a state that is missing from the dictionary or null, so a def
                    // still gets tracked.
                    if (!_runtimeStates.TryGetValue(def.TriggerSeHash, out ShieldAutoRechargeRuntimeState state) || state == null)
                    {
                        state = new ShieldAutoRechargeRuntimeState();
                        _runtimeStates[def.TriggerSeHash] = state;
                        LogPerf("Created missing runtime state for trigger '" + def.TriggerSeName + "'.");
                    }

                    bool triggerActive = se.HaveStatusEffect(def.TriggerSeHash);
                    bool shieldActive = se.HaveStatusEffect(def.ShieldSeHash);

                    if (state.LastObservedTriggerActive != triggerActive)
                    {
                        LogDetection("Trigger '" + def.TriggerSeName + "' active = " + triggerActive);
                        state.LastObservedTriggerActive = triggerActive;
                    }

                    if (state.LastObservedShieldActive != shieldActive)
                    {
                        LogDetection("Shield '" + def.ShieldSeName + "' active = " + shieldActive);
                        state.LastObservedShieldActive = shieldActive;
                    }

                    // With the trigger gone the shield is stripped and all countdown state reset,
                    // so the shield never outlives its trigger.
                    if (!triggerActive)
                    {
                        if (shieldActive)
                        {
                            if (TryRemoveStatusEffect(_player, def.ShieldSeHash, def.ShieldSeName))
                                LogReapply("Trigger '" + def.TriggerSeName + "' is gone. Removed linked shield '" + def.ShieldSeName + "'.");
                            else
                                LogReapply("Trigger '" + def.TriggerSeName + "' is gone. Failed to remove linked shield '" + def.ShieldSeName + "'.");

                            // Local values are updated to match the removal attempt even if it
                            // failed.
                            shieldActive = false;
                            state.LastObservedShieldActive = false;
                        }

                        if (state.WasTriggerActiveLastTick || state.WaitingForReapply || state.ReapplyTimer > 0f)
                            LogLifecycle("Trigger '" + def.TriggerSeName + "' lost. Resetting recharge state.");

                        state.WasTriggerActiveLastTick = false;
                        state.WaitingForReapply = false;
                        state.ReapplyTimer = 0f;
                        continue;
                    }

                    // First check with the trigger present: any leftover countdown is discarded
                    // before the immediate apply.
                    if (!state.WasTriggerActiveLastTick)
                    {
                        state.WasTriggerActiveLastTick = true;
                        state.WaitingForReapply = false;
                        state.ReapplyTimer = 0f;

                        LogLifecycle("Trigger '" + def.TriggerSeName + "' became active.");

                        // If the shield is already present nothing is added.
                        if (!shieldActive)
                        {
                            if (TryAddStatusEffect(_player, def))
                            {
                                LogReapply("Immediate shield apply succeeded. Trigger='" + def.TriggerSeName + "', Shield='" + def.ShieldSeName + "'.");
                            }
                            else
                            {
                                LogReapply("Immediate shield apply failed. Starting cooldown. Trigger='" + def.TriggerSeName + "', Shield='" + def.ShieldSeName + "', Cooldown=" + def.ReapplyCooldown.ToString("0.##") + "s.");
                                state.WaitingForReapply = true;
                                // A failed immediate apply falls back to a full countdown instead
                                // of retrying every check.
                                state.ReapplyTimer = Mathf.Max(0f, def.ReapplyCooldown);
                            }
                        }

                        // The countdown is not decremented on the tick it starts.
                        continue;
                    }

                    // A shield that is present cancels any countdown, however it was added.
                    if (shieldActive)
                    {
                        if (state.WaitingForReapply || state.ReapplyTimer > 0f)
                            LogCooldown("Shield '" + def.ShieldSeName + "' is active again. Clearing cooldown state.");

                        state.WaitingForReapply = false;
                        state.ReapplyTimer = 0f;
                        continue;
                    }

                    // Starts the countdown without decrementing it, so the reapply comes after the
                    // full cooldown measured from this check.
                    if (!state.WaitingForReapply)
                    {
                        state.WaitingForReapply = true;
                        state.ReapplyTimer = Mathf.Max(0f, def.ReapplyCooldown);
                        LogCooldown("Shield '" + def.ShieldSeName + "' missing while trigger '" + def.TriggerSeName + "' is active. Starting cooldown: " + def.ReapplyCooldown.ToString("0.##") + "s.");
                        continue;
                    }

                    state.ReapplyTimer -= step;
                    if (state.ReapplyTimer <= 0f)
                    {
                        // Queries SEMan again so the decision uses its state at the moment the
                        // countdown ends.
                        bool triggerStillActive = se.HaveStatusEffect(def.TriggerSeHash);
                        bool stillMissing = !se.HaveStatusEffect(def.ShieldSeHash);

                        if (!triggerStillActive)
                        {
                            LogCooldown("Cooldown finished, but trigger '" + def.TriggerSeName + "' is no longer active. Reapply cancelled.");
                            state.WaitingForReapply = false;
                            state.ReapplyTimer = 0f;
                            // Also clears the last-tick flag so a later trigger appearance counts
                            // as new and applies the shield immediately.
                            state.WasTriggerActiveLastTick = false;
                        }
                        else if (!stillMissing)
                        {
                            LogCooldown("Cooldown finished, but shield '" + def.ShieldSeName + "' is already present. Reapply skipped.");
                            state.WaitingForReapply = false;
                            state.ReapplyTimer = 0f;
                        }
                        else
                        {
                            if (TryAddStatusEffect(_player, def))
                                LogReapply("Cooldown reapply succeeded. Trigger='" + def.TriggerSeName + "', Shield='" + def.ShieldSeName + "'.");
                            else
                                LogReapply("Cooldown reapply failed. Trigger='" + def.TriggerSeName + "', Shield='" + def.ShieldSeName + "'.");

                            // Cleared whether or not the add worked; after a failure the next
                            // check finds the shield missing and starts a new full countdown.
                            state.WaitingForReapply = false;
                            state.ReapplyTimer = 0f;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns false for hashes that have no def-backed state.
            /// </summary>
            public bool TryGetRuntimeState(int triggerSeHash, out ShieldAutoRechargeRuntimeState state)
            {
                return _runtimeStates.TryGetValue(triggerSeHash, out state);
            }
        }

        /// <summary>
        /// Drives the controller only for the local player, passing each frame's Time.deltaTime,
        /// and creates the controller on the first such frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class ShieldAutoRecharge_Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                EnsureInitialized();

                if (__instance == null)
                    return;

                if (__instance != Player.m_localPlayer)
                    return;

                ShieldAutoRechargeController controller = GetOrCreateController(__instance);
                if (controller == null)
                    return;

                controller.ManualUpdate(Time.deltaTime);
            }
        }
    }
}
