using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Magic_Supremacy;

/// <summary>
/// Harmony patch that applies projectile-based life steal to the player
/// when a registered projectile hits a valid enemy target.
///
/// Configuration:
/// - PERCENT : Heal = projectile damage * multiplier
/// - FLAT    : Heal = fixed amount (per hit)
///
/// Notes:
/// - Friendly-fire safe (BaseAI.IsEnemy check)
/// - Does not affect AOE logic (only direct hit colliders)
/// - Uses per-projectile last hit damage when possible (fallback safe)
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
public static class ProjectileLifeSteal
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ProjectileLifeSteal");
    private const bool DEBUG = false;

    private enum LifeStealType
    {
        Percent,
        Flat
    }

    private class LifeStealEntry
    {
        public LifeStealType Type;
        public float Value;

        public LifeStealEntry(LifeStealType type, float value)
        {
            Type = type;
            Value = value;
        }
    }

    /// <summary>
    /// Keys are prefab names without any clone suffix, and matching ignores case.
    /// </summary>
    private static readonly Dictionary<string, LifeStealEntry> LifeStealMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Flat: Heal fixed amount per hit
            { "projectile_bloodcaller_staff_shotgun_DO", new LifeStealEntry(LifeStealType.Flat, 1.5f) }
        };

    [HarmonyPrefix]
    private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        try
        {
            // Hits on water and hits without a collider never heal.
            if (collider == null || water)
                return;

            // A null projectile gives an empty name, which is not in the map.
            var projName = SafePrefabName(__instance?.gameObject);
            if (!LifeStealMap.TryGetValue(projName, out var stealEntry))
                return;

            // With no m_owner, the local player is both the one healed and the side used for the
            // enemy check.
            var owner = __instance.m_owner ?? Player.m_localPlayer;
            if (owner == null)
                return;

            // Prefer hitting the Character root (more reliable than relying on Collider.attachedRigidbody)
            var target = collider.GetComponentInParent<Character>();
            if (target == null || target == owner)
                return;

            // Only hostile targets trigger the heal, so tamed or friendly creatures give nothing.
            if (!BaseAI.IsEnemy(owner, target))
                return;

            // Damage fallback: if we can read per-hit last damage, use it; otherwise use earliest projectile damage.
            var projectileDamage = GetProjectileDamage(__instance);
            // Used only by Percent entries. Example: a multiplier of 0.2 on the fallback of 10
            // heals 2; Flat entries ignore damage.
            if (projectileDamage <= 0f)
                projectileDamage = 10f;

            var healProjectile = 0f;

            switch (stealEntry.Type)
            {
                case LifeStealType.Percent:
                    healProjectile = projectileDamage * stealEntry.Value;
                    break;

                case LifeStealType.Flat:
                    healProjectile = stealEntry.Value;
                    break;
            }

            if (healProjectile > 0f)
            {
                owner.Heal(healProjectile, true);
            }
        }
        catch (Exception ex)
        {
            // Errors are swallowed even when not logged, and OnHit still runs after this prefix.
            if (DEBUG)
            {
                Log.LogError(ex);
            }
        }
    }

    private static float GetProjectileDamage(Projectile proj)
    {
        // Prefer per-hit cached damage if available
        try
        {
            // Fields are read by name through Traverse, so a renamed field lands in the catch and
            // falls through to m_damage.
            var last = Traverse.Create(proj).Field<HitData>("m_lastHit").Value;
            if (last != null)
                return last.GetTotalDamage();
        }
        catch
        {
            // ignored
        }

        try
        {
            var start = Traverse.Create(proj).Field<HitData.DamageTypes>("m_damage").Value;
            return start.GetTotalDamage();
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// The implicit bool check also catches destroyed Unity objects. In the fallback,
    /// "projectile_x(Clone)" becomes "projectile_x", while a name that starts with "(" is returned
    /// whole.
    /// </summary>
    private static string SafePrefabName(GameObject go)
    {
        if (!go)
            return string.Empty;

        try
        {
            return Utils.GetPrefabName(go);
        }
        catch
        {
            var n = go.name;
            var p = n.IndexOf('(');
            return p > 0 ? n.Substring(0, p) : n;
        }
    }
}
