using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;

namespace Torvono.Net
{
    /// <summary>Builds the network runtime at startup (no scene objects to wire): a NetworkManager
    /// with the UnityTransport, our session singleton, and the shared player
    /// prefab. Safe to leave in the game — it does nothing unless you actually host or join.</summary>
    public class NetBootstrap : MonoBehaviour
    {
        [Tooltip("The avatar other players see you as (made by the scene builder).")]
        public GameObject playerPrefab;

        void Awake()
        {
            // An existing session means the runtime was already built, for example when the scene
            // loads again, so it is never duplicated.
            if (NetSession.Instance != null) return;
            var go = new GameObject("Network");
            DontDestroyOnLoad(go);
            var transport = go.AddComponent<UnityTransport>();
            var nm = go.AddComponent<NetworkManager>();
            // Creates a config if the newly added NetworkManager has none, before the transport
            // and prefab are set on it.
            if (nm.NetworkConfig == null)
                nm.NetworkConfig = new NetworkConfig();
            nm.NetworkConfig.NetworkTransport = transport;
            nm.NetworkConfig.PlayerPrefab = playerPrefab;
            nm.NetworkConfig.EnableSceneManagement = true;
            // With approval on, connecting clients must be approved before they spawn a player.
            nm.NetworkConfig.ConnectionApproval = true;
            go.AddComponent<NetSession>();
        }
    }
}
