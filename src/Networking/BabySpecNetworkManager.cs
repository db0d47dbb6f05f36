/*
 * Keeps baby-mode state on the server: one avatar and one rolled skin per client id, plus a
 * stealth client list and config values that are copied out to clients. When the manager spawns,
 * the server sends the stealth list and config to everyone, while a client asks for the same data
 * addressed only to itself. SetBabyModeServerRpc spawns, activates, pauses, resumes or deactivates
 * the calling client's avatar. The disconnect and full-cleanup paths despawn avatars, empty both
 * dictionaries and send the stealth list again.
 */
using System.Collections.Generic;
using BabySpec.Avatar;
using BabySpec.Config;
using BabySpec.Stealth;
using Unity.Netcode;
using UnityEngine;

namespace BabySpec.Networking
{
    public class BabySpecNetworkManager : NetworkBehaviour
    {
        /// <summary>
        /// Assigned in OnNetworkSpawn and reset on despawn, so it is null whenever no manager is
        /// spawned.
        /// </summary>
        public static BabySpecNetworkManager Instance { get; private set; } = null!;

        /// <summary>
        /// Keyed by the owning client id, so each client has at most one entry; a second
        /// registration replaces the first.
        /// </summary>
        private readonly Dictionary<ulong, BabySpecAvatar> _avatarsByOwner = new Dictionary<ulong, BabySpecAvatar>();
        /// <summary>
        /// The skin is rolled once per client and reused each time that client re-enters baby mode,
        /// so it only changes after a disconnect or a full cleanup clears it.
        /// </summary>
        private readonly Dictionary<ulong, BabySkinType> _assignedSkinByOwner = new Dictionary<ulong, BabySkinType>();
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Instance = this;
            Plugin.Log.LogInfo($"BabySpecNetworkManager spawned (IsServer={IsServer}).");

