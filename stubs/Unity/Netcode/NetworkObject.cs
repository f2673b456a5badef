// Stand-in for Unity Netcode for GameObjects (no Unity here), written from the game's calls: the
// network identity of a game object and the scripts that read it.
using System;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Makes a game object (and its children's NetworkBehaviours) a network object, spawned
    /// when a session starts.</summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        internal NetworkManager Manager;
        internal ulong OwnerClientId;
        internal bool IsPlayerObject;
        internal NetworkBehaviour[] Behaviours = new NetworkBehaviour[0];

        public bool IsSpawned { get; internal set; }

        internal override void ResetForCopy(GameObject owner)
        {
            base.ResetForCopy(owner);
            Manager = null;
            OwnerClientId = 0;
            IsPlayerObject = false;
            IsSpawned = false;
            Behaviours = new NetworkBehaviour[0];
        }

        private void OnDestroy()
        {
            if (IsSpawned) Manager.Despawn(this);
        }
    }

    /// <summary>A script on a network object: spawn state, ownership and the manager come from it.
    /// Without a spawned NetworkObject it behaves as unspawned.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        internal NetworkObject Bound;

        public bool IsSpawned => Bound != null && Bound.IsSpawned;

        public NetworkManager NetworkManager => Bound != null ? Bound.Manager : NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public bool IsOwner => IsSpawned && Bound.OwnerClientId == Bound.Manager.LocalClientId;

        public ulong OwnerClientId => Bound != null ? Bound.OwnerClientId : 0;

        public RpcTarget RpcTarget => RpcTarget.Shared;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        /// <summary>A copy is unspawned and has its own NetworkVariables holding the same values.</summary>
        internal override void ResetForCopy(GameObject owner)
        {
            base.ResetForCopy(owner);
            Bound = null;
            for (Type t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(this) is INetworkVariable variable) field.SetValue(this, variable.Copy());
        }
    }

    /// <summary>A network object passed in an Rpc.</summary>
    public struct NetworkObjectReference
    {
        private NetworkObject _object;

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) =>
            new NetworkObjectReference { _object = networkObject };

        /// <summary>The object, if it is still spawned.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = _object != null && _object.IsSpawned ? _object : null;
            return networkObject != null;
        }
    }
}
