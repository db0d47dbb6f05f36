/*
 * Ties the mod's state to the game's session and round lifecycle through Harmony postfixes.
 * Network prefabs are registered when GameNetworkManager starts. Disconnect tears down the
 * spectator camera, stealth sets, prefab registration flag and local config. On StartOfRound the
 * camera controller and cached template are prepared, and only the server spawns the mod's network
 * manager object. Revive, ship departure and player disconnect hand avatar cleanup to that
 * server-side manager.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using BabySpec.Avatar;
using BabySpec.Networking;
using BabySpec.Stealth;
using BabySpec.Config;

namespace BabySpec.Patches
{
    [HarmonyPatch]
    static class LifecyclePatches
    {
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        static void GameNetworkManagerStartPostfix()
        {
            BabySpecPrefabBuilder.RegisterNetworkPrefabs();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        [HarmonyPostfix]
        static void GameNetworkManagerDisconnectPostfix()
        {
            // This teardown runs on every client, host or not, and needs no server check because
            // it only touches local state.
            BabySpecCameraController.Instance?.OnLeaveSpectatorMode();
            BabyStealthManager.Clear();
            BabySpecPrefabBuilder.ResetRegistrationFlag();
            BabySpecConfig.ReloadLocalConfig();
        }

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        static void StartOfRoundAwakePostfix()
        {
            BabySpecCameraController.EnsureCreated();
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        static void StartOfRoundStartPostfix()
        {
            BabySpecPrefabBuilder.EnsureManeaterTemplateCached();

            // Only the server spawns. The Instance check stops a second manager from being created
            // if StartOfRound starts again, and a missing prefab skips spawning without error.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                if (BabySpecNetworkManager.Instance == null)
                {
                    if (BabySpecPrefabBuilder.NetworkManagerPrefab != null)
                    {
                        GameObject go = Object.Instantiate(BabySpecPrefabBuilder.NetworkManagerPrefab);
                        // The copy is activated before spawning, and Spawn(true) marks the network
                        // object to be destroyed when its scene unloads.
                        go.SetActive(true);
                        go.GetComponent<NetworkObject>().Spawn(true);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        [HarmonyPostfix]
        static void ReviveDeadPlayersPostfix()
        {
            // Every client leaves baby spectator mode locally, but only the server removes the
            // avatars, which are networked objects.
            BabySpecCameraController.Instance?.OnLeaveSpectatorMode();

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                BabySpecNetworkManager.Instance?.CleanupAllAvatarsServer();
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
        [HarmonyPostfix]
        static void ShipHasLeftPostfix()
        {
            BabySpecCameraController.Instance?.OnLeaveSpectatorMode();

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                BabySpecNetworkManager.Instance?.CleanupAllAvatarsServer();
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
        [HarmonyPostfix]
        static void OnPlayerDCPostfix(int playerObjectNumber, ulong clientId)
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                // Only the client id is passed on, and the server alone handles the departed
                // player's avatar.
                BabySpecNetworkManager.Instance?.HandlePlayerDisconnectServer(clientId);
            }
        }
    }
}
