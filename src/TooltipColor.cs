/*
 * Colors the description part of selected status-effect tooltips. A Harmony postfix on
 * SE_Stats.GetTooltipString maps the effect to its prefab name and looks up a color in
 * StatusEffectTextColorDefs. It then wraps the leading m_tooltip text of the result in a color tag
 * and leaves the rest of the tooltip as it is. Effects not in the list, and tooltips that do not
 * begin with their description, are returned unchanged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

public static class TooltipColor
{
    /// <summary>
    /// Each effect listed here gets its description tinted with the given color. Lookup takes the
    /// first entry with a matching prefab name.
    /// </summary>
    private static readonly List<StatusEffectTextColorDef> StatusEffectTextColorDefs =
        new List<StatusEffectTextColorDef>
        {
            new StatusEffectTextColorDef("SE_MushroomcallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_TotemcallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_DeathcallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_FrostcallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_FirecallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_StonecallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_WindcallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_LightcallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_StormcallerArmor_DO", "#f0bdff"),
            new StatusEffectTextColorDef("SE_BloodcallerArmor_DO", "#f0bdff")
        };

    private class StatusEffectTextColorDef
    {
        public readonly string StatusEffectPrefabName;
        public readonly string TooltipColor;

        public StatusEffectTextColorDef(
            string statusEffectPrefabName,
            string tooltipColor)
        {
            StatusEffectPrefabName = statusEffectPrefabName;
            TooltipColor = tooltipColor;
        }
    }

    [HarmonyPatch(typeof(SE_Stats), "GetTooltipString")]
    private static class SE_Stats_GetTooltipString_TooltipColorPatch
    {
        private static void Postfix(SE_Stats __instance, ref string __result)
        {
            try
            {
                if (__instance == null || string.IsNullOrEmpty(__result))
                {
                    return;
                }

                // Utils.GetPrefabName is applied to the instance name, so the lookup uses the
                // normalized prefab name rather than the raw object name.
                StatusEffectTextColorDef colorDef =
                    GetStatusEffectTextColorDef(Utils.GetPrefabName(__instance.name));

                if (colorDef == null || string.IsNullOrEmpty(colorDef.TooltipColor))
                {
                    return;
                }

                ApplyTooltipDescriptionColor(
                    __instance,
                    colorDef.TooltipColor,
                    ref __result);
            }
            catch (Exception ex)
            {
                // Exceptions are logged as errors and swallowed, so the game's tooltip string is
                // kept.
                Debug.LogError("[TooltipColor] ERROR: " + ex);
            }
        }
    }

    /// <summary>
    /// Only a description at the very start is colored: one followed by a blank line, one followed
    /// by a single newline, or one that is the whole text. Substring keeps everything after it,
    /// newlines included. Example: m_tooltip "D" and result "D\n\nstats" become
    /// "&lt;color=#f0bdff&gt;D&lt;/color&gt;\n\nstats".
    /// </summary>
    static void ApplyTooltipDescriptionColor(
        SE_Stats se,
        string color,
        ref string result)
    {
        if (se == null || string.IsNullOrEmpty(color))
        {
            return;
        }

        string description = se.m_tooltip;

        if (string.IsNullOrEmpty(description))
        {
            return;
        }

        if (result.StartsWith(description + "\n\n"))
        {
            result =
                Colorize(description, color) +
                result.Substring(description.Length);
        }
        else if (result.StartsWith(description + "\n"))
        {
            result =
                Colorize(description, color) +
                result.Substring(description.Length);
        }
        else if (result == description)
        {
            result = Colorize(description, color);
        }
    }

    /// <summary>
    /// Linear, case-sensitive search that returns the first matching def. Returns null for an empty
    /// name or when nothing matches.
    /// </summary>
    static StatusEffectTextColorDef GetStatusEffectTextColorDef(string sePrefabName)
    {
        if (string.IsNullOrEmpty(sePrefabName))
        {
            return null;
        }

        foreach (StatusEffectTextColorDef def in StatusEffectTextColorDefs)
        {
            if (def != null && def.StatusEffectPrefabName == sePrefabName)
            {
                return def;
            }
        }

        return null;
    }

    /// <summary>
    /// Empty text gives "", and an empty color returns the text without a tag.
    /// </summary>
    static string Colorize(string text, string color)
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
}
