/*
 * Appends extra sections to the tooltips of items listed in Defs, grouped under a localized Main
 * attack header and then a Secondary attack header. A Harmony postfix on the static
 * ItemData.GetTooltip overload resolves the item's prefab name, collects its TooltipLinkDef rows
 * and asks each row's entries to build text. Status-effect lines pull the effect from ObjectDB and
 * reuse its own tooltip, text lines localize and color a string, and inline lines join several
 * parts on one line. Entries that build nothing are dropped, so a slot with no text gets no
 * header, and any exception is caught and only passed to the disabled DLog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

public static class ExtraTooltip
{
    private const string MainAttackHeaderColor = "#FFC654";
    private const string SecondaryAttackHeaderColor = "#FFC654";

    private const string VanillaSENameColor = "orange";
    private const string HealValueColor = "#C8FF6A";

    private const string MainAttackKey = "$main_attack_DO";
    private const string SecondaryAttackKey = "$secondary_attack_DO";

    /// <summary>
    /// Within a slot, display order follows this list. A " " text line is not empty after Localize
    /// and Colorize, so it survives the empty-text filtering and acts as a spacer line inside a
    /// section.
    /// </summary>
    private static readonly List<TooltipLinkDef> Defs = new List<TooltipLinkDef>
    {
        new TooltipLinkDef(
            itemPrefabName: "StaffTotemcallerTotem_DO",
            attackSlot: TooltipAttackSlot.Main,
            statusEffectPrefabName: "SE_TotemcallerSlow_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffTotemcallerTotem_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_TotemcallerBuff_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffTotemcallerBoomerang_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_TotemcallerOrbit_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffMushroomcallerMushroom_DO",
            attackSlot: TooltipAttackSlot.Main,
            new TooltipTextLine("$aoe_trap_damage_DO"),
            new TooltipTextLine(" "),
            new TooltipSELine("SE_MushroomcallerSlow_DO")),

        new TooltipLinkDef(
            itemPrefabName: "StaffMushroomcallerMushroom_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            new TooltipTextLine("$aoe_area_light_DO")),

        new TooltipLinkDef(
            itemPrefabName: "StaffDeathcallerBlaster_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_DeathcallerDebuff_DO"),

        new TooltipLinkDef(
            itemPrefabName: "BowFrostcallerIce_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            new TooltipTextLine("$aoe_trap_damage_DO"),
            new TooltipTextLine("$aoe_area_debuff_DO"),
            new TooltipTextLine(" "),
            new TooltipSELine("SE_FrostcallerAura_DO")),

        new TooltipLinkDef(
            itemPrefabName: "StaffFrostcallerShotgun_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            new TooltipTextLine("$aoe_area_spawn_DO"),
            new TooltipTextLine("$aoe_area_obstacle_DO")),

        new TooltipLinkDef(
            itemPrefabName: "StaffFirecallerRing_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_FirecallerOrbit_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffStonecallerBurst_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            new TooltipTextLine("$aoe_area_obstacle_DO")),

        new TooltipLinkDef(
            itemPrefabName: "StaffWindcallerBuff_DO",
            attackSlot: TooltipAttackSlot.Main,
            statusEffectPrefabName: "SE_WindcallerShield_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffWindcallerBuff_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_WindcallerPetal_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffLightcallerHeal_DO",
            attackSlot: TooltipAttackSlot.Main,
            new TooltipTextLine("$aoe_trap_heal_DO"),
            new TooltipInlineLine(
                new TooltipInlinePart("$heal_DO"),
                new TooltipInlinePart(": ", null),
                new TooltipInlinePart("40", color: "orange"))),

        new TooltipLinkDef(
            itemPrefabName: "StaffLightcallerHeal_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_LightcallerHeal_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffLightcallerSphere_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            new TooltipTextLine("$aoe_area_light_DO"),
            new TooltipTextLine("$aoe_area_damage_DO")),

        new TooltipLinkDef(
            itemPrefabName: "StaffStormcallerSphere_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            new TooltipTextLine("$aoe_trap_damage_DO")),

        new TooltipLinkDef(
            itemPrefabName: "StaffStormcallerShocker_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_StormcallerOrbit_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffBloodcallerHeal_DO",
            attackSlot: TooltipAttackSlot.Main,
            statusEffectPrefabName: "SE_BloodcallerHeal_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffBloodcallerHeal_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            statusEffectPrefabName: "SE_BloodcallerBuff_DO"),

        new TooltipLinkDef(
            itemPrefabName: "StaffBloodcallerShotgun_DO",
            attackSlot: TooltipAttackSlot.Secondary,
            new TooltipTextLine("$aoe_area_damage_DO"),
            new TooltipTextLine(" "),
            new TooltipTextLine("$aoe_area_debuff_DO"),
            new TooltipTextLine(" "),
            new TooltipSELine("SE_BloodcallerDebuff_DO"))
    };

    /// <summary>
    /// Writes the header for slot only when its first non-empty entry is found, preceded by a blank
    /// line when the buffer already holds text. Later entries of the same slot are separated by a
    /// blank line. Example: StaffTotemcallerTotem_DO gives "Main header\n&lt;slow
    /// tooltip&gt;\n\nSecondary header\n&lt;buff tooltip&gt;".
    /// </summary>
    private static void AppendEntriesForSlot(
        StringBuilder sb,
        List<TooltipLinkDef> itemDefs,
        TooltipAttackSlot slot,
        int qualityLevel,
        float skillLevel)
    {
        bool headerAdded = false;

        foreach (TooltipLinkDef def in itemDefs)
        {
            if (def.AttackSlot != slot)
            {
                continue;
            }

            string entryText = BuildDefTooltip(def, qualityLevel, skillLevel);

            if (string.IsNullOrEmpty(entryText))
            {
                continue;
            }

            if (!headerAdded)
            {
                if (sb.Length > 0)
                {
                    sb.Append("\n\n");
                }

                sb.Append(GetAttackHeader(slot));
                sb.Append("\n");
                headerAdded = true;
            }
            else
            {
                sb.Append("\n\n");
            }

            sb.Append(entryText);
        }
    }

    /// <summary>
    /// Joins the def's entries with single newlines, skipping null entries and entries whose Build
    /// returns empty. A def with no entries yields "", and AppendEntriesForSlot then skips it.
    /// </summary>
    private static string BuildDefTooltip(
        TooltipLinkDef def,
        int qualityLevel,
        float skillLevel)
    {
        if (def == null ||
            def.Entries == null ||
            def.Entries.Count == 0)
        {
            return "";
        }

        StringBuilder sb = new StringBuilder();

        foreach (TooltipEntry entry in def.Entries)
        {
            if (entry == null)
            {
                continue;
            }

            string entryText = entry.Build(
                def.ItemPrefabName,
                qualityLevel,
                skillLevel);

            if (string.IsNullOrEmpty(entryText))
            {
                continue;
            }

            if (sb.Length > 0)
            {
                sb.Append("\n");
            }

            sb.Append(entryText);
        }

        return sb.ToString();
    }

    /// <summary>
    /// SetLevel is called before GetTooltipString so the body is built for the given quality and
    /// skill level. The effect's m_name is placed above it as an orange header line.
    /// </summary>
    private static string BuildVanillaStatusEffectTooltip(
        StatusEffect statusEffect,
        int qualityLevel,
        float skillLevel)
    {
        if (statusEffect == null)
        {
            return "";
        }

        statusEffect.SetLevel(qualityLevel, skillLevel);

        string header = "<color=orange>" + statusEffect.m_name + "</color>";
        string body = statusEffect.GetTooltipString();

        return header + "\n" + body;
    }

    /// <summary>
    /// An unlisted slot value returns "", and AppendEntriesForSlot would still append the newline
    /// that follows a header.
    /// </summary>
    private static string GetAttackHeader(TooltipAttackSlot slot)
    {
        switch (slot)
        {
            case TooltipAttackSlot.Main:
                return Colorize(Localize(MainAttackKey), MainAttackHeaderColor);

            case TooltipAttackSlot.Secondary:
                return Colorize(Localize(SecondaryAttackKey), SecondaryAttackHeaderColor);

            default:
                return "";
        }
    }

    /// <summary>
    /// Empty text gives "", which makes callers drop the entry. An empty or null color returns the
    /// text without a tag.
    /// </summary>
    private static string Colorize(string text, string color)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        if (string.IsNullOrEmpty(color))
        {
            return text;
        }

        return "<color=" + color + ">" + text + "</color>";
    }

    /// <summary>
    /// Only strings starting with "$" go through the game's Localization. Literal text such as ": "
    /// passes through unchanged, and keys stay raw while Localization.instance is null.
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

        if (keyOrText.StartsWith("$"))
        {
            return Localization.instance.Localize(keyOrText);
        }

        return keyOrText;
    }

    /// <summary>
    /// Exact, case-sensitive match on the prefab name. List order is kept, so entries appear as
    /// declared in Defs.
    /// </summary>
    private static List<TooltipLinkDef> GetDefsForItem(string itemPrefabName)
    {
        List<TooltipLinkDef> result = new List<TooltipLinkDef>();

        foreach (TooltipLinkDef def in Defs)
        {
            if (def.ItemPrefabName == itemPrefabName)
            {
                result.Add(def);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the first ObjectDB status effect whose name matches either directly or after
    /// Utils.GetPrefabName. Returns null when ObjectDB is not loaded or nothing matches.
    /// </summary>
    private static StatusEffect FindStatusEffect(string statusEffectPrefabName)
    {
        if (ObjectDB.instance == null)
        {
            return null;
        }

        foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
        {
            if (effect == null)
            {
                continue;
            }

            if (effect.name == statusEffectPrefabName)
            {
                return effect;
            }

            if (Utils.GetPrefabName(effect.name) == statusEffectPrefabName)
            {
                return effect;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the drop prefab's name and otherwise asks ObjectDB for a prefab using the shared
    /// m_name. Returns "" when neither gives a prefab, which makes the postfix leave the tooltip
    /// alone.
    /// </summary>
    private static string GetItemPrefabName(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return "";
        }

        if (item.m_dropPrefab != null)
        {
            return Utils.GetPrefabName(item.m_dropPrefab.name);
        }

        if (item.m_shared != null &&
            !string.IsNullOrEmpty(item.m_shared.m_name))
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(item.m_shared.m_name)
                : null;

            if (prefab != null)
            {
                return Utils.GetPrefabName(prefab.name);
            }
        }

        return "";
    }

    /// <summary>
    /// Targets the static GetTooltip overload that takes the item as its first argument. Harmony
    /// binds postfix parameters to the original arguments by name, so these parameter names must
    /// stay as they are.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[]
    {
        typeof(ItemDrop.ItemData),
        typeof(int),
        typeof(bool),
        typeof(float),
        typeof(int),
        typeof(bool)
    })]
    private static class ItemData_GetTooltip_ExtraTooltipPatch
    {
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
                if (item == null || item.m_shared == null)
                {
                    return;
                }

                string itemPrefabName = GetItemPrefabName(item);

                if (string.IsNullOrEmpty(itemPrefabName))
                {
                    return;
                }

                List<TooltipLinkDef> itemDefs = GetDefsForItem(itemPrefabName);

                // Items with no rows return here, before the skill lookup or any string building.
                if (itemDefs.Count == 0)
                {
                    return;
                }

                // Skill level falls back to 0 when there is no local player, and status-effect
                // tooltips are then built with skill 0.
                float skillLevel = 0f;

                if (Player.m_localPlayer != null)
                {
                    skillLevel = Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);
                }

                StringBuilder sb = new StringBuilder();

                // Main is appended before Secondary, so the Main section comes first whenever both
                // produce text.
                AppendEntriesForSlot(
                    sb,
                    itemDefs,
                    TooltipAttackSlot.Main,
                    qualityLevel,
                    skillLevel);

                AppendEntriesForSlot(
                    sb,
                    itemDefs,
                    TooltipAttackSlot.Secondary,
                    qualityLevel,
                    skillLevel);

                if (sb.Length <= 0)
                {
                    DLog(
                        "Tooltip skipped for " +
                        itemPrefabName +
                        ": no valid extra tooltip was generated.");

                    return;
                }

                // Extra text is separated from the game's tooltip by a blank line. TrimEnd drops
                // trailing whitespace, such as a final " " spacer line.
                __result = __result + "\n\n" + sb.ToString().TrimEnd();

                DLog("Extra tooltip added for " + itemPrefabName + ".");
            }
            catch (Exception ex)
            {
                // An exception leaves the game's tooltip unchanged, since __result is assigned
                // only after all text is built. With DevLog disabled, nothing is reported.
                DLog("ERROR while adding extra tooltip: " + ex);
            }
        }
    }

    private static class DevLog
    {
        /// <summary>
        /// Compile-time switch for DLog; while it is false, DLog returns before writing.
        /// </summary>
        public const bool Enabled = false;
    }

    private static void DLog(string message)
    {
        if (!DevLog.Enabled)
        {
            return;
        }

        Debug.Log("[MagicSupremacy_ExtraTooltip] " + message);
    }

    public enum TooltipAttackSlot
    {
        Main,
        Secondary
    }

    /// <summary>
    /// Describes one piece of an item's tooltip for one attack slot. Several rows may share an item
    /// and slot, and their texts are then separated by blank lines under a single header.
    /// </summary>
    private class TooltipLinkDef
    {
        public readonly string ItemPrefabName;
        public readonly TooltipAttackSlot AttackSlot;
        public readonly List<TooltipEntry> Entries;

        /// <summary>
        /// Shortcut for a row whose only content is one status-effect entry.
        /// </summary>
        public TooltipLinkDef(
            string itemPrefabName,
            TooltipAttackSlot attackSlot,
            string statusEffectPrefabName)
        {
            ItemPrefabName = itemPrefabName;
            AttackSlot = attackSlot;

            Entries = new List<TooltipEntry>
            {
                new TooltipSELine(statusEffectPrefabName)
            };
        }

        /// <summary>
        /// Takes any mix of text, inline and status-effect entries in display order. The array is
        /// copied into a new list.
        /// </summary>
        public TooltipLinkDef(
            string itemPrefabName,
            TooltipAttackSlot attackSlot,
            params TooltipEntry[] entries)
        {
            ItemPrefabName = itemPrefabName;
            AttackSlot = attackSlot;
            Entries = new List<TooltipEntry>(entries);
        }
    }

    private abstract class TooltipEntry
    {
        /// <summary>
        /// A Build result that is empty removes the entry from the tooltip.
        /// </summary>
        public abstract string Build(
            string itemPrefabName,
            int qualityLevel,
            float skillLevel);
    }

    private class TooltipSELine : TooltipEntry
    {
        private readonly string StatusEffectPrefabName;

        public TooltipSELine(string statusEffectPrefabName)
        {
            StatusEffectPrefabName = statusEffectPrefabName;
        }

        /// <summary>
        /// A missing effect returns "", so a def whose only entry is this line adds no header for
        /// its slot.
        /// </summary>
        public override string Build(
            string itemPrefabName,
            int qualityLevel,
            float skillLevel)
        {
            StatusEffect statusEffect = FindStatusEffect(StatusEffectPrefabName);

            if (statusEffect == null)
            {
                DLog(
                    "StatusEffect not found: " +
                    StatusEffectPrefabName +
                    " for item " +
                    itemPrefabName +
                    ".");

                return "";
            }

            string result = BuildVanillaStatusEffectTooltip(
                statusEffect,
                qualityLevel,
                skillLevel);

            if (string.IsNullOrEmpty(result))
            {
                DLog(
                    "Tooltip skipped for " +
                    itemPrefabName +
                    ": empty tooltip from " +
                    StatusEffectPrefabName +
                    ".");

                return "";
            }

            return result;
        }
    }

    private class TooltipTextLine : TooltipEntry
    {
        private readonly string TextKeyOrText;
        private readonly string Color;

        public TooltipTextLine(
            string textKeyOrText,
            string color = null)
        {
            TextKeyOrText = textKeyOrText;
            Color = color;
        }

        /// <summary>
        /// Ignores the item, quality and skill arguments. The output is the localized text, wrapped
        /// in Color when a color is set.
        /// </summary>
        public override string Build(
            string itemPrefabName,
            int qualityLevel,
            float skillLevel)
        {
            return Colorize(Localize(TextKeyOrText), Color);
        }
    }

    private class TooltipInlineLine : TooltipEntry
    {
        private readonly List<TooltipInlinePart> Parts;

        public TooltipInlineLine(params TooltipInlinePart[] parts)
        {
            Parts = new List<TooltipInlinePart>(parts);
        }

        /// <summary>
        /// Concatenates parts without separators and skips null parts. Example: "$heal_DO", ": "
        /// and "40" in orange give the localized key, then ": ", then
        /// "&lt;color=orange&gt;40&lt;/color&gt;" on one line.
        /// </summary>
        public override string Build(
            string itemPrefabName,
            int qualityLevel,
            float skillLevel)
        {
            StringBuilder sb = new StringBuilder();

            foreach (TooltipInlinePart part in Parts)
            {
                if (part == null)
                {
                    continue;
                }

                sb.Append(part.Build());
            }

            return sb.ToString();
        }
    }

    private class TooltipInlinePart
    {
        private readonly string TextKeyOrText;
        private readonly string Color;

        public TooltipInlinePart(
            string textKeyOrText,
            string color = null)
        {
            TextKeyOrText = textKeyOrText;
            Color = color;
        }

        /// <summary>
        /// Applies the same localize-then-colorize rule as TooltipTextLine to a single piece of a
        /// line.
        /// </summary>
        public string Build()
        {
            return Colorize(Localize(TextKeyOrText), Color);
        }
    }
}
