/*
 * Limits how many status effects from configured groups can be active together by running before
 * SEMan.AddStatusEffect and removing older members of a group to make room for the incoming
 * effect. On first use, EnsureInitialized turns each group's effect names into hash sets and sorts
 * the groups into one main group and a list of special groups. For each incoming effect, Prefix
 * runs ProcessGroup for each special group and then for the main group, collecting hashes in one
 * shared set, and then removes those effects. Because the prefix returns void, the original
 * AddStatusEffect always runs afterwards and adds the new effect.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Magic_Supremacy;

// ============================================================
// SE stacking limit handler for Magic Supremacy
//
// - Harmony Prefix on SEMan.AddStatusEffect
// - Group-based rules for:
//     * main buff effects -> max 2 combined
//     * shield effects    -> max 1 combined
//
// NOTES:
// - Effects are matched by the stable hash of their name.
// - This script intentionally does NOT use m_category, because requested groups
//   must block specific effects regardless of category.
// ============================================================

[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
public static class SeCount
{
    private const bool DebugLogs = false;

    // --------------------------------------------------------
    // GROUPS
    // 1 main group + special groups.
    // - when an incoming effect would exceed a group's MaxCount,
    //   the first matching active effects of that group are removed
    // - special groups are processed before the main group
    // - effects already marked for removal are not counted again
    // --------------------------------------------------------
    [NotNull]
    private static readonly SeGroupConfig[] Groups = new[]
    {
        new SeGroupConfig
        (
            groupName: "MagicSupremacy_MainBuffs",
            maxCount: 2,
            isMainGroup: true,
            effectNames: new[]
            {
                // Main buff pool
                "SE_TotemcallerOrbit_DO",
                "SE_FirecallerOrbit_DO",
                "SE_WindcallerShield_DO",
                "SE_WindcallerPetal_DO",
                "SE_StormcallerOrbit_DO",
                "SE_BloodcallerBuff_DO",
                "Staff_shield"
            }
        ),
        new SeGroupConfig
        (
            groupName: "MagicSupremacy_Shields",
            maxCount: 1,
            isMainGroup: false,
            // Shield entries:
            // total shields never above 1
            // new shield removes the older shield effect if needed
            effectNames: new[]
            {
                "SE_WindcallerShield_DO",
                "Staff_shield",
            }
        )
    };

    // These fields are filled only by EnsureInitialized and are read by Prefix on every call after
    // that.
    private static bool _initialized = false;
    private static SeGroupConfig? _mainGroup = null;
    private static readonly List<SeGroupConfig> _specialGroups = new();

    // Eviction happens here, before the original method adds the incoming effect, so the group
    // counts never go above MaxCount once it is added.
    private static void Prefix(
        [NotNull] SEMan __instance,
        [NotNull] StatusEffect statusEffect,
        bool resetTime,
        int itemLevel,
        float skillLevel,
        short variant)
    {
        try
        {
            EnsureInitialized();

            if (__instance == null)
            {
                Log("Prefix skipped: __instance is null.");
                return;
            }

            if (statusEffect == null)
            {
                Log("Prefix skipped: incoming statusEffect is null.");
                return;
            }

            // An effect whose hash is 0 cannot be matched against any group, so it is let through
            // without checks.
            var incomingHash = statusEffect.NameHash();
            if (incomingHash == 0)
            {
                Log("Prefix skipped: incoming statusEffect hash is 0.");
                return;
            }

            // Refresh / reapply must not trigger eviction.
            if (__instance.GetStatusEffect(incomingHash) != null)
            {
                Log($"Incoming SE already active, skipping replacement logic: {GetSafeEffectName(statusEffect)} ({incomingHash})");
                return;
            }

            // If the incoming effect were counted while already active, it would be counted twice,
            // once as active and once as incoming.
            var activeEffects = __instance.GetStatusEffects();
            if (activeEffects == null)
            {
                Log("Active effects list is null.");
                return;
            }

            // This set is shared by all groups so an effect marked by one group is not counted
            // again by the next. Example: Totemcaller and Staff_shield are active and
            // SE_WindcallerShield_DO arrives. In the shields group, 1 active plus the incoming
            // effect is 2, which is over 1, so Staff_shield is marked. In the main group,
            // Staff_shield is skipped, so 1 active plus the incoming effect is 2, which is not
            // over 2, and nothing more is removed.
            var hashesToRemove = new HashSet<int>();

            // Special groups first
            for (var i = 0; i < _specialGroups.Count; i++)
            {
                var group = _specialGroups[i];
                if (group == null) continue;
                if (!group.EffectHashes.Contains(incomingHash)) continue;

                ProcessGroup(group, incomingHash, activeEffects, hashesToRemove, includeIncoming: true);
            }

            // Main group next
            if (_mainGroup != null && _mainGroup.EffectHashes.Contains(incomingHash))
            {
                // The main group runs last so it sees the removals the special groups have already
                // marked.
                ProcessGroup(_mainGroup, incomingHash, activeEffects, hashesToRemove, includeIncoming: true);
            }

            if (hashesToRemove.Count == 0)
            {
                Log($"No replacements needed for incoming SE: {GetSafeEffectName(statusEffect)} ({incomingHash})");
                return;
            }

            // The set's order is not defined. An effect that is no longer found by its hash is
            // skipped rather than treated as an error.
            foreach (var oldHash in hashesToRemove)
            {
                var effect = __instance.GetStatusEffect(oldHash);
                if (effect == null)
                {
                    Log($"Removal skipped: SE hash not found anymore: {oldHash}");
                    continue;
                }

                if (__instance.RemoveStatusEffect(oldHash, true))
                {
                    Log($"Removed old SE due to group limit: {GetSafeEffectName(effect)} ({oldHash})");
                }
                else
                {
                    Log($"Failed to remove old SE: {GetSafeEffectName(effect)} ({oldHash})");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and swallowed, so the incoming effect is still added even if
            // the limit could not be applied.
            Debug.LogError($"[SeCount] Exception in Prefix: {ex}");
        }
    }

    // The incoming effect counts toward the limit as one extra slot, and enough active group
    // members are marked to bring the total back to MaxCount. A group with MaxCount at or below 0
    // is ignored and never limits anything.
    private static void ProcessGroup(
        [NotNull] SeGroupConfig group,
        int incomingHash,
        [NotNull] List<StatusEffect> activeEffects,
        [NotNull] HashSet<int> hashesToRemove,
        bool includeIncoming)
    {
        if (group == null)
            return;

        if (group.MaxCount <= 0)
        {
            Log($"Group '{group.GroupName}' skipped: invalid MaxCount={group.MaxCount}");
            return;
        }

        var matchingActive = new List<StatusEffect>();
        for (var i = 0; i < activeEffects.Count; i++)
        {
            var active = activeEffects[i];
            if (active == null) continue;

            var activeHash = active.NameHash();
            if (activeHash == 0) continue;

            if (!group.EffectHashes.Contains(activeHash)) continue;
            // Effects another group already marked are left out, so their slot counts as free in
            // this group too.
            if (hashesToRemove.Contains(activeHash)) continue;

            matchingActive.Add(active);
        }

        var activeCount = matchingActive.Count;
        var projectedCount = activeCount + (includeIncoming ? 1 : 0);

        Log($"Group '{group.GroupName}': active={activeCount}, projected={projectedCount}, max={group.MaxCount}, incomingHash={incomingHash}");

        if (projectedCount <= group.MaxCount)
            return;

        // Example: Totemcaller and Firecaller are active and Stormcaller arrives. Projected is 3
        // against a max of 2, so overflow is 1, and whichever of the two comes first in the active
        // list is marked.
        var overflow = projectedCount - group.MaxCount;
        Log($"Group '{group.GroupName}' exceeded. Need to remove {overflow} old effect(s).");

        for (var i = 0; i < matchingActive.Count && overflow > 0; i++)
        {
            var old = matchingActive[i];
            if (old == null) continue;

            var oldHash = old.NameHash();
            if (oldHash == 0) continue;
            // Add returns false for a hash that is already in the set, and in that case overflow
            // is not reduced.
            if (!hashesToRemove.Add(oldHash)) continue;

            overflow--;
            Log($"Marked for removal from group '{group.GroupName}': {GetSafeEffectName(old)} ({oldHash})");
        }
    }

    // The work runs only once, because _initialized is set at the end. Each group's hash set is
    // cleared first so it is rebuilt from EffectNames rather than added to.
    private static void EnsureInitialized()
    {
        if (_initialized)
            return;

        _mainGroup = null;
        _specialGroups.Clear();

        for (var i = 0; i < Groups.Length; i++)
        {
            var group = Groups[i];
            if (group == null) continue;

            group.EffectHashes.Clear();

            if (string.IsNullOrWhiteSpace(group.GroupName))
            {
                group.GroupName = $"Group_{i}";
            }

            // Build hashes
            if (group.EffectNames != null)
            {
                for (var j = 0; j < group.EffectNames.Length; j++)
                {
                    var effectName = group.EffectNames[j];
                    if (string.IsNullOrWhiteSpace(effectName))
                        continue;

                    var trimmed = effectName.Trim();
                    // Matching works only if this hash of the trimmed name equals the value
                    // NameHash returns for the active effect with that name.
                    var hash = trimmed.GetStableHashCode();

                    // A name listed twice in one group is stored only once, so it does not take up
                    // an extra slot.
                    if (!group.EffectHashes.Add(hash))
                    {
                        Log($"Duplicate effect '{trimmed}' in group '{group.GroupName}'");
                    }
                }
            }

            // Route group as main or special
            if (group.IsMainGroup)
            {
                // If several groups are marked as main, only the last one is kept. Earlier main
                // groups are not added to the special list either, so they are never checked.
                if (_mainGroup != null)
                {
                    Debug.LogWarning($"[SeCount] Multiple main groups detected. Last one wins: '{group.GroupName}'");
                }

                _mainGroup = group;
            }
            else
            {
                _specialGroups.Add(group);
            }

            Log($"Initialized group '{group.GroupName}' | Main={group.IsMainGroup} | MaxCount={group.MaxCount} | Entries={group.EffectHashes.Count}");
        }

        if (_mainGroup == null)
        {
            Log("No main group configured.");
        }

        _initialized = true;
    }

    [NotNull]
    private static string GetSafeEffectName(StatusEffect se)
    {
        if (se == null)
            return "<null>";

        if (!string.IsNullOrEmpty(se.name))
            return se.name;

        return se.GetType().Name;
    }

    private static void Log(string message)
    {
    }

    // This holds one group's rule. EffectNames is the input, and EffectHashes is derived from it
    // by EnsureInitialized and is empty until that runs.
    [UsedImplicitly]
    private sealed class SeGroupConfig
    {
        public string GroupName;
        public int MaxCount;
        public bool IsMainGroup;
        public string[] EffectNames;
        public HashSet<int> EffectHashes;

        public SeGroupConfig(string groupName, int maxCount, bool isMainGroup, params string[] effectNames)
        {
            GroupName = groupName;
            MaxCount = maxCount;
            IsMainGroup = isMainGroup;
            // A null name list becomes an empty array, so the group has no members and never
            // matches an incoming effect.
            EffectNames = effectNames ?? Array.Empty<string>();
            EffectHashes = new HashSet<int>();
        }
    }
}
