// Stand-in for Unity Netcode for GameObjects (no Unity here), written from the game's calls: one
// manager that hosts in this process (server and client at once) or starts a client that never connects.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    /// <summary>The session: starts a host or a client, spawns network objects and stops again.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly List<ulong> _connected = new List<ulong>();
        private readonly List<NetworkObject> _spawned = new List<NetworkObject>();

        /// <summary>The manager, once it is awake.</summary>
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public NetworkSceneManager SceneManager { get; } = new NetworkSceneManager();

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        public event Action<ulong> OnClientConnectedCallback;

#pragma warning disable CS0067 // never raised: no client is ever connected across a network here
        public event Action<ulong> OnClientDisconnectCallback;
#pragma warning restore CS0067

        public bool IsServer { get; private set; }

        public bool IsClient { get; private set; }

        public bool IsListening { get; private set; }

        public bool IsConnectedClient { get; private set; }

        public ulong LocalClientId { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => _connected;

        public string DisconnectReason { get; private set; } = "";

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        /// <summary>Server and client in this process: spawns the objects placed in the scene, approves
        /// the host itself and spawns its player object.</summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            IsServer = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            DisconnectReason = "";
            GameObject prefab = NetworkConfig.PlayerPrefab;
            foreach (NetworkObject placed in Live<NetworkObject>().ToArray())
                if (placed.gameObject != prefab) Spawn(placed, ServerClientId, false);

            var response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                ConnectionApprovalCallback(new ConnectionApprovalRequest(), response);
            else
            {
                response.Approved = true;
                response.CreatePlayerObject = prefab != null;
            }
            if (!response.Approved)
            {
                Shutdown();
                DisconnectReason = response.Reason ?? "";
                return false;
            }
            _connected.Add(LocalClientId);
            IsConnectedClient = true;
            if (response.CreatePlayerObject && prefab != null)
            {
                var player = (GameObject)Clone(prefab);
                player.SetActive(true);
                NetworkObject playerObject = player.GetComponent<NetworkObject>();
                if (playerObject != null) Spawn(playerObject, LocalClientId, true);
            }
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        /// <summary>Starts a client for the transport's address. There is no host across a network
        /// here, so it listens but never connects.</summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            if (!(NetworkConfig.NetworkTransport is UnityTransport transport) || !transport.HasValidAddress) return false;
            IsClient = IsListening = true;
            DisconnectReason = "";
            return true;
        }

        /// <summary>Despawns every network object, destroys the player objects and stops.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            foreach (NetworkObject spawned in _spawned.ToArray())
            {
                Despawn(spawned);
                if (spawned.IsPlayerObject) Destroy(spawned.gameObject);
            }
            _connected.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
        }

        private void Spawn(NetworkObject networkObject, ulong owner, bool playerObject)
        {
            networkObject.Manager = this;
            networkObject.OwnerClientId = owner;
            networkObject.IsPlayerObject = playerObject;
            networkObject.IsSpawned = true;
            networkObject.Behaviours = networkObject.GetComponentsInChildren<NetworkBehaviour>(true);
            _spawned.Add(networkObject);
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours)
            {
                behaviour.Bound = networkObject;
                EngineLoop.Call(behaviour, "OnNetworkSpawn", null);
            }
        }

        /// <summary>OnNetworkDespawn on the object's behaviours (while the session still runs), then
        /// it is no longer spawned.</summary>
        internal void Despawn(NetworkObject networkObject)
        {
            if (!_spawned.Remove(networkObject)) return;
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours)
                EngineLoop.Call(behaviour, "OnNetworkDespawn", null);
            networkObject.IsSpawned = false;
        }

        /// <summary>Who asks to join (the host itself, here).</summary>
        public class ConnectionApprovalRequest
        {
        }

        /// <summary>The approval callback's answer.</summary>
        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
        }
    }

    /// <summary>The manager's settings.</summary>
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool EnableSceneManagement;
        public bool ConnectionApproval;
    }

    /// <summary>Scene synchronisation; there is one scene and nobody across a network to send it to.</summary>
    public class NetworkSceneManager
    {
        internal NetworkSceneManager()
        {
        }

        public void SetClientSynchronizationMode(LoadSceneMode mode)
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded beside the others.</summary>
    public enum LoadSceneMode
    {
        Additive
    }
}
