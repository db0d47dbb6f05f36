// Stand-in for the networking library (Unity.Netcode). This process is the host: server and its
// own client (id 0). RPCs are ordinary calls: a ServerRpc runs in place on the server, a ClientRpc
// runs in place for the host's own client. A remote client's ServerRpc is the same call with
// ServerRpcParams.Receive.SenderClientId set to that client. IsServer can be turned off to run
// the client-side branches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute { public bool RequireOwnership { get; set; } = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    public struct NetworkTime { public double Time => UnityEngine.Time.time; }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient => IsListening && IsClient;
        public ulong LocalClientId { get; private set; }
        public NetworkTime ServerTime => default;
        public readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        internal readonly List<NetworkObject> Spawned = new List<NetworkObject>();

        private void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (!NetworkPrefabs.Contains(prefab)) NetworkPrefabs.Add(prefab);
        }

        public bool StartHost()
        {
            IsServer = IsClient = IsListening = true;
            LocalClientId = 0;
            return true;
        }

        /// <summary>Despawns (and destroys) every spawned object and stops listening.</summary>
        public void Shutdown()
        {
            foreach (NetworkObject o in Spawned.ToArray()) o.Despawn(true);
            IsServer = IsClient = IsListening = false;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public uint PrefabGlobalObjectIdHash;
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(0, destroyWithScene);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            OwnerClientId = clientId;
            IsSpawned = true;
            NetworkManager.Singleton.Spawned.Add(this);
            foreach (NetworkBehaviour b in GetComponents<NetworkBehaviour>()) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton?.Spawned.Remove(this);
            foreach (NetworkBehaviour b in GetComponents<NetworkBehaviour>()) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
