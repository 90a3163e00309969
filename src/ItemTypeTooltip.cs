/*
 * Adds a colored type label to the top of item tooltips for listed item prefabs, through a Harmony
 * postfix on ItemDrop.ItemData.GetTooltip. The postfix resolves the item's prefab name, looks it
 * up in the Defs table, and localizes that entry's key. It then prepends a centered, colored "[
 * label ]" line to the tooltip text the game already built. Items whose prefab name is in no
 * entry, or cannot be resolved, keep the vanilla tooltip unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ItemTypeTooltip
{
    private static class DevLog
    {
        public const bool Enabled = false;
    }

    private const string LogPrefix = "[ItemTypeTooltip]";

    /// <summary>
    /// One label category: the key or literal text to show, the hex color for its rich-text tag,
    /// and the prefab names that receive it.
    /// </summary>
    private sealed class ItemTypeDef
    {
        public readonly string LocalizationKey;
        public readonly string Color;
        public readonly HashSet<string> PrefabNames;

        public ItemTypeDef(string localizationKey, string color, params string[] prefabNames)
        {
            LocalizationKey = localizationKey;
            Color = color;
            // Matching is ordinal and exact, so casing and any clone suffix must match the stored
            // names; a null array yields an empty set rather than a null field.
            PrefabNames = new HashSet<string>(prefabNames ?? Array.Empty<string>(), StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Configure item types here:
    /// - localizationKey is the token shown when localized via Localization.Localize()
    /// - color is the hex color of the label
    /// - prefabNames are item prefab names (e.g. "ResHardAntler")
    /// </summary>
    private static readonly ItemTypeDef[] Defs = new[]
    {
        new ItemTypeDef(
            localizationKey: "$armor_mage_elemental_DO",
            color: "#7959C9",
            prefabNames: new[]
            {
                "ArmorMushroomcallerChest_DO",
                "ArmorMushroomcallerHelmet_DO",
                "ArmorMushroomcallerLegs_DO",
                "ArmorDeathcallerChest_DO",
                "ArmorDeathcallerHelmet_DO",
                "ArmorDeathcallerLegs_DO",
                "ArmorFrostcallerChest_DO",
                "ArmorFrostcallerHelmet_DO",
                "ArmorFrostcallerLegs_DO",
                "ArmorFirecallerChest_DO",
                "ArmorFirecallerHelmet_DO",
                "ArmorFirecallerLegs_DO",
                "ArmorStonecallerChest_DO",
                "ArmorStonecallerHelmet_DO",
                "ArmorStonecallerLegs_DO",
                "ArmorLightcallerChest_DO",
                "ArmorLightcallerHelmet_DO",
                "ArmorLightcallerLegs_DO",
                "ArmorWindcallerChest_DO",
                "ArmorWindcallerHelmet_DO",
                "ArmorWindcallerLegs_DO",
                "ArmorStormcallerChest_DO",
                "ArmorStormcallerHelmet_DO",
                "ArmorStormcallerLegs_DO"
            }),
        new ItemTypeDef(
            localizationKey: "$armor_mage_blood_DO",
            color: "#AD438C",
            prefabNames: new[]
            {
                "ArmorTotemcallerChest_DO",
                "ArmorTotemcallerHelmet_DO",
                "ArmorTotemcallerLegs_DO",
                "ArmorBloodcallerChest_DO",
                "ArmorBloodcallerHelmet_DO",
                "ArmorBloodcallerLegs_DO"
            })
    };

    /// <summary>
    /// Returns the first entry in Defs whose set contains the name, so a prefab listed under two
    /// entries gets the earlier one; null or empty names return null without a scan.
    /// </summary>
    private static ItemTypeDef FindDef(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return null;
        }

        for (int i = 0; i < Defs.Length; i++)
        {
            var def = Defs[i];
            if (def != null && def.PrefabNames.Contains(prefabName))
            {
                return def;
            }
        }

        return null;
    }

    /// <summary>
    /// Text starting with "$" goes through the game's localizer. Any other text, or any text while
    /// Localization.instance is not yet created, is returned as given, and null or empty input
    /// becomes "".
    /// </summary>
    private static string Localize(string keyOrText)
    {
        if (string.IsNullOrEmpty(keyOrText))
        {
            return "";
        }

        if (Localization.instance == null)
        {
            return keyOrText;
        }

        // Vanilla convention: localization keys start with "$".
        // If a non-key string is given, we just print it as-is.
        if (keyOrText.StartsWith("$"))
        {
            return Localization.instance.Localize(keyOrText);
        }

        return keyOrText;
    }

    /// <summary>
    /// Returns "" when no name can be found, and the caller treats that as "no label".
    /// </summary>
    private static string GetItemPrefabName(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return "";
        }

        if (item.m_dropPrefab != null)
        {
            // Utils.GetPrefabName normalizes the instance name before it is compared with the
            // plain names in Defs.
            return Utils.GetPrefabName(item.m_dropPrefab.name);
        }

        // Fallback: find the item prefab whose shared data carries the same m_name token.
        if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
        {
            // A linear scan of every registered item prefab, which yields the first one whose
            // m_name token matches; two prefabs sharing a token resolve to whichever comes first
            // in m_items.
            var go = ObjectDB.instance != null ? ObjectDB.instance.m_items.Find(p => p != null && p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name == item.m_shared.m_name) : null;
            if (go != null)
            {
                return Utils.GetPrefabName(go.name);
            }
        }

        return "";
    }

    private static void DLog(string message)
    {
    }

    /// <summary>
    /// The argument type list pins the patch to this one GetTooltip overload, and its order must
    /// match that signature exactly.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class ItemData_GetTooltip_ItemTypeTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending, ref string __result)
        {
            try
            {
                // Calls with appending set are left as they are, and the label is only added on
                // non-appending calls.
                if (appending)
                {
                    return;
                }

                if (item == null || item.m_shared == null)
                {
                    return;
                }

                string prefabName = GetItemPrefabName(item);
                if (string.IsNullOrEmpty(prefabName))
                {
                    return;
                }

                var def = FindDef(prefabName);
                if (def == null)
                {
                    return;
                }

                string typeText = Localize(def.LocalizationKey);
                // An empty localization result leaves the tooltip untouched, so no empty "[  ]"
                // line appears.
                if (string.IsNullOrEmpty(typeText))
                {
                    return;
                }

                // For the first entry and a localized text of "Elemental", this builds
                // "<align=center><color=#7959C9>[ Elemental ]</color></align>".
                string line = "<align=center><color=" + def.Color + ">[ " + typeText + " ]</color></align>";

                if (string.IsNullOrEmpty(__result))
                {
                    __result = line;
                }
                else
                {
                    // The label is prepended with a newline so it sits above all of the vanilla
                    // tooltip lines.
                    __result = line + "\n" + __result;
                }

                DLog("Added item type '" + def.LocalizationKey + "' to '" + prefabName + "'.");
            }
            catch (Exception ex)
            {
                // Any exception stops here and is not passed on to the game's tooltip code, so
                // __result keeps whatever value it held when the exception was thrown.
                DLog($"ERROR while adding item type tooltip: {ex}");
            }
        }
    }
}
