/*
 * Gives one whitelisted bow-type item a usable secondary draw attack for the local player by
 * replacing Player.PlayerAttackInput with a custom handler. The Harmony prefix hands control to
 * SSU_Util.HandleSlingshotAttackInput when a whitelisted bow is equipped. That handler calls the
 * game's private weapon-loading and bow-draw methods through reflection. For a secondary draw, it
 * briefly swaps the item's primary attack for its secondary attack and feeds the secondary button
 * state in as the attack-hold flag. SSU_State records, per player, that a secondary draw has
 * started, so the draw stays on the secondary attack until it finishes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// A shared BepInEx log source; only the patch's error path writes to it.
/// </summary>
internal static class SSU_Log
{
    private static readonly BepInEx.Logging.ManualLogSource _log =
        BepInEx.Logging.Logger.CreateLogSource("SlingshotSecondaryUnlock");

    public static void Info(string s) => _log.LogInfo(s);
    public static void Err(string s)  => _log.LogError(s);
}

internal static class SSU_Whitelist
{
    // Add more item names here if needed
    private static readonly string[] _names = { "BowFrostcallerIce_DO" };

    /// <summary>
    /// Filled once by the static constructor from _names, which gives lookups by name and by stable
    /// hash.
    /// </summary>
    internal static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
    internal static readonly HashSet<int>    NameHashes = new HashSet<int>();

    static SSU_Whitelist()
    {
        foreach (var n in _names)
        {
            Names.Add(n);
            NameHashes.Add(n.GetStableHashCode());
        }
    }

    public static bool Match(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return false;
        if (Names.Contains(prefabName)) return true;
        // A name that is not in the set can still match when its stable hash equals that of a
        // listed name.
        return NameHashes.Contains(prefabName.GetStableHashCode());
    }
}

internal static class SSU_State
{
    private static readonly Dictionary<int, bool> _secondaryDrawActive = new Dictionary<int, bool>();

    /// <summary>
    /// A null or destroyed player converts to false under Unity's object check, so all such players
    /// share key 0.
    /// </summary>
    private static int Key(Player p) => p ? p.GetInstanceID() : 0;

    public static bool IsSecondaryDrawActive(Player p)
        => _secondaryDrawActive.TryGetValue(Key(p), out var v) && v;

    public static void SetSecondaryDrawActive(Player p, bool active)
    {
        int k = Key(p);
        // Clearing removes the entry rather than storing false, so the dictionary only holds
        // players with an active secondary draw.
        if (active) _secondaryDrawActive[k] = true;
        else _secondaryDrawActive.Remove(k);
    }
}

internal static class SSU_Util
{
    private static readonly BindingFlags InstAll =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // cache for reflection
    private static readonly MethodInfo MI_UpdateWeaponLoading =
        typeof(Player).GetMethod("UpdateWeaponLoading", InstAll, null,
            new Type[] { typeof(ItemDrop.ItemData), typeof(float) }, null);

    private static readonly MethodInfo MI_UpdateAttackBowDraw =
        typeof(Player).GetMethod("UpdateAttackBowDraw", InstAll, null,
            new Type[] { typeof(ItemDrop.ItemData), typeof(float) }, null);

    private static readonly MethodInfo MI_InPlaceMode =
        typeof(Player).GetMethod("InPlaceMode", InstAll, null, Type.EmptyTypes, null);

    public static string GetPrefabName(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        // This returns the raw prefab object name and does not pass it through
        // Utils.GetPrefabName.
        if (item.m_dropPrefab != null) return item.m_dropPrefab.name;

        try
        {
            var odb = ObjectDB.instance;
            if (odb != null)
            {
                foreach (var prefab in odb.m_items)
                {
                    if (!prefab) continue;
                    var id = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (id == null) continue;
                    // The fallback matches by reference to the same shared-data object, not by
                    // name.
                    if (ReferenceEquals(id, item.m_shared)) return prefab.name;
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Walks up the base types because Type.GetField does not return private fields declared on a
    /// base class.
    /// </summary>
    private static FieldInfo FindField(Type t, string name)
    {
        while (t != null)
        {
            var fi = t.GetField(name, InstAll);
            if (fi != null) return fi;
            t = t.BaseType;
        }
        return null;
    }

    /// <summary>
    /// Returns default(T) for a null object, a missing field, or a value that Convert.ChangeType
    /// cannot turn into T.
    /// </summary>
    public static T GetField<T>(object obj, string name)
    {
        if (obj == null) return default;
        var fi = FindField(obj.GetType(), name);
        if (fi == null) return default;

        var v = fi.GetValue(obj);
        if (v is T tv) return tv;
        try { return (T)Convert.ChangeType(v, typeof(T)); }
        catch { return default; }
    }

    public static void SetField(object obj, string name, object value)
    {
        if (obj == null) return;
        var fi = FindField(obj.GetType(), name);
        if (fi == null) return;
        fi.SetValue(obj, value);
    }

    private static bool CallBoolNoArgs(object obj, MethodInfo mi)
    {
        if (obj == null || mi == null) return false;
        // A null method, a failed invoke, or a non-bool result all read as false.
        try { return mi.Invoke(obj, Array.Empty<object>()) is bool b && b; }
        catch { return false; }
    }

    public static bool InPlaceMode(Player p) => CallBoolNoArgs(p, MI_InPlaceMode);

    public static void CallUpdateWeaponLoading(Player p, ItemDrop.ItemData weapon, float dt)
    {
        if (p == null || MI_UpdateWeaponLoading == null) return;
        // Rethrows the inner exception so callers see the game method's own error instead of the
        // reflection wrapper.
        try { MI_UpdateWeaponLoading.Invoke(p, new object[] { weapon, dt }); } catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
    }

    public static void CallUpdateAttackBowDraw(Player p, ItemDrop.ItemData weapon, float dt)
    {
        if (p == null || MI_UpdateAttackBowDraw == null) return;
        try { MI_UpdateAttackBowDraw.Invoke(p, new object[] { weapon, dt }); } catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
    }

    /// <summary>
    /// Aborts the current looping attack once the button that started it (secondary or primary,
    /// according to m_currentAttackIsSecondary) is no longer held.
    /// </summary>
    public static void HandleLoopingAbort(Player p)
    {
        var curAtk = GetField<object>(p, "m_currentAttack");
        if (curAtk == null) return;
        if (!GetField<bool>(curAtk, "m_loopingAttack")) return;

        var isSecondary = GetField<bool>(p, "m_currentAttackIsSecondary");
        var attackHold  = GetField<bool>(p, "m_attackHold");
        var secHold     = GetField<bool>(p, "m_secondaryAttackHold");
        bool keep = isSecondary ? secHold : attackHold;
        if (keep) return;

        var abort = curAtk.GetType().GetMethod("Abort", InstAll, null, Type.EmptyTypes, null);
        if (abort == null) return;

        try { abort.Invoke(curAtk, Array.Empty<object>()); } catch { }
    }

    /// <summary>
    /// Runs in place of the vanilla attack input each frame. It returns early for non-bow items,
    /// items without bow draw, items not on the whitelist, or while the player is in placement
    /// mode.
    /// </summary>
    public static void HandleSlingshotAttackInput(Player p, float dt)
    {
        if (p == null) return;

        var weapon = p.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared == null) return;
        if (weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return;
        if (!weapon.m_shared.m_attack.m_bowDraw) return;

        var prefab = GetPrefabName(weapon);
        if (!SSU_Whitelist.Match(prefab)) return;

        if (InPlaceMode(p)) return;

        // let the engine handle loading/arrow
        CallUpdateWeaponLoading(p, weapon, dt);

        bool secHold = GetField<bool>(p, "m_secondaryAttackHold");
        bool attHold = GetField<bool>(p, "m_attackHold");
        bool hasSecondaryAttack = weapon.m_shared.m_secondaryAttack != null;

        bool secDrawActive = SSU_State.IsSecondaryDrawActive(p);
        bool wantSecondaryThisFrame = false;

        if (!secDrawActive)
        {
            // A secondary draw only starts when the secondary button is held alone, and a primary
            // press at the same moment keeps the primary draw.
            wantSecondaryThisFrame = hasSecondaryAttack && secHold && !attHold;
            if (wantSecondaryThisFrame)
                SSU_State.SetSecondaryDrawActive(p, true);
        }
        else
        {
            // Once latched, the secondary draw goes on even if the primary button is pressed,
            // until the release check below clears it.
            wantSecondaryThisFrame = true; // latched secondary draw
        }

        if (wantSecondaryThisFrame)
        {
            var shared = weapon.m_shared;

            var orig = shared.m_attack;
            var sec  = shared.m_secondaryAttack;
            if (sec == null)
            {
                CallUpdateAttackBowDraw(p, weapon, dt);
            }
            else
            {
                bool prevAttackHold = GetField<bool>(p, "m_attackHold");
                try
                {
                    // The engine's bow-draw method reads shared.m_attack and m_attackHold, so both
                    // are swapped to make it draw the secondary attack under the secondary button.
                    shared.m_attack = sec;
                    SetField(p, "m_attackHold", secHold);
                    CallUpdateAttackBowDraw(p, weapon, dt);
                }
                finally
                {
                    // Restored in finally so the item's primary attack and the hold flag come back
                    // even if the draw call throws.
                    shared.m_attack = orig;
                    SetField(p, "m_attackHold", prevAttackHold);
                }

                float drawTimeNow = GetField<float>(p, "m_attackDrawTime");
                // The latch is only released after the secondary button is let go and the draw
                // time has fallen to zero or below.
                if (!secHold && drawTimeNow <= 0f)
                    SSU_State.SetSecondaryDrawActive(p, false);
            }
        }
        else
        {
            CallUpdateAttackBowDraw(p, weapon, dt);
        }

        // abort a looping attack once its button is released
        HandleLoopingAbort(p);
    }
}

[HarmonyPatch(typeof(Player), "PlayerAttackInput")]
internal static class SSU_PlayerAttackInput_Patch
{
    static bool Prefix(Player __instance, float dt)
    {
        try
        {
            // Only the local player's input is taken over; other Player instances run vanilla
            // code.
            if (__instance != Player.m_localPlayer) return true;

            var weapon = __instance.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return true;
            if (weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return true;

            var prefab = SSU_Util.GetPrefabName(weapon);
            if (!SSU_Whitelist.Match(prefab)) return true;

            SSU_Util.HandleSlingshotAttackInput(__instance, dt);
            // Returning false skips vanilla PlayerAttackInput completely for whitelisted bows, so
            // the handler above is their only attack-input path.
            return false;
        }
        catch (Exception ex)
        {
            SSU_Log.Err($"SlingshotSecondaryUnlock.PlayerAttackInput error: {ex.GetType().Name}: {ex.Message}");
            // After logging, returning true lets vanilla input handling run for this frame
            // instead.
            return true;
        }
    }
}
