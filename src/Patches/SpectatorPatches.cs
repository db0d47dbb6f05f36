/*
 * Keeps the game's spectator flow and the mod's baby spectator mode in step. A KillPlayer prefix
 * records where the local player died, and SwitchCamera decides when the camera controller enters
 * or leaves spectator mode. While baby mode is active, other patches force the spectate camera
 * override, switch off night-vision lights, and let only the game-over camera change through. The
 * room-culling component is retargeted to the spectate camera or avatar through reflection on its
 * private fields, and its tile cache is reset or rebuilt when that target changes. Inside lighting
 * follows whether the avatar is in the facility.
 */
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using BabySpec.Avatar;
using BabySpec.Compat;
using BabySpec.Networking;
using Unity.Netcode;

namespace BabySpec.Patches
{
    [HarmonyPatch]
    static class SpectatorPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        [HarmonyPrefix]
        static void KillPlayerPrefix(PlayerControllerB __instance)
        {
            // As a prefix this runs before death is applied. The isPlayerDead check therefore
            // skips repeat kills of an already dead player, and only the local player's death is
            // recorded. The controller is created first in case it does not exist yet.
            if (__instance == GameNetworkManager.Instance?.localPlayerController && !__instance.isPlayerDead)
            {
                BabySpecCameraController.EnsureCreated();
                BabySpecCameraController.Instance?.RecordLocalDeath(
                    __instance.transform.position,
                    __instance.isInsideFactory);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPrefix]
        static void PlayerLateUpdatePrefix(PlayerControllerB __instance)
        {
            if (BabySpecCameraController.Instance == null || !BabySpecCameraController.Instance.IsBabyModeActive) return;
            
            if (__instance == GameNetworkManager.Instance?.localPlayerController && __instance.playersManager != null)
            {
                // This is set again on every frame before the local player's LateUpdate runs, but
                // only while baby mode is active.
                __instance.playersManager.overrideSpectateCamera = true;
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "SetNightVisionEnabled")]
        [HarmonyPostfix]
        static void SetNightVisionEnabledPostfix(PlayerControllerB __instance)
        {
            if (BabySpecCameraController.Instance != null && BabySpecCameraController.Instance.IsBabyModeActive)
            {
                if (__instance != null && __instance.nightVision != null)
                {
                    // As a postfix, this turns off whatever SetNightVisionEnabled just turned on,
                    // for as long as baby mode lasts.
                    __instance.nightVision.enabled = false;
                }
            }
        }

        [HarmonyPatch(typeof(ManualCameraRenderer), "LateUpdate")]
        [HarmonyPostfix]
        static void ManualCameraRendererLateUpdatePostfix(ManualCameraRenderer __instance)
        {
            if (BabySpecCameraController.Instance == null || !BabySpecCameraController.Instance.IsBabyModeActive) return;
            
            if (__instance != null && __instance.targetedPlayer != null)
            {
                // The radar night-vision lights are switched off on both the targeted living
                // player and their dead body, each only when present.
                if (__instance.targetedPlayer.nightVisionRadar != null)
                    __instance.targetedPlayer.nightVisionRadar.enabled = false;
                
                if (__instance.targetedPlayer.deadBody != null && __instance.targetedPlayer.deadBody.nightVisionRadar != null)
                    __instance.targetedPlayer.deadBody.nightVisionRadar.enabled = false;
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "SetSpectateCameraToGameOverMode")]
        [HarmonyPrefix]
        static bool SetSpectateCameraToGameOverModePrefix(bool enableGameOver)
        {
            if (BabySpecCameraController.Instance == null || !BabySpecCameraController.Instance.IsBabyModeActive) return true;
            
            // A Harmony prefix returning true lets the original run, and false skips it. A
            // game-over request first exits baby mode and then proceeds. Every other call is
            // suppressed while baby mode is on.
            if (enableGameOver)
            {
                BabySpecCameraController.Instance.ExitBabyMode(false, true);
                return true;
            }
            
            return false;
        }

        [HarmonyPatch(typeof(StartOfRound), "SwitchCamera")]
        [HarmonyPostfix]
        static void SwitchCameraPostfix(StartOfRound __instance, Camera newCamera)
        {
            if (BabySpecCameraController.Instance == null) return;
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            
            // Entering needs both the spectate camera and a dead local player. Switching to the
            // spectate camera while alive changes nothing, and any other camera leaves spectator
            // mode.
            if (newCamera == __instance.spectateCamera && localPlayer != null && localPlayer.isPlayerDead)
            {
                BabySpecCameraController.Instance.OnEnterSpectatorMode();
            }
            else if (newCamera != __instance.spectateCamera)
            {
                BabySpecCameraController.Instance.OnLeaveSpectatorMode();
            }
        }

        /// <summary>
        /// Reflection handles are resolved once, when the type initializes. AccessTools yields null
        /// for a member it cannot find, so every use below goes through a null-conditional call.
        /// </summary>
        private static readonly FieldInfo CullingCurrentTileField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "currentTile");
        private static readonly FieldInfo CullingDirtyField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "dirty");
        private static readonly FieldInfo CullingAllTilesField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "allTiles");
        private static readonly FieldInfo CullingVisibleTilesField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "visibleTiles");
        private static readonly FieldInfo CullingOldVisibleTilesField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "oldVisibleTiles");
        private static readonly MethodInfo CullingRefreshVisibilityMethod =
            AccessTools.Method(typeof(AdjacentRoomCullingModified), "RefreshVisibility");
        /// <summary>
        /// Looked up from the type of the first non-null tile that FindNearestDungeonTile sees,
        /// then reused for every later tile.
        /// </summary>
        private static PropertyInfo _tileBoundsProperty;
        /// <summary>
        /// Set by RequestCullingRefresh and consumed by the next prefix that runs with an active
        /// avatar. Leaving baby mode also clears it.
        /// </summary>
        private static bool _forceRefreshCulling;
        /// <summary>
        /// True while this patch has installed its own TargetOverride. It lets the prefix release
        /// the override exactly once after baby mode ends, and never clear a target it did not set.
        /// </summary>
        private static bool _ownsCullingTarget;

        public static void RequestCullingRefresh()
        {
            _forceRefreshCulling = true;
        }

        /// <summary>
        /// Empties both visible-tile lists, forgets the current tile and marks the component dirty,
        /// so its next update starts from nothing.
        /// </summary>
        private static void ResetCullingCache(AdjacentRoomCullingModified culling)
        {
            (CullingVisibleTilesField?.GetValue(culling) as IList)?.Clear();
            (CullingOldVisibleTilesField?.GetValue(culling) as IList)?.Clear();
            CullingCurrentTileField?.SetValue(culling, null);
            CullingDirtyField?.SetValue(culling, true);
        }

        [HarmonyPatch(typeof(AdjacentRoomCullingModified), "LateUpdate")]
        [HarmonyPrefix]
        static void AdjacentRoomCullingLateUpdatePrefix(AdjacentRoomCullingModified __instance)
        {
            if (BabySpecCameraController.Instance != null && BabySpecCameraController.Instance.IsBabyModeActive)
            {
                var localAvatar = BabySpecCameraController.Instance.LocalAvatar;
                if (localAvatar != null && localAvatar.IsActiveAvatar)
                {
                    // Use the spectate camera as the culling target when it exists, otherwise the avatar itself.
                    var cullingTarget = StartOfRound.Instance != null && StartOfRound.Instance.spectateCamera != null
                        ? StartOfRound.Instance.spectateCamera.transform
                        : localAvatar.transform;
                    // This is also true on the first frame after taking ownership, even when the
                    // transform matches, so the cache is always reset once when the override
                    // begins.
                    bool targetChanged = __instance.TargetOverride != cullingTarget || !_ownsCullingTarget;
                    __instance.TargetOverride = cullingTarget;
                    _ownsCullingTarget = true;
                    if (_forceRefreshCulling || targetChanged)
                    {
                        _forceRefreshCulling = false;
                        ResetCullingCache(__instance);
                    }
                }
            }
            else if (_ownsCullingTarget)
            {
                // Leaving baby mode releases the override a single time. It clears the override
                // and the cache so culling is rebuilt for the normal camera.
                _ownsCullingTarget = false;
                __instance.TargetOverride = null;
                ResetCullingCache(__instance);
                _forceRefreshCulling = false;
            }
        }

        [HarmonyPatch(typeof(AdjacentRoomCullingModified), "LateUpdate")]
        [HarmonyPostfix]
        static void AdjacentRoomCullingLateUpdatePostfix(AdjacentRoomCullingModified __instance)
        {
            // When the spectate avatar is standing inside the facility and no current tile is known,
            // recover the nearest tile and recompute visibility.
            if (__instance == null || !__instance.Ready) return;
            if (BabySpecCameraController.Instance == null || !BabySpecCameraController.Instance.IsBabyModeActive) return;

            var localAvatar = BabySpecCameraController.Instance.LocalAvatar;
            if (localAvatar == null || !localAvatar.IsActiveAvatar || !localAvatar.IsInsideFactory) return;

            // Recovery only happens when currentTile is null, for example right after
            // ResetCullingCache. A known tile is left to the component's own update.
            if (CullingCurrentTileField?.GetValue(__instance) != null) return;

            // The probe point is lifted half a unit above the avatar's origin, so it lies inside a
            // tile's volume rather than on its floor.
            object tile = FindNearestDungeonTile(__instance, localAvatar.transform.position + Vector3.up * 0.5f);
            if (tile != null)
            {
                (CullingVisibleTilesField?.GetValue(__instance) as IList)?.Clear();
                (CullingOldVisibleTilesField?.GetValue(__instance) as IList)?.Clear();
                // The order is: clear the lists, set the tile, recompute visibility, then clear
                // dirty. This leaves the component marked as up to date with the visibility just
                // computed.
                CullingCurrentTileField?.SetValue(__instance, tile);
                CullingRefreshVisibilityMethod?.Invoke(__instance, null);
                CullingDirtyField?.SetValue(__instance, false);
            }
        }

        /// <summary>
        /// Linear scan over allTiles. When tiles expose Bounds, the distance is Bounds.SqrDistance,
        /// which is zero anywhere inside the box. Otherwise it is the squared distance to the tile
        /// component's position, and tiles with neither are skipped. Example: a point inside one
        /// tile's bounds gives 0, which is at most 0.0001, so the scan stops there and returns that
        /// tile.
        /// </summary>
        private static object FindNearestDungeonTile(AdjacentRoomCullingModified culling, Vector3 worldPos)
        {
            if (culling == null || CullingAllTilesField == null) return null;
            try
            {
                if (!(CullingAllTilesField.GetValue(culling) is IEnumerable all)) return null;
                object best = null;
                float bestSqr = float.MaxValue;
                foreach (object tile in all)
                {
                    if (tile == null) continue;
                    // If the first lookup finds no Bounds property the field stays null, so the
                    // lookup is tried again on each later tile.
                    if (_tileBoundsProperty == null) _tileBoundsProperty = tile.GetType().GetProperty("Bounds");
                    float sqr;
                    if (_tileBoundsProperty != null)
                    {
                        sqr = ((Bounds)_tileBoundsProperty.GetValue(tile)).SqrDistance(worldPos);
                    }
                    else if (tile is Component comp)
                    {
                        sqr = (comp.transform.position - worldPos).sqrMagnitude;
                    }
                    else
                    {
                        continue;
                    }
                    if (sqr < bestSqr)
                    {
                        bestSqr = sqr;
                        best = tile;
                        if (bestSqr <= 0.0001f) break;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        [HarmonyPatch(typeof(TimeOfDay), "SetInsideLightingDimness")]
        [HarmonyPostfix]
        static void SetInsideLightingDimnessPostfix(TimeOfDay __instance)
        {
            if (__instance == null) return;
            if (BabySpecCameraController.Instance == null || !BabySpecCameraController.Instance.IsBabyModeActive) return;

            var localAvatar = BabySpecCameraController.Instance.LocalAvatar;
            if (localAvatar == null || !localAvatar.IsActiveAvatar) return;

            // Lighting follows the avatar's position rather than the dead player's. Inside the
            // facility, insideLighting is on and both sun lights are off; outside, it is the
            // reverse. As a postfix this overrides the values the game just set.
            bool insideFactory = localAvatar.IsInsideFactory;
            __instance.insideLighting = insideFactory;
            if (__instance.sunDirect != null) __instance.sunDirect.enabled = !insideFactory;
            if (__instance.sunIndirect != null) __instance.sunIndirect.enabled = !insideFactory;
        }


    }
}
