/*
 * Reverses the launch direction of selected area-of-effect hits. A Harmony transpiler rewrites
 * Aoe.OnHit so that its first DirTo(Vector3, Vector3) call goes to GetLaunchDirection instead,
 * with the Aoe instance added as a third argument. That method returns the usual from-to-target
 * direction unless the Aoe launches characters and its prefab name is listed in OutwardLaunchAoes,
 * in which case it returns the opposite vector.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Magic_Supremacy
{
    public static class AoeOutwardLaunchPatch
    {
        private static void Log(string msg)
        {
        }   

        // Only these AoE prefabs launch characters outward, away from the AoE centre.
        private static readonly HashSet<string> OutwardLaunchAoes =
        [
            "aoe_totemcaller_shield_break_DO"
        ];

        // Detects the exact call pattern Aoe.OnHit uses:
        //   Vector3.DirTo(self.transform.position, hit.gameObject.transform.position)
        private static bool IsDirToCall(CodeInstruction instruction)
        {
            if (instruction.opcode != OpCodes.Call &&
                instruction.opcode != OpCodes.Callvirt)
                return false;

            MethodInfo? method = instruction.operand as MethodInfo;
            if (method == null) return false;
            if (method.Name != "DirTo") return false;
            if (method.ReturnType != typeof(Vector3)) return false;

            // Together with the name and return-type checks, this limits the match to
            // DirTo(Vector3, Vector3), so a same-named method with other parameters is left
            // untouched.
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 2 &&
                   parameters[0].ParameterType == typeof(Vector3) &&
                   parameters[1].ParameterType == typeof(Vector3);
        }

        // Target before: DirTo(from, to)
        // Target after:  AoeOutwardLaunchPatch.GetLaunchDirection(from, to, this)
        private static Vector3 GetLaunchDirection(Vector3 from, Vector3 to, Aoe aoe)
        {
            // This is computed first so that every early return below hands back the unmodified
            // direction.
            Vector3 normalDir = (to - from).normalized;

            if (aoe == null)
                return normalDir;

            if (!aoe.m_launchCharacters)
                return normalDir;

            // The instance name is reduced to a prefab name so it can be compared with the entries
            // in OutwardLaunchAoes.
            string prefabName = Utils.GetPrefabName(aoe.name);

            if (!OutwardLaunchAoes.Contains(prefabName))
                return normalDir;

            // Swapping the operands flips the vector. With from (0,0,0) and to (3,0,4), the normal
            // result is (0.6,0,0.8) and this returns (-0.6,0,-0.8).
            Vector3 invertedDir = (from - to).normalized;

            Log($"Inverted launch direction for {prefabName}");

            return invertedDir;
        }

        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static class Aoe_OnHit_OutwardLaunchPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo replacementMethod = AccessTools.Method(
                    typeof(AoeOutwardLaunchPatch),
                    nameof(GetLaunchDirection)
                )!;

                // Only the first matching DirTo call in OnHit is rewritten; any later ones pass
                // through unchanged.
                bool patched = false;

                foreach (CodeInstruction instruction in instructions)
                {
                    if (!patched && IsDirToCall(instruction))
                    {
                        // Original stack before call:
                        // [from], [to]
                        //
                        // New stack:
                        // [from], [to], [this]

                        yield return new CodeInstruction(OpCodes.Ldarg_0); // self
                        // The static replacement pops from, to and the Aoe, then pushes a Vector3,
                        // so the stack afterwards looks the same as after DirTo and the following
                        // instructions need no change.
                        yield return new CodeInstruction(OpCodes.Call, replacementMethod);

                        patched = true;

                        Log("Patched Aoe.OnHit launch direction.");
                        // The original call instruction is not yielded, because the replacement
                        // call takes its place.
                        continue;
                    }

                    yield return instruction;
                }

                if (!patched)
                {
                    Log("WARNING: Could not find DirTo call inside Aoe.OnHit.");
                }
            }
        }

        private static class DevLog
        {
            public const bool Enabled = false;
        }
    }
}
