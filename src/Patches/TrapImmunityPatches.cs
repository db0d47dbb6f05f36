/*
 * Stops level hazards from treating spectator avatars as players, and gives some of them an
 * avatar-specific effect instead. Trigger prefixes spot an avatar by a BabySpecAvatar on the
 * collider or its parents, then return false to skip the game's handler. Mines, out-of-bounds
 * triggers and kill triggers then damage the avatar by their own rules, while turrets drop
 * invisible targets. Mine blasts are applied on the server, whereas trigger hits are requested
 * through an RPC by the client controlling the avatar.
 */
using HarmonyLib;
using UnityEngine;
using BabySpec.Networking;
using BabySpec.Avatar;
using GameNetcodeStuff;
using Unity.Netcode;
using BabySpec.Stealth;
using BabySpec.Config;

namespace BabySpec.Patches
{
    [HarmonyPatch]
    static class TrapImmunityPatches
    {
        [HarmonyPatch(typeof(Landmine), "OnTriggerEnter")]
        [HarmonyPrefix]
        static bool LandmineOnTriggerEnterPrefix(Collider other)
        {
            // GetComponentInParent also checks the collider's own object. Both Enter and Exit are
            // skipped for avatars, so the mine's trigger code never sees them in either direction.
            if (other != null && other.GetComponentInParent<BabySpecAvatar>() != null)
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Landmine), "OnTriggerExit")]
        [HarmonyPrefix]
        static bool LandmineOnTriggerExitPrefix(Collider other)
        {
            if (other != null && other.GetComponentInParent<BabySpecAvatar>() != null)
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(SpikeRoofTrap), "OnTriggerStay")]
        [HarmonyPrefix]
        static bool SpikeRoofTrapOnTriggerStayPrefix(Collider other)
        {
            // The spike trap's stay check is skipped entirely for any collider that belongs to an
            // avatar.
            if (other != null && other.GetComponentInParent<BabySpecAvatar>() != null)
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Turret), "CheckForPlayersInLineOfSight")]
        [HarmonyPostfix]
        static void TurretCheckForPlayersPostfix(ref PlayerControllerB __result)
        {
            // Only an invisible player is cleared from the turret's result. A visible one is still
            // targeted as usual.
            if (__result != null && BabyStealthManager.IsInvisible(__result))
            {
                __result = null;
            }
        }

        [HarmonyPatch(typeof(Landmine), "SpawnExplosion")]
        [HarmonyPostfix]
        static void LandmineSpawnExplosionPostfix(Vector3 explosionPosition, float killRange, float damageRange, int nonLethalDamage)
        {
            // This runs only on the server, after the game's own explosion, and needs the mod's
            // network manager to list avatars.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            if (BabySpecNetworkManager.Instance == null) return;

            // Without StartOfRound the mask is -1, so the line test checks against every layer.
            int hitMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            var avatars = BabySpecNetworkManager.Instance.GetAllAvatars();
            foreach (var avatar in avatars)
            {
                if (avatar == null || !avatar.IsActiveAvatar || avatar.IsStunnedDead) continue;

                // The blast is aimed at a point 0.3 units above the avatar's origin, both for the
                // distance check and the line test.
                Vector3 targetPos = avatar.transform.position + Vector3.up * 0.3f;
                float dist = Vector3.Distance(explosionPosition, targetPos);

                // Skip anything beyond the damage radius and anything with level geometry
                // between it and the mine.
                if (dist > damageRange) continue;
                if (Physics.Linecast(explosionPosition, targetPos, hitMask, QueryTriggerInteraction.Ignore)) continue;

                // Example: with killRange 5 and damageRange 6, an avatar 3 units away takes
                // max(MaxHealth, 100), so at least 100. At 5.5 units it takes max(10,
                // nonLethalDamage): 50 when nonLethalDamage is 50, and still 10 when it is 0.
                int dmg = dist <= killRange ? Mathf.Max(BabySpecConfig.MaxHealth, 100) : Mathf.Max(10, nonLethalDamage);
                // The push direction points from the mine to the avatar's aim point.
                Vector3 forceDir = (targetPos - explosionPosition).normalized;
                avatar.ApplyDamageOnServer(dmg, forceDir, true, false);
            }
        }

        [HarmonyPatch(typeof(OutOfBoundsTrigger), "OnTriggerEnter")]
        [HarmonyPrefix]
        static bool OutOfBoundsTriggerPrefix(OutOfBoundsTrigger __instance, Collider other)
        {
            if (other == null) return true;
            BabySpecAvatar avatarComp = other.GetComponentInParent<BabySpecAvatar>();
            if (avatarComp != null)
            {
                // A disabled trigger and disableWhenRoundStarts triggers outside the ship phase
                // must not kill an avatar passing through them.
                if (__instance == null || !__instance.enabled) return false;
                if (__instance.disableWhenRoundStarts)
                {
                    if (StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase) return false;
                }

                // Avatars outside the facility are never hurt by out-of-bounds triggers; only
                // those inside the facility are.
                if (!avatarComp.IsInsideFactory) return false;

                // Only the client that controls the active, living avatar sends the damage
                // request. Other clients seeing the same contact just swallow the trigger.
                if (avatarComp.IsLocalControlledAvatar() && avatarComp.IsActiveAvatar && !avatarComp.IsStunnedDead)
                {
                    Plugin.Log.LogInfo($"BabySpec triggered active OutOfBoundsTrigger '{__instance.name}' inside factory.");
                    avatarComp.RequestDamageServerRpc(9999, Vector3.zero, true, true);
                }
                // Every avatar case returns false, so the game's out-of-bounds handling never runs
                // for an avatar.
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(KillLocalPlayer), "OnTriggerEnter")]
        [HarmonyPrefix]
        static bool KillLocalPlayerOnTriggerEnterPrefix(KillLocalPlayer __instance, Collider other)
        {
            if (other == null) return true;
            BabySpecAvatar avatarComp = other.GetComponentInParent<BabySpecAvatar>();
            if (avatarComp != null)
            {
                // A disabled trigger, one gated behind a non-interactable / non-touch-trigger
                // InteractTrigger, or one configured not to kill inside the ship must not kill a passing avatar.
                if (__instance == null || !__instance.enabled) return false;
                var interactTrigger = __instance.GetComponent<InteractTrigger>();
                if (interactTrigger != null)
                {
                    // A kill trigger that has an InteractTrigger attached only counts when that
                    // component is enabled, interactable and set as a touch trigger.
                    if (!interactTrigger.enabled || !interactTrigger.interactable || !interactTrigger.touchTrigger) return false;
                }
                if (__instance.disallowKillingInShip && !avatarComp.IsInsideFactory)
                {
                    // With disallowKillingInShip set, an avatar inside the ship's inner room
                    // bounds is spared; one inside the facility is not in the ship.
                    if (StartOfRound.Instance != null && StartOfRound.Instance.shipInnerRoomBounds != null)
                    {
                        if (StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(avatarComp.transform.position)) return false;
                    }
                }

                if (avatarComp.IsLocalControlledAvatar() && avatarComp.IsActiveAvatar && !avatarComp.IsStunnedDead)
                {
                    // Triggers marked justDamage request 25 damage, and all others request 9999.
                    int dmg = __instance.justDamage ? 25 : 9999;
                    Plugin.Log.LogInfo($"BabySpec triggered active KillLocalPlayer '{__instance.name}' (dmg={dmg}).");
                    avatarComp.RequestDamageServerRpc(dmg, Vector3.zero, true, true);
                }
                return false;
            }
            return true;
        }
    }
}