            // The server holds the source data, so it pushes it to everyone; a client pulls
            // instead, which still works if the client spawned after the server's broadcast.
            if (IsServer)
            {
                BroadcastStealthList();
                BroadcastConfigToAllClients();
            }
            else
            {
                RequestInitialSyncServerRpc();
            }
        }

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            // Clears Instance only if it still points here, so a newer manager that already took
            // over is not wiped.
            if (Instance == this)
                Instance = null!;
            _avatarsByOwner.Clear();
            _assignedSkinByOwner.Clear();
        }

        public void RegisterAvatar(ulong ownerClientId, BabySpecAvatar avatar)
        {
            _avatarsByOwner[ownerClientId] = avatar;
        }

        public void UnregisterAvatar(ulong ownerClientId, BabySpecAvatar avatar)
        {
            // The entry is removed only when it is this same avatar, so a stale avatar
            // unregistering late cannot drop a newer replacement.
            if (_avatarsByOwner.TryGetValue(ownerClientId, out var existing) && existing == avatar)
                _avatarsByOwner.Remove(ownerClientId);
        }

        public BabySpecAvatar GetAvatar(ulong ownerClientId)
        {
            // Returns null when the client has no recorded avatar.
            _avatarsByOwner.TryGetValue(ownerClientId, out var av);
            return av;
        }
        
        /// <summary>
        /// This is a live view, so registering or removing avatars while enumerating it throws;
        /// take a copy first, as CleanupAllAvatarsServer does.
        /// </summary>
        public IEnumerable<BabySpecAvatar> GetAllAvatars() => _avatarsByOwner.Values;
        [ServerRpc(RequireOwnership = false)]
        private void RequestInitialSyncServerRpc(ServerRpcParams rpcParams = default)
        {
            // RequireOwnership is false, so any client may call this; TargetClientIds sends both
            // replies only to that client.
            ulong requester = rpcParams.Receive.SenderClientId;
            var target = new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { requester } }
            };

            SyncStealthListClientRpc(BabyStealthManager.GetAllStealthClientIds(), target);
            SendConfigToTarget(target);
        }
        
        public void BroadcastConfigToAllClients()
        {
            if (!IsServer) return;
            // Passing default ClientRpcParams sends the RPC to every connected client.
            SendConfigToTarget(default);
        }
        
        private void SendConfigToTarget(ClientRpcParams targetParams)
        {
            SyncConfigClientRpc(
                BabySpecConfig.BabyScale,
                BabySpecConfig.MaxHealth,
                BabySpecConfig.StunDuration,
                BabySpecConfig.EmitAINoise,
                BabySpecConfig.AINoiseRange,
                BabySpecConfig.ShowOnScan,
                BabySpecConfig.AllowGrabBaby,
                BabySpecConfig.WalkSpeed,
                BabySpecConfig.SprintSpeed,
                BabySpecConfig.EnableNightVision,
                targetParams
            );
        }

        [ClientRpc]
        private void SyncConfigClientRpc(
            float babyScale,
            int maxHealth,
            float stunDuration,
            bool emitAINoise,
            float aiNoiseRange,
            bool showOnScan,
            bool allowGrabBaby,
            float walkSpeed,
            float sprintSpeed,
            bool enableNightVision,
            ClientRpcParams rpcParams = default)
        {
            // The host also receives ClientRpcs; its own config holds the source values, so it
            // skips the apply.
            if (IsServer) return;
            BabySpecConfig.ApplySyncedConfig(
                babyScale,
                maxHealth,
                stunDuration,
                emitAINoise,
                aiNoiseRange,
                showOnScan,
                allowGrabBaby,
                walkSpeed,
                sprintSpeed,
                enableNightVision
            );

            Plugin.Log.LogInfo("Applied synchronized BabySpec config from host.");
        }
        
        [ServerRpc(RequireOwnership = false)]
        public void SetBabyModeServerRpc(bool enable, bool despawn, Vector3 spawnPosition, bool isInsideFactory, ServerRpcParams rpcParams = default)
        {
            // enable=true turns stealth on, then activates the avatar if it is new or inactive, or
            // resumes control if it is already active. enable=false with despawn deactivates the
            // avatar and turns stealth off; without despawn it only pauses an active avatar and
            // keeps stealth on.
            ulong sender = rpcParams.Receive.SenderClientId;

            if (enable)
            {
                BabyStealthManager.SetPlayerStealth(sender, true);
                BroadcastStealthList();

                if (!_assignedSkinByOwner.TryGetValue(sender, out BabySkinType skin))
                {
                    skin = BabyManeaterCosmeticsBridge.RollWeightedSkin();
                    _assignedSkinByOwner[sender] = skin;
                }

                bool spawnedNewAvatar = false;
                // The null check also catches a destroyed Unity object that is still stored in the
                // dictionary.
                if (!_avatarsByOwner.TryGetValue(sender, out BabySpecAvatar? avatar) || avatar == null)
                {
                    if (BabySpecPrefabBuilder.AvatarPrefab == null)
                    {
                        Plugin.Log.LogError("Cannot spawn BabySpecAvatar: AvatarPrefab is null.");
                        return;
                    }

                    var go = Instantiate(BabySpecPrefabBuilder.AvatarPrefab, spawnPosition, Quaternion.identity);
                    go.SetActive(true);
                    // The sending client becomes the owner, and the true argument destroys the
                    // avatar on a scene change.
                    go.GetComponent<NetworkObject>().SpawnWithOwnership(sender, true);
                    avatar = go.GetComponent<BabySpecAvatar>();
                    _avatarsByOwner[sender] = avatar;
                    spawnedNewAvatar = true;
                }

                // For example, a client that paused and then calls again with enable=true has an
                // active avatar, so control resumes without reactivating or moving it.
                if (spawnedNewAvatar || !avatar.IsActiveAvatar)
                    avatar.ActivateOnServer(sender, skin, spawnPosition, isInsideFactory);
                else
                    avatar.ResumeControlOnServer();
            }
            else
            {
                if (despawn)
                {
                    if (_avatarsByOwner.TryGetValue(sender, out BabySpecAvatar? avatar) && avatar != null)
                        avatar.DeactivateOnServer();

                    BabyStealthManager.SetPlayerStealth(sender, false);
                    BroadcastStealthList();
                }
                else
                {
                    if (_avatarsByOwner.TryGetValue(sender, out BabySpecAvatar? avatar) && avatar != null && avatar.IsActiveAvatar)
                        avatar.PauseControlOnServer();
                }
            }
        }
        
        public void HandlePlayerDisconnectServer(ulong clientId)
        {
            if (!IsServer) return;

            if (_avatarsByOwner.TryGetValue(clientId, out BabySpecAvatar? avatar) && avatar != null)
            {
                // The release happens before Despawn(true), which also destroys the GameObject.
                avatar.ForceReleaseIfHeldOnServer();
                if (avatar.NetworkObject != null && avatar.NetworkObject.IsSpawned)
                    avatar.NetworkObject.Despawn(true);
            }

            // These entries and the stealth flag are cleared even when no avatar existed; the
            // rebroadcast then drops the id on every client.
            _avatarsByOwner.Remove(clientId);
            _assignedSkinByOwner.Remove(clientId);
            BabyStealthManager.SetPlayerStealth(clientId, false);
            BroadcastStealthList();
        }

        public void CleanupAllAvatarsServer()
        {
            if (!IsServer) return;
            
            // A copy is iterated so the dictionary may change during despawns without breaking the
            // enumeration.
            var copy = new List<BabySpecAvatar>(_avatarsByOwner.Values);
            foreach (var avatar in copy)
            {
                if (avatar == null) continue;
                avatar.ForceReleaseIfHeldOnServer();
                if (avatar.NetworkObject != null && avatar.NetworkObject.IsSpawned)
                    avatar.NetworkObject.Despawn(true);
            }
            
            _avatarsByOwner.Clear();
            _assignedSkinByOwner.Clear();
            // Clearing and then broadcasting sends an empty array, so every client empties its
            // stealth list too.
            BabyStealthManager.Clear();
            BroadcastStealthList();
        }

        private void BroadcastStealthList()
        {
            SyncStealthListClientRpc(BabyStealthManager.GetAllStealthClientIds());
        }

        [ClientRpc]
        private void SyncStealthListClientRpc(ulong[] stealthClientIds, ClientRpcParams rpcParams = default)
        {
            // Each broadcast carries the full set rather than changes, so clients replace their
            // list wholesale; the host runs this as well.
            BabyStealthManager.ReplaceAll(stealthClientIds);
        }
    }
}
