/*
 * Makes enemies ignore stealthed players by postfixing the EnemyAI targeting and line-of-sight
 * checks and rewriting their results after the game has computed them. Each patch asks
 * BabyStealthManager, which is keyed by client id, whether the player is hidden. A hit then
 * becomes false, becomes null, or is removed from the returned array.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using BabySpec.Avatar;
using BabySpec.Config;
using BabySpec.Networking;
using BabySpec.Stealth;

namespace BabySpec.Patches
{
    [HarmonyPatch(typeof(EnemyAI))]
    static class EnemyAIStealthPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("PlayerIsTargetable")]
        static void PlayerIsTargetablePostfix(PlayerControllerB playerScript, ref bool __result)
        {
            // Only a true result is checked, so the stealth lookup is skipped when the game has
            // already refused the target.
            if (__result && BabyStealthManager.IsUntargetable(playerScript))
            {
                __result = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("CheckLineOfSightForPlayer")]
        static void CheckLineOfSightForPlayerPostfix(ref PlayerControllerB __result)
        {
            if (__result != null && BabyStealthManager.IsInvisible(__result))
            {
                __result = null;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("CheckLineOfSightForClosestPlayer")]
        static void CheckLineOfSightForClosestPlayerPostfix(ref PlayerControllerB __result)
        {
            if (__result != null && BabyStealthManager.IsInvisible(__result))
            {
                __result = null;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("GetAllPlayersInLineOfSight")]
        static void GetAllPlayersInLineOfSightPostfix(ref PlayerControllerB[] __result)
        {
            if (__result == null || __result.Length == 0) return;

            // A first pass looks for any invisible player, so the usual case returns the game's
            // own array without allocating a new one.
            bool hasInvisible = false;
            for (int i = 0; i < __result.Length; i++)
            {
                if (BabyStealthManager.IsInvisible(__result[i]))
                {
                    hasInvisible = true;
                    break;
                }
            }

            if (!hasInvisible) return;

            List<PlayerControllerB> filtered = new List<PlayerControllerB>(__result.Length);
            for (int i = 0; i < __result.Length; i++)
            {
                // Null entries are dropped as well here, because IsInvisible reports false for
                // null and would otherwise let them through.
                if (__result[i] != null && !BabyStealthManager.IsInvisible(__result[i]))
                {
                    filtered.Add(__result[i]);
                }
            }

            // When every player is hidden, the result becomes null rather than a zero-length
            // array. For example, two sighted players who are both stealthed give null.
            __result = filtered.Count > 0 ? filtered.ToArray() : null;
        }
    }
}
