/*
 * Tracks a pool of inspiration points for the local player and uses it to gate weapon attacks,
 * with matching HUD and tooltip text. A Player.Update postfix lazily attaches an
 * InspirationController to the local player and ticks it each frame. The controller works out
 * which configured source definitions are currently met (equipped items or active status effects)
 * and stays inactive unless one of them activates the system. While active it sums their gain and
 * max bonuses, turns progress into points and keeps a visual status effect alive. A StartAttack
 * prefix/postfix pair checks the weapon's usage definition, blocks the attack when points are
 * short, and spends points only after the original attack has started. Other postfixes show the
 * point count on the visual effect's icon and tooltip and add source and cost lines to item and
 * status effect tooltips; Initialize must run once and SetDefinitions fills the shared lists every
 * part reads.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Magic_Supremacy
{
    /// <summary>
    /// Static state here (definitions, the visual effect and the initialization flag) is shared by
    /// all patches and by every controller instance.
    /// </summary>
    public static class InspirationSystem
    {
        private const bool EnableInspirationDebugLogs = false;
        private static void Log(string msg)
        {
            // Debug logs disabled intentionally.
        }

        /// <summary>
        /// Only the visual inspiration effect is touched: for any other effect one of the guards
        /// returns before __result is assigned, so its icon text stays as it was.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffect), "GetIconText")]
        private static class Inspiration_StatusEffect_GetIconText_Patch
        {
            private static void Postfix(StatusEffect __instance, ref string __result)
            {
                if (!_initialized || !IsSystemEnabled())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                if (__instance.NameHash() != _visualStatusEffectNameHash)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                // A missing or inactive controller blanks the text instead of keeping the
                // original, so the icon shows no counter while no activator is present; when
                // active, 3 points of a 5 max renders as "3/5".
                if (!TryGetController(player, out InspirationController controller) || !controller.IsActive())
                {
                    __result = "";
                    return;
                }
                __result = $"{controller.GetCurrentPoints()}/{controller.GetCurrentMaxPoints()}";
            }
        }

        /// <summary>
        /// Unlike the icon patch, an inactive controller leaves the original tooltip unchanged.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffect), "GetTooltipString")]
        private static class Inspiration_StatusEffect_GetTooltipString_Patch
        {
            private static void Postfix(StatusEffect __instance, ref string __result)
            {
                if (!_initialized || !IsSystemEnabled())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                if (__instance.NameHash() != _visualStatusEffectNameHash)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }

                if (!TryGetController(player, out InspirationController controller) || !controller.IsActive())
                {
                    return;
                }

                // While active, this replaces the whole tooltip rather than appending, giving the
                // localized description followed by a points line.
                __result =
                    Localization.instance.Localize("$se_inspiration_tooltip") +
                    $"\n{controller.GetCurrentPoints()}/{controller.GetCurrentMaxPoints()}";
            }
        }

        /// <summary>
        /// Replaces rather than merges: both lists are cleared first, so a null argument leaves
        /// that list empty. Entries are added by reference to the shared lists, which ManualUpdate,
        /// the attack patch and the tooltip patches read on later calls.
        /// </summary>
        internal static void SetDefinitions(List<InspirationSourceDef> sources, List<InspirationUsageDef> consumers)
        {
            InspirationSourceDefs.Clear();
            InspirationUsageDefs.Clear();

            if (sources != null)
            {
                InspirationSourceDefs.AddRange(sources);
            }

            if (consumers != null)
            {
                InspirationUsageDefs.AddRange(consumers);
            }

            Log($"Definitions set. Sources={InspirationSourceDefs.Count}, Consumers={InspirationUsageDefs.Count}.");
        }
        /// <summary>
        /// Searched by exact prefab name in GetUsageDef; when several entries share a name, the
        /// earliest one wins.
        /// </summary>
        private static readonly List<InspirationUsageDef> InspirationUsageDefs = new List<InspirationUsageDef>();
        /// <summary>
        /// Every entry whose source is present applies at once, so bonuses from several matching
        /// definitions add up in ManualUpdate.
        /// </summary>
        private static readonly List<InspirationSourceDef> InspirationSourceDefs = new List<InspirationSourceDef>();
        /// <summary>
        /// HasSource treats any value other than these two as never present.
        /// </summary>
        public enum InspirationSourceType
        {
            Item = 0,
            StatusEffect = 1
        }

        /// <summary>
        /// Snapshot filled by TryGetUIData for HUD drawing; points and max are clamped to 0–8 and
        /// ProgressNormalized to 0–1.
        /// </summary>
        public struct InspirationUIData
        {
            public bool IsActive;
            public int CurrentPoints;
            public int MaxPoints;
            public float Progress;
            public float ProgressMax;
            public float ProgressNormalized;
        }

        /// <summary>
        /// These are localization keys, not display text; tooltip lines resolve them through
        /// Localize.
        /// </summary>
        private const string MsgNotEnoughInspiration = "$msg_not_enough_inspiration_DO";
        private const string LocItemInspirationActivates = "$item_inspiration_activates_DO";
        private const string LocItemInspirationGainSpeed = "$item_inspiration_gain_speed_DO";
        private const string LocItemInspirationMaxBonus = "$item_inspiration_max_bonus_DO";
        private const string LocItemInspirationCostsHeader = "$item_inspiration_costs_DO";
        private const string LocItemInspirationPrimaryCost = "$main_attack_DO";
        private const string LocItemInspirationSecondaryCost = "$secondary_attack_DO";

        /// <summary>
        /// An attack costs points only when its Uses flag is true and its cost is above zero. If
        /// either condition fails, both the attack prefix and the cost tooltip ignore that attack.
        /// </summary>
        public sealed class InspirationUsageDef
        {
            public string DisplayName;
            public string PrefabName;
            public bool PrimaryUsesInspiration;
            public bool SecondaryUsesInspiration;
            public int PrimaryInspirationCost;
            public int SecondaryInspirationCost;
        }

        /// <summary>
        /// SourceName is an item prefab name or a status effect name, depending on SourceType. The
        /// gain percent and max bonus apply whenever the source is present, but the system only
        /// runs while at least one present source has ActivatesInspiration set.
        /// </summary>
        public sealed class InspirationSourceDef
        {
            public string DisplayName;
            public string Name;
            public InspirationSourceType SourceType;
            public string SourceName;
            public bool ActivatesInspiration;
            public float InspirationGainPercentBonus;
            public int MaxInspirationBonus;
        }

        /// <summary>
        /// Per-player state component. It has no Unity update method of its own and advances only
        /// when ManualUpdate is called from the Player.Update postfix, so in practice it ticks only
        /// for the local player.
        /// </summary>
        public sealed class InspirationController : MonoBehaviour
        {
            private Player _player;
            private float _currentProgress;
            private int _currentPoints;
            private int _currentMaxPoints;
            private bool _isActive;
            /// <summary>
            /// These sentinels differ from any real total, so the first active frame after a reset
            /// counts as a change.
            /// </summary>
            private float _lastLoggedGainPercent = float.MinValue;
            private int _lastLoggedMaxPoints = int.MinValue;
            private string _lastLoggedActiveSourcesKey = string.Empty;
            /// <summary>
            /// Record of the last successful spend. ShouldSuppressNotEnoughMessage compares against
            /// it to mute the shortage message when that same attack is repeated.
            /// </summary>
            private float _suppressNotEnoughMessageUntil;
            private bool _lastSpendWasSecondary;
            private int _lastSpendCost;
            private string _lastSpendWeaponPrefabName = string.Empty;

            /// <summary>
            /// Called once by GetOrCreateController right after AddComponent. Max starts at the
            /// configured base, and bonuses are added on the first ManualUpdate.
            /// </summary>
            public void Setup(Player player)
            {
                _player = player;
                _currentProgress = 0f;
                _currentPoints = 0;
                _currentMaxPoints = GetBaseMaxPoints();
                _isActive = false;
            }

            public void ManualUpdate(float dt)
            {
                // Falls back to the Player on the same GameObject if Setup was never called.
                if (_player == null)
                {
                    _player = GetComponent<Player>();
                    if (_player == null)
                    {
                        return;
                    }
                }

                // Turning the system off in config clears the points as well as the visual effect.
                // ResetState does not touch the effect, so removal has to come first.
                if (!IsSystemEnabled())
                {
                    if (_isActive || _currentProgress > 0f || _currentPoints > 0)
                    {
                        Log("Inspiration system globally disabled. Resetting state.");
                    }
                    RemoveVisualStatusEffect();
                    ResetState();
                    return;
                }

                // Sources are re-evaluated every frame, so unequipping an item or losing a status
                // effect takes effect on the next update.
                List<InspirationSourceDef> activeSources = CollectActiveSources();
                bool hasActivator = false;
                for (int i = 0; i < activeSources.Count; i++)
                {
                    if (activeSources[i].ActivatesInspiration)
                    {
                        hasActivator = true;
                        break;
                    }
                }

                // Without an activator, bonus-only sources do nothing, and all progress and points
                // are discarded rather than paused.
                if (!hasActivator)
                {
                    if (_isActive)
                    {
                        Log("Inspiration system deactivated. Progress and points reset.");
                    }
                    RemoveVisualStatusEffect();
                    ResetState();
                    return;
                }

                if (!_isActive)
                {
                    Log("Inspiration system activated.");
                }
                // Set on every frame an activator is present; the log above only fires on the
                // inactive-to-active transition.
                _isActive = true;

                float totalGainPercent = 0f;
                int totalMaxBonus = 0;
                // Sums over all present sources, activators included; for example, +25% and +15%
                // give 40%.
                for (int i = 0; i < activeSources.Count; i++)
                {
                    totalGainPercent += activeSources[i].InspirationGainPercentBonus;
                    totalMaxBonus += activeSources[i].MaxInspirationBonus;
                }

                // For example, base 3 with bonuses of +2 and +4 gives 9, which is clamped to the
                // hard ceiling of 8. Negative bonuses can pull the max down to 0, which
                // TickProgress treats as a reset.
                int newMaxPoints = GetBaseMaxPoints() + totalMaxBonus;
                _currentMaxPoints = Mathf.Clamp(newMaxPoints, 0, AbsoluteMaxInspirationPoints);

                // Keeps points within the new max when a bonus source disappears; for example, 6
                // points with the max dropping from 6 to 4 leaves 4.
                if (_currentPoints > _currentMaxPoints)
                {
                    Log($"Current points {_currentPoints} exceed new max {_currentMaxPoints}. Clamping.");
                    _currentPoints = _currentMaxPoints;
                }

                // The key lists present sources in definition order as Type:Name. Together with
                // the two totals, it detects when the active set or its effect changes.
                string sourceKey = string.Join(" | ", activeSources.ConvertAll(GetSourceDisplayName));
                if (
                    !Mathf.Approximately(_lastLoggedGainPercent, totalGainPercent) ||
                    _lastLoggedMaxPoints != _currentMaxPoints ||
                    !string.Equals(_lastLoggedActiveSourcesKey, sourceKey, StringComparison.Ordinal)
                )
                {
                    _lastLoggedGainPercent = totalGainPercent;
                    _lastLoggedMaxPoints = _currentMaxPoints;
                    _lastLoggedActiveSourcesKey = sourceKey;

                    Log("Active sources: " + sourceKey);
                    Log($"Gain bonus total: {totalGainPercent:0.##}%, Final max inspiration: {_currentMaxPoints}");
                }

                // Progress runs after the max is recomputed, so this frame's gains respect the
                // current limit. The visual effect is refreshed last so it matches the active
                // state.
                TickProgress(dt, totalGainPercent);

                RefreshVisualStatusEffect();
            }

            /// <summary>
            /// Keeps the order of the shared definition list, and a definition appears once even if
            /// several equipped items match it.
            /// </summary>
            private List<InspirationSourceDef> CollectActiveSources()
            {
                List<InspirationSourceDef> result = new List<InspirationSourceDef>();
                for (int i = 0; i < InspirationSourceDefs.Count; i++)
                {
                    InspirationSourceDef def = InspirationSourceDefs[i];
                    if (HasSource(def))
                    {
                        result.Add(def);
                    }
                }

                return result;
            }

            private bool HasSource(InspirationSourceDef def)
            {
                switch (def.SourceType)
                {
                    case InspirationSourceType.Item:
                        return HasItemSource(def.SourceName);
                    case InspirationSourceType.StatusEffect:
                        return HasStatusEffectSource(def.SourceName);
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Only equipped items count; an item merely carried in the inventory is not a source.
            /// Matching is ordinal and case-sensitive on the drop prefab name, and each Item
            /// definition repeats this inventory scan every frame.
            /// </summary>
            private bool HasItemSource(string prefabName)
            {
                if (_player == null)
                {
                    return false;
                }

                List<ItemDrop.ItemData> items = _player.GetInventory().GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (!item.m_equipped)
                    {
                        continue;
                    }
                    string itemPrefab = GetItemPrefabName(item);
                    if (string.Equals(itemPrefab, prefabName, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Looks the effect up by the stable hash of its name, the integer key HaveStatusEffect
            /// takes; an empty name never matches.
            /// </summary>
            private bool HasStatusEffectSource(string seName)
            {
                if (_player == null || _player.GetSEMan() == null || string.IsNullOrEmpty(seName))
                {
                    return false;
                }

                int hash = seName.GetStableHashCode();
                return _player.GetSEMan().HaveStatusEffect(hash);
            }

            private void TickProgress(float dt, float totalGainPercent)
            {
                // A max of 0, from base plus bonuses at or below zero, means no points can be
                // held, so progress is dropped too.
                if (_currentMaxPoints <= 0)
                {
                    if (_currentProgress != 0f || _currentPoints != 0)
                    {
                        Log("Current max inspiration is 0. Resetting progress and points.");
                    }
                    _currentProgress = 0f;
                    _currentPoints = 0;
                    return;
                }

                // At the cap progress does not bank, so after spending, the next point starts from
                // zero.
                if (_currentPoints >= _currentMaxPoints)
                {
                    if (_currentProgress != 0f)
                    {
                        Log($"At max inspiration ({_currentPoints}/{_currentMaxPoints}), resetting progress to 0.");
                    }
                    _currentProgress = 0f;
                    return;
                }

                // The gain percent scales the base rate: with a base of 2 per second and +50%
                // total, gain is 3 per second. A total of -100% or below stops gain entirely.
                float gainPerSecond = GetBaseGainPerSecond() * (1f + totalGainPercent / 100f);
                if (gainPerSecond <= 0f)
                {
                    return;
                }

                // dt is Time.deltaTime passed in from the Player.Update postfix.
                _currentProgress += gainPerSecond * dt;

                // Each pass either converts one point's worth of progress or breaks at the cap, so
                // the loop ends once points reach the max even when progressPerPoint is zero or
                // negative. Example: with 10 per point, progress 27 and room for more, two points
                // are gained and 7 remains.
                float progressPerPoint = GetProgressPerPoint();
                while (_currentProgress >= progressPerPoint)
                {
                    _currentProgress -= progressPerPoint;

                    if (_currentPoints < _currentMaxPoints)
                    {
                        _currentPoints++;
                        OnPointGained();
                        Log($"Gained inspiration point. Points={_currentPoints}/{_currentMaxPoints}, Progress={_currentProgress:0.##}");
                    }
                    else
                    {
                        _currentProgress = 0f;
                        Log($"Reached max inspiration while processing progress. Progress reset to 0. Points={_currentPoints}/{_currentMaxPoints}");
                        break;
                    }
                }

                // Discards leftover progress when the loop filled the pool exactly without
                // reaching the else branch.
                if (_currentPoints >= _currentMaxPoints)
                {
                    _currentProgress = 0f;
                }
            }

            /// <summary>
            /// Spawns the gain effect at the player's position once per point gained, so a frame
            /// that converts two points spawns two instances.
            /// </summary>
            private void OnPointGained()
            {
                if (!IsPointGainFxEnabled())
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(InspirationPointGainFxPrefabName))
                {
                    return;
                }
                if (_player == null)
                {
                    return;
                }
                GameObject fxPrefab = null;
                // Lookup order is networked prefabs, then item prefabs, then the mod's own asset
                // bundle, and the first hit is used.
                if (ZNetScene.instance != null)
                {
                    fxPrefab = ZNetScene.instance.GetPrefab(InspirationPointGainFxPrefabName);
                }
                if (fxPrefab == null && ObjectDB.instance != null)
                {
                    fxPrefab = ObjectDB.instance.GetItemPrefab(InspirationPointGainFxPrefabName);
                }
                if (fxPrefab == null && Magic_SupremacyPlugin.MainAssetBundle != null)
                {
                    try
                    {
                        fxPrefab = Magic_SupremacyPlugin.MainAssetBundle.LoadAsset<GameObject>(InspirationPointGainFxPrefabName);
                    }
                    catch
                    {
                        // ignore local asset load errors
                    }
                }
                if (fxPrefab == null)
                {
                    Log($"Point gain FX prefab not found: '{InspirationPointGainFxPrefabName}'.");
                    return;
                }
                // The instance is created locally with no rotation, and nothing here keeps a
                // reference to it or destroys it.
                UnityEngine.Object.Instantiate(fxPrefab, _player.transform.position, Quaternion.identity);
            }
            /// <summary>
            /// Adds the visual effect once; on later calls it calls ResetTime on the existing
            /// effect instead of adding another, so a single instance persists while the system is
            /// active. Does nothing if the asset failed to load in Initialize.
            /// </summary>
            private void RefreshVisualStatusEffect()
            {
                if (_player == null)
                {
                    return;
                }
                SEMan seMan = _player.GetSEMan();
                if (seMan == null || _visualStatusEffect == null)
                {
                    return;
                }
                int visualNameHash = _visualStatusEffectNameHash;
                StatusEffect existing = seMan.GetStatusEffect(visualNameHash);
                if (existing == null)
                {
                    seMan.AddStatusEffect(_visualStatusEffect, true, 0, 0f);
                    Log("Added visual SE_Inspiration_DO.");
                    return;
                }
                existing.ResetTime();
            }

            /// <summary>
            /// The result of RemoveStatusEffect only decides whether to log, so an effect that is
            /// already absent is not an error.
            /// </summary>
            private void RemoveVisualStatusEffect()
            {
                if (_player == null)
                {
                    return;
                }
                SEMan seMan = _player.GetSEMan();
                if (seMan == null || _visualStatusEffect == null)
                {
                    return;
                }
                if (seMan.RemoveStatusEffect(_visualStatusEffectNameHash, true))
                {
                    Log("Removed visual SE_Inspiration_DO.");
                }
            }

            /// <summary>
            /// An inactive controller accepts only non-positive costs, so while no activator source
            /// is present every attack with a positive cost is refused. For example, with 2 points
            /// a cost of 3 returns false, while a cost of 0 always returns true.
            /// </summary>
            public bool CanSpend(int cost)
            {
                if (!_isActive)
                {
                    return cost <= 0;
                }
                if (cost <= 0)
                {
                    return true;
                }
                return _currentPoints >= cost;
            }

            /// <summary>
            /// Follows the same rules as CanSpend. On success it deducts the cost, opens the
            /// suppression window and records which attack paid, then updates the visual effect
            /// immediately instead of waiting for the next ManualUpdate.
            /// </summary>
            public bool TrySpend(int cost, bool secondaryAttack, string weaponPrefabName)
            {
                if (!_isActive)
                {
                    return cost <= 0;
                }
                if (cost <= 0)
                {
                    return true;
                }
                if (_currentPoints < cost)
                {
                    return false;
                }

                _currentPoints -= cost;
                _suppressNotEnoughMessageUntil = Time.time + NotEnoughMessageSuppressAfterSpendSeconds;
                _lastSpendWasSecondary = secondaryAttack;
                _lastSpendCost = cost;
                // A null name is stored as empty, which matches how ShouldSuppressNotEnoughMessage
                // normalizes its argument.
                _lastSpendWeaponPrefabName = weaponPrefabName ?? string.Empty;

                RefreshVisualStatusEffect();
                return true;
            }

            /// <summary>
            /// Example: a primary attack costing 2 with a given weapon spends at time 10.0, so the
            /// window lasts until 10.35. A blocked primary attempt with the same weapon and cost at
            /// 10.2 returns true and no message is shown, while a secondary attempt or a different
            /// cost returns false.
            /// </summary>
            public bool ShouldSuppressNotEnoughMessage(int cost, bool secondaryAttack, string weaponPrefabName)
            {
                if (Time.time > _suppressNotEnoughMessageUntil)
                {
                    return false;
                }

                if (_lastSpendWasSecondary != secondaryAttack)
                {
                    return false;
                }

                if (_lastSpendCost != cost)
                {
                    return false;
                }

                if (!string.Equals(_lastSpendWeaponPrefabName, weaponPrefabName ?? string.Empty, StringComparison.Ordinal))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Returns every field to its post-Setup value, including the log sentinels and the
            /// spend record, so an old suppression window cannot carry over into the next
            /// activation. It does not touch the visual effect.
            /// </summary>
            public void ResetState()
            {
                _currentProgress = 0f;
                _currentPoints = 0;
                _currentMaxPoints = GetBaseMaxPoints();
                _isActive = false;
                _lastLoggedGainPercent = float.MinValue;
                _lastLoggedMaxPoints = int.MinValue;
                _lastLoggedActiveSourcesKey = string.Empty;
                _suppressNotEnoughMessageUntil = 0f;
                _lastSpendWasSecondary = false;
                _lastSpendCost = 0;
                _lastSpendWeaponPrefabName = string.Empty;
            }

            /// <summary>
            /// Raw values; the HUD path goes through TryGetUIData for clamped copies.
            /// </summary>
            public int GetCurrentPoints() => _currentPoints;
            public int GetCurrentMaxPoints() => _currentMaxPoints;
            public float GetCurrentProgress() => _currentProgress;
            public bool IsActive() => _isActive;
        }

        /// <summary>
        /// Asset name loaded from the bundle in Initialize. Every patch recognizes the visual
        /// effect by the loaded effect's name hash.
        /// </summary>
        private const string VisualStatusEffectAssetName = "SE_Inspiration_DO";
        private static StatusEffect _visualStatusEffect;
        private static int _visualStatusEffectNameHash;
        /// <summary>
        /// Hard ceiling on max points, applied after bonuses in ManualUpdate and again in the UI
        /// getters.
        /// </summary>
        private const int AbsoluteMaxInspirationPoints = 8;
        /// <summary>
        /// OnPointGained looks this name up in ZNetScene, ObjectDB and the mod bundle.
        /// </summary>
        private const string InspirationPointGainFxPrefabName = "sfx_inspiration_gain_DO";
        /// <summary>
        /// Set once by Initialize, even if the visual asset fails to load; every patch checks it
        /// before doing anything.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Length of the window after a spend during which a matching shortage message is muted.
        /// </summary>
        private const float NotEnoughMessageSuppressAfterSpendSeconds = 0.35f;

        /// <summary>
        /// Unity rich-text hex colors that ApplyColor applies to tooltip labels and values.
        /// </summary>
        private const string TooltipColor_Activates_Label = "#00E0C6";
        private const string TooltipColor_GainSpeed_Label = "#FFFFFF";
        private const string TooltipColor_GainSpeed_Value = "#00E0C6";

        private const string TooltipColor_MaxBonus_Label = "#FFFFFF";
        private const string TooltipColor_MaxBonus_Value = "#00E0C6";

        private const string TooltipColor_CostsHeader = "#00E0C6";

        private const string TooltipColor_PrimaryCost_Label = "#FFFFFF";
        private const string TooltipColor_PrimaryCost_Value = "#00E0C6";

        private const string TooltipColor_SecondaryCost_Label = "#FFFFFF";
        private const string TooltipColor_SecondaryCost_Value = "#00E0C6";

        /// <summary>
        /// Ticks only the local player's controller, creating it the first time that player updates
        /// after Initialize; this patch never gives remote players a controller.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Inspiration_PlayerUpdate_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (!_initialized)
                {
                    return;
                }

                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                InspirationController controller = GetOrCreateController(__instance);
                if (controller == null)
                {
                    return;
                }

                // Runs even while the config switch is off, so that ManualUpdate can clear state
                // and remove the visual effect.
                controller.ManualUpdate(Time.deltaTime);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Inspiration_Humanoid_StartAttack_Patch
        {
            /// <summary>
            /// Harmony's __state carries this from Prefix to Postfix, so the spend uses the values
            /// decided before the attack ran.
            /// </summary>
            private struct AttackSpendState
            {
                public bool ShouldSpend;
                public int Cost;
                public bool SecondaryAttack;
                public string WeaponPrefabName;
            }

            /// <summary>
            /// Returning false skips the original StartAttack, and __result is set to false so
            /// callers see the attack as not started. Every other path returns true and lets the
            /// original run.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Character target, bool secondaryAttack, ref bool __result, ref AttackSpendState __state)
            {
                // Cleared first so that every early return leaves ShouldSpend false and the
                // Postfix does nothing.
                __state = default;

                if (!_initialized || !IsSystemEnabled())
                {
                    return true;
                }

                // Only players pay; other humanoids reach this patch too and pass through
                // unchanged.
                Player player = __instance as Player;
                if (player == null)
                {
                    return true;
                }

                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (weapon == null)
                {
                    return true;
                }

                // Looked up by the weapon's drop prefab name; weapons with no usage definition
                // attack normally.
                InspirationUsageDef def = GetUsageDef(weapon);
                if (def == null)
                {
                    return true;
                }

                bool usesInspiration = secondaryAttack ? def.SecondaryUsesInspiration : def.PrimaryUsesInspiration;
                int cost = secondaryAttack ? def.SecondaryInspirationCost : def.PrimaryInspirationCost;

                // The attack is gated only when the flag is set and the cost is positive.
                if (!usesInspiration || cost <= 0)
                {
                    return true;
                }

                InspirationController controller = GetOrCreateController(player);
                if (controller == null)
                {
                    return true;
                }

                string weaponPrefabName = GetItemPrefabName(weapon);

                // Checks without deducting, because the attack can still fail inside the original
                // method; points are taken only after it returns true.
                if (!controller.CanSpend(cost))
                {
                    // The shortage message is muted just after a matching spend, so a quick repeat
                    // of the same attack does not flash it.
                    if (!controller.ShouldSuppressNotEnoughMessage(cost, secondaryAttack, weaponPrefabName))
                    {
                        __instance.Message(MessageHud.MessageType.Center, MsgNotEnoughInspiration);
                    }
                    Log($"Blocked {(secondaryAttack ? "secondary" : "primary")} attack for {weaponPrefabName}. Need={cost}, Current={controller.GetCurrentPoints()}/{controller.GetCurrentMaxPoints()}.");
                    __result = false;
                    return false;
                }

                __state.ShouldSpend = true;
                __state.Cost = cost;
                __state.SecondaryAttack = secondaryAttack;
                __state.WeaponPrefabName = weaponPrefabName;

                Log($"Allowed {(secondaryAttack ? "secondary" : "primary")} attack for {weaponPrefabName}. Cost={cost}, Current={controller.GetCurrentPoints()}/{controller.GetCurrentMaxPoints()}.");
                return true;
            }

            /// <summary>
            /// Harmony calls the postfix even when the prefix skipped the original. In that case
            /// __result is false and it returns early, just as when the original attack failed, so
            /// only a started attack costs points.
            /// </summary>
            private static void Postfix(Humanoid __instance, bool __result, AttackSpendState __state)
            {
                if (!_initialized || !IsSystemEnabled())
                {
                    return;
                }

                if (!__result || !__state.ShouldSpend)
                {
                    return;
                }

                Player player = __instance as Player;
                if (player == null)
                {
                    return;
                }

                // The prefix created the controller through GetOrCreateController, so it normally
                // exists here.
                if (!TryGetController(player, out InspirationController controller) || controller == null)
                {
                    return;
                }

                // TrySpend re-applies the CanSpend rules; if it fails, the attack has already
                // started and goes ahead without a deduction.
                if (controller.TrySpend(__state.Cost, __state.SecondaryAttack, __state.WeaponPrefabName))
                {
                    Log($"Spent {__state.Cost} inspiration on {(__state.SecondaryAttack ? "secondary" : "primary")} attack. Weapon={__state.WeaponPrefabName}, Remaining={controller.GetCurrentPoints()}/{controller.GetCurrentMaxPoints()}.");
                }
                else
                {
                    Log($"Failed to spend inspiration in Postfix for {__state.WeaponPrefabName}. Cost={__state.Cost}, Current={controller.GetCurrentPoints()}/{controller.GetCurrentMaxPoints()}.");
                }
            }
        }

        /// <summary>
        /// Later calls are ignored, so config binding and asset loading happen only once.
        /// _initialized is set even when the visual effect cannot be loaded; the system then still
        /// counts points and gates attacks, just without the visual effect or its icon text.
        /// </summary>
        public static void Initialize(ConfigFile config, AssetBundle assetBundle, ConfigSync configSync)
        {
            if (_initialized)
            {
                Log("Initialize called more than once. Ignored.");
                return;
            }

            // Config comes first, because IsSystemEnabled and the getters the controllers use read
            // from it.
            InspirationSystemConfigs.Initialize(config, configSync);

            if (assetBundle == null)
            {
                Log("AssetBundle is null. SE_Inspiration_DO could not be loaded.");
            }
            else
            {
                try
                {
                    _visualStatusEffect = assetBundle.LoadAsset<StatusEffect>(VisualStatusEffectAssetName);
                    if (_visualStatusEffect == null)
                    {
                        Log($"Could not load visual status effect asset '{VisualStatusEffectAssetName}'.");
                    }
                    else
                    {
                        // Cached here; every patch compares against this value to recognize the
                        // visual effect.
                        _visualStatusEffectNameHash = _visualStatusEffect.NameHash();
                    Log($"Loaded visual status effect asset '{VisualStatusEffectAssetName}'.");
                    }
                }
                catch (Exception ex)
                {
                    Log($"Exception while loading '{VisualStatusEffectAssetName}': {ex}");
                }
            }
            _initialized = true;
            Log("InspirationSystem initialized.");
        }

        /// <summary>
        /// Both the one-time initialization and the config switch must be on.
        /// </summary>
        public static bool IsSystemEnabled()
        {
            return _initialized && InspirationSystemConfigs.IsSystemEnabled();
        }

        /// <summary>
        /// Pass-throughs to InspirationSystemConfigs; controllers call them on every frame rather
        /// than caching the values.
        /// </summary>
        public static float GetProgressPerPoint()
        {
            return InspirationSystemConfigs.GetProgressPerPoint();
        }

        public static float GetBaseGainPerSecond()
        {
            return InspirationSystemConfigs.GetBaseGainPerSecond();
        }

        public static int GetBaseMaxPoints()
        {
            return InspirationSystemConfigs.GetBaseMaxPoints();
        }

        public static bool IsPointGainFxEnabled()
        {
            return InspirationSystemConfigs.IsPointGainFxEnabled();
        }

        public static StatusEffect GetVisualStatusEffect()
        {
            return _visualStatusEffect;
        }

        public static int GetVisualStatusEffectNameHash()
        {
            return _visualStatusEffectNameHash;
        }

        /// <summary>
        /// Creates and sets up the component on the first call for a player, and returns that same
        /// component on later calls. A null player yields null.
        /// </summary>
        public static InspirationController GetOrCreateController(Player player)
        {
            if (player == null)
            {
                return null;
            }

            InspirationController controller = player.GetComponent<InspirationController>();
            if (controller == null)
            {
                controller = player.gameObject.AddComponent<InspirationController>();
                controller.Setup(player);
                Log("Created InspirationController on local player.");
            }

            return controller;
        }

        /// <summary>
        /// Unlike GetOrCreateController, this never adds a component, so read-only callers such as
        /// tooltips and the HUD do not create state.
        /// </summary>
        public static bool TryGetController(Player player, out InspirationController controller)
        {
            controller = null;
            if (player == null)
            {
                return false;
            }

            controller = player.GetComponent<InspirationController>();
            return controller != null;
        }

        /// <summary>
        /// Ordinal match of the item's drop prefab name against each usage definition; an item
        /// without a drop prefab never matches.
        /// </summary>
        public static InspirationUsageDef GetUsageDef(ItemDrop.ItemData item)
        {
            string prefabName = GetItemPrefabName(item);
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            for (int i = 0; i < InspirationUsageDefs.Count; i++)
            {
                if (string.Equals(InspirationUsageDefs[i].PrefabName, prefabName, StringComparison.Ordinal))
                {
                    return InspirationUsageDefs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string rather than null for a null item or drop prefab, so callers can
        /// pass the result straight to string.Equals and IsNullOrEmpty.
        /// </summary>
        public static string GetItemPrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return string.Empty;
            }
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Produces a segment such as "Item:SomePrefab" for the change-detection key in
        /// ManualUpdate.
        /// </summary>
        private static string GetSourceDisplayName(InspirationSourceDef def)
        {
            return $"{def.SourceType}:{def.SourceName}";
        }

        /// <summary>
        /// Whole numbers print without decimals and others with at most one: 25 gives "25", 12.5
        /// gives "12.5" and 12.34 gives "12.3".
        /// </summary>
        private static string FormatPercent(float value)
        {
            if (Mathf.Approximately(value, Mathf.Round(value)))
            {
                return Mathf.RoundToInt(value).ToString();
            }

            return value.ToString("0.#");
        }

        /// <summary>
        /// Positive values get an explicit plus sign; negatives keep their own minus and zero stays
        /// unsigned.
        /// </summary>
        private static string FormatPercentSigned(float value)
        {
            string formatted = FormatPercent(value);
            return value > 0f ? "+" + formatted : formatted;
        }

        /// <summary>
        /// Zero gets a plus sign here, unlike FormatPercentSigned, but the tooltip caller only
        /// passes nonzero bonuses.
        /// </summary>
        private static string FormatIntSigned(int value)
        {
            return value >= 0 ? "+" + value : value.ToString();
        }

        /// <summary>
        /// Wraps text in a Unity rich-text color tag, such as
        /// &lt;color=#00E0C6&gt;12&lt;/color&gt;. Empty text yields empty output with no tag, and
        /// an empty color returns the text uncolored.
        /// </summary>
        private static string ApplyColor(string raw, string hexColor)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(hexColor))
            {
                return raw;
            }

            return $"<color={hexColor}>{raw}</color>";
        }

        private static string BuildTextLine(string labelKey, string labelColor)
        {
            string label = ApplyColor(Localize(labelKey), labelColor);
            return label;
        }

        /// <summary>
        /// Renders "Label: value", with the label and the value colored separately.
        /// </summary>
        private static string BuildStatLine(string labelKey, string value, string labelColor, string valueColor)
        {
            string label = ApplyColor(Localize(labelKey), labelColor);
            string coloredValue = ApplyColor(value, valueColor);
            return label + ": " + coloredValue;
        }

        /// <summary>
        /// Adds up to three lines for one definition: the activator notice, the gain percent and
        /// the max bonus, each only when it applies. Zero-valued bonuses produce no line.
        /// </summary>
        private static void AddSourceDefTooltipLines(InspirationSourceDef def, List<string> lines)
        {
            if (def == null || lines == null)
            {
                return;
            }

            if (def.ActivatesInspiration)
            {
                lines.Add(BuildTextLine(LocItemInspirationActivates, TooltipColor_Activates_Label));
            }

            if (!Mathf.Approximately(def.InspirationGainPercentBonus, 0f))
            {
                lines.Add(BuildStatLine(
                    LocItemInspirationGainSpeed,
                    FormatPercentSigned(def.InspirationGainPercentBonus) + "%",
                    TooltipColor_GainSpeed_Label,
                    TooltipColor_GainSpeed_Value
                ));
            }

            if (def.MaxInspirationBonus != 0)
            {
                lines.Add(BuildStatLine(
                    LocItemInspirationMaxBonus,
                    FormatIntSigned(def.MaxInspirationBonus),
                    TooltipColor_MaxBonus_Label,
                    TooltipColor_MaxBonus_Value
                ));
            }
        }
        /// <summary>
        /// Collects lines from every Item definition naming this prefab, so several definitions for
        /// one item stack in the tooltip. The leading newline lets the block be inserted directly
        /// after an existing line.
        /// </summary>
        private static string BuildItemSourceTooltipBlock(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            string prefabName = GetItemPrefabName(item);
            if (string.IsNullOrEmpty(prefabName))
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();
            for (int i = 0; i < InspirationSourceDefs.Count; i++)
            {
                InspirationSourceDef def = InspirationSourceDefs[i];
                if (def == null)
                {
                    continue;
                }

                if (def.SourceType != InspirationSourceType.Item)
                {
                    continue;
                }

                if (!string.Equals(prefabName, def.SourceName, StringComparison.Ordinal))
                {
                    continue;
                }

                AddSourceDefTooltipLines(def, lines);
            }

            if (lines.Count == 0)
            {
                return string.Empty;
            }

            return "\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// There is no leading newline here; AppendStatusEffectSourceTooltip adds the separator
        /// only when the tooltip already has text.
        /// </summary>
        private static string BuildStatusEffectSourceTooltipBlock(StatusEffect se)
        {
            if (se == null)
            {
                return string.Empty;
            }

            string rawName = se.name;
            string cleanName = Utils.GetPrefabName(rawName);

            List<string> lines = new List<string>();
            for (int i = 0; i < InspirationSourceDefs.Count; i++)
            {
                InspirationSourceDef def = InspirationSourceDefs[i];
                if (def == null)
                {
                    continue;
                }

                if (def.SourceType != InspirationSourceType.StatusEffect)
                {
                    continue;
                }

                if (!StatusEffectNameMatchesSource(rawName, cleanName, def.SourceName))
                {
                    continue;
                }

                AddSourceDefTooltipLines(def, lines);
            }

            if (lines.Count == 0)
            {
                return string.Empty;
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Source lines stay off while the system is disabled or uninitialized, and a newline
        /// separates them from existing text only when there is some.
        /// </summary>
        private static void AppendStatusEffectSourceTooltip(StatusEffect se, ref string result)
        {
            if (!_initialized || !IsSystemEnabled())
            {
                return;
            }

            if (se == null)
            {
                return;
            }

            // Safety guard: never inject into the visual SE tooltip itself.
            if (se.NameHash() == _visualStatusEffectNameHash)
            {
                return;
            }

            string sourceBlock = BuildStatusEffectSourceTooltipBlock(se);
            if (string.IsNullOrEmpty(sourceBlock))
            {
                return;
            }

            if (!string.IsNullOrEmpty(result))
            {
                result = result + "\n";
            }

            result = result + sourceBlock;
        }
        /// <summary>
        /// Starts with a blank line and a localized, colored header, followed by one line per gated
        /// attack. For example, a primary cost of 2 shows the header and a line ending in ": 2"; an
        /// item without positive costs adds nothing.
        /// </summary>
        private static string BuildUsageTooltipBlock(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return string.Empty;
            }
            InspirationUsageDef def = GetUsageDef(item);
            if (def == null)
            {
                return string.Empty;
            }
            List<string> lines = new List<string>();
            if (def.PrimaryUsesInspiration && def.PrimaryInspirationCost > 0)
            {
                lines.Add(BuildStatLine(
                    LocItemInspirationPrimaryCost,
                    def.PrimaryInspirationCost.ToString(),
                    TooltipColor_PrimaryCost_Label,
                    TooltipColor_PrimaryCost_Value
                ));
            }
            if (def.SecondaryUsesInspiration && def.SecondaryInspirationCost > 0)
            {
                lines.Add(BuildStatLine(
                    LocItemInspirationSecondaryCost,
                    def.SecondaryInspirationCost.ToString(),
                    TooltipColor_SecondaryCost_Label,
                    TooltipColor_SecondaryCost_Value
                ));
            }
            if (lines.Count == 0)
            {
                return string.Empty;
            }
            string header = ApplyColor(Localize(LocItemInspirationCostsHeader), TooltipColor_CostsHeader);
            return "\n\n" + header + "\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// There are three ways to match: the exact raw instance name, the exact name after
        /// Utils.GetPrefabName, or an equal stable hash of the cleaned name. That hash is the key
        /// HasStatusEffectSource queries, so the tooltip agrees with the activation check.
        /// </summary>
        private static bool StatusEffectNameMatchesSource(string seRawName, string seCleanName, string sourceSeName)
        {
            if (string.IsNullOrEmpty(sourceSeName))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(seRawName) &&
                string.Equals(seRawName, sourceSeName, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(seCleanName) &&
                string.Equals(seCleanName, sourceSeName, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(seCleanName) &&
                seCleanName.GetStableHashCode() == sourceSeName.GetStableHashCode())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Places the source lines inside the stat section of an item tooltip, ahead of the first
        /// special section it can find in the text. If nothing is found, the block is appended;
        /// empty input comes back unchanged.
        /// </summary>
        private static string InsertItemSourceBlockBeforeSpecialSections(
            ItemDrop.ItemData item,
            int qualityLevel,
            string result,
            string block)
        {
            if (item == null || string.IsNullOrEmpty(result) || string.IsNullOrEmpty(block))
            {
                return result;
            }

            // The skill level feeds the tooltip getters whose output is searched for below. If
            // their strings differ from the text in result, IndexOf misses and the later fallbacks
            // apply; it is 0 when there is no local player or shared data.
            float skillLevel = 0f;
            if (Player.m_localPlayer != null && item.m_shared != null)
            {
                skillLevel = Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);
            }

            string seTooltip = item.GetStatusEffectTooltip(qualityLevel, skillLevel);
            string chainTooltip = item.GetChainTooltip(qualityLevel, skillLevel);
            string setTooltip = item.GetSetStatusEffectTooltip(qualityLevel, skillLevel);

            // Candidates are tried in priority order and the first one found wins: status effect
            // text, chain text, the eitr regen line, the set effect header, then the full
            // adrenaline line.
            int insertIndex = -1;

            if (!string.IsNullOrEmpty(seTooltip))
            {
                int idx = result.IndexOf(seTooltip, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    // When the section follows a blank line, the block goes before those two
                    // newlines. An armor line, blank line and effect text then become the armor
                    // line, the source lines, the blank line and the effect text, so the blank
                    // line stays above the section.
                    insertIndex = (idx - 2 >= 0 && result.Substring(idx - 2, 2) == "\n\n") ? (idx - 2) : idx;
                }
            }

            if (insertIndex < 0 && !string.IsNullOrEmpty(chainTooltip))
            {
                int idx = result.IndexOf(chainTooltip, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    insertIndex = (idx - 2 >= 0 && result.Substring(idx - 2, 2) == "\n\n") ? (idx - 2) : idx;
                }
            }

            if (insertIndex < 0)
            {
                // Searched as the raw $ key, so it matches only while the tooltip text still
                // contains unlocalized tokens.
                int eitrIdx = result.IndexOf("\n$item_eitrregen_modifier:", StringComparison.Ordinal);
                if (eitrIdx >= 0)
                {
                    insertIndex = eitrIdx;
                }
            }

            if (insertIndex < 0 && !string.IsNullOrEmpty(setTooltip))
            {
                // The set header is searched for only when the item has a set tooltip at all.
                int setIdx = result.IndexOf("\n\n$item_seteffect", StringComparison.Ordinal);
                if (setIdx >= 0)
                {
                    insertIndex = setIdx;
                }
            }

            if (insertIndex < 0)
            {
                int fulladIdx = result.IndexOf("\n$item_fulladrenaline:", StringComparison.Ordinal);
                if (fulladIdx >= 0)
                {
                    insertIndex = fulladIdx;
                }
            }

            if (insertIndex >= 0)
            {
                return result.Insert(insertIndex, block);
            }

            return result + block;
        }

        /// <summary>
        /// Returns the key itself when no Localization instance exists yet, so a tooltip built
        /// early shows keys instead of failing.
        /// </summary>
        private static string Localize(string key)
        {
            if (Localization.instance == null)
            {
                return key;
            }
            return Localization.instance.Localize(key);
        }

        /// <summary>
        /// Shares its target method with the visual-effect tooltip patch above. The hash guard in
        /// AppendStatusEffectSourceTooltip keeps the two from acting on the same effect.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffect), "GetTooltipString")]
        private static class Inspiration_StatusEffect_GetTooltipString_SourcePatch
        {
            private static void Postfix(StatusEffect __instance, ref string __result)
            {
                AppendStatusEffectSourceTooltip(__instance, ref __result);
            }
        }

        /// <summary>
        /// Applies the same appender to SE_Stats tooltips, with the same guards.
        /// </summary>
        [HarmonyPatch(typeof(SE_Stats), "GetTooltipString")]
        private static class Inspiration_SEStats_GetTooltipString_SourcePatch
        {
            private static void Postfix(SE_Stats __instance, ref string __result)
            {
                AppendStatusEffectSourceTooltip(__instance, ref __result);
            }
        }

        /// <summary>
        /// Applies the same appender to SE_Shield tooltips.
        /// </summary>
        [HarmonyPatch(typeof(SE_Shield), "GetTooltipString")]
        private static class Inspiration_SEShield_GetTooltipString_SourcePatch
        {
            private static void Postfix(SE_Shield __instance, ref string __result)
            {
                AppendStatusEffectSourceTooltip(__instance, ref __result);
            }
        }

        /// <summary>
        /// Targets the overload taking the item plus quality, crafting, world level, stack override
        /// and appending arguments.
        /// </summary>
        [HarmonyPatch(
            typeof(ItemDrop.ItemData),
            "GetTooltip",
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }
        )]
        private static class Inspiration_ItemTooltip_Patch
        {
            // Source lines go inside the stat section, while cost lines go at the very end. Only
            // _initialized is checked here, so item tooltips still show inspiration lines when the
            // config switch is off.
            private static void Postfix(
                ItemDrop.ItemData item,
                int qualityLevel,
                bool crafting,
                float worldLevel,
                int stackOverride,
                bool appending,
                ref string __result)
            {
                if (!_initialized)
                {
                    return;
                }

                if (item == null)
                {
                    return;
                }

                string sourceBlock = BuildItemSourceTooltipBlock(item);
                if (!string.IsNullOrEmpty(sourceBlock))
                {
                    __result = InsertItemSourceBlockBeforeSpecialSections(item, qualityLevel, __result, sourceBlock);
                }

                string usageBlock = BuildUsageTooltipBlock(item);
                if (!string.IsNullOrEmpty(usageBlock))
                {
                    __result = __result + usageBlock;
                }
            }
        }
        /// <summary>
        /// Returns false, leaving data at its default, when the system is off, there is no
        /// controller or it is inactive, so the HUD can hide the display in those cases.
        /// </summary>
        public static bool TryGetUIData(Player player, out InspirationUIData data)
        {
            data = default;
            if (!_initialized || !IsSystemEnabled())
            {
                return false;
            }
            if (player == null)
            {
                return false;
            }
            if (!TryGetController(player, out InspirationController controller))
            {
                return false;
            }
            if (!controller.IsActive())
            {
                return false;
            }
            float progressPerPoint = GetProgressPerPoint();
            float currentProgress = controller.GetCurrentProgress();
            // Clamped again for the HUD, even though ManualUpdate already bounds the max to 0–8.
            int currentPoints = Mathf.Clamp(controller.GetCurrentPoints(), 0, AbsoluteMaxInspirationPoints);
            int currentMax = Mathf.Clamp(controller.GetCurrentMaxPoints(), 0, AbsoluteMaxInspirationPoints);
            // Example: progress 4 with 10 per point gives a ProgressNormalized of 0.4. A per-point
            // value of 0 or below reports 0 instead of dividing.
            data = new InspirationUIData
            {
                IsActive = true,
                CurrentPoints = currentPoints,
                MaxPoints = currentMax,
                Progress = currentProgress,
                ProgressMax = progressPerPoint,
                ProgressNormalized = progressPerPoint > 0f
                    ? Mathf.Clamp01(currentProgress / progressPerPoint)
                    : 0f
            };
            return true;
        }

        /// <summary>
        /// Returns 0 both when there is no controller and when the pool is empty; it does not check
        /// whether the system is enabled or active.
        /// </summary>
        public static int GetCurrentPointIndex(Player player)
        {
            if (!TryGetController(player, out InspirationController controller))
            {
                return 0;
            }
            return Mathf.Clamp(controller.GetCurrentPoints(), 0, AbsoluteMaxInspirationPoints);
        }

        /// <summary>
        /// True only when a controller exists and had an activator source present as of its last
        /// update.
        /// </summary>
        public static bool HasActiveInspiration(Player player)
        {
            return TryGetController(player, out InspirationController controller) && controller.IsActive();
        }
    }
}
