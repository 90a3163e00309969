/*
 * On each physics step of the locally owned player, this updates grounded and airborne tracking
 * before enforcing any dash lock, so a landing clears the lock first.
 */
using HarmonyLib;

namespace Magic_Supremacy
{
    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    public static class AirMobilitySystem_Player_FixedUpdate_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                return;

            AirMobilitySystem.UpdateGroundedState(__instance);
            AirMobilitySystem.UpdateDashLock(__instance);
        }
    }
}
