using System.Collections.Generic;
using System.Linq;
using Torvono.Combat;
using Torvono.Enemies;
using Unity.Netcode;
using UnityEngine;

namespace Torvono.Net
{
    // Authoritative enemies. The server owns the real EnemyAI and broadcasts its state; any client whose weapon
    // touches one asks the server to hurt it. The server tallies who was in on the kill and hands out that many
    // rewards when it dies. No client decides anything about an enemy on its own.
    [RequireComponent(typeof(EnemyAI))]
    public class NetEnemy : NetworkBehaviour
    {
        private readonly NetworkVariable<float> _health = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> _dead = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<byte> _telegraph = new(writePerm: NetworkVariableWritePermission.Server);

        // Who damaged it, for the rewards. Server's list only.
        private readonly HashSet<ulong> _helpers = new();

        private EnemyAI _ai;
        private Health _healthComponent;

        private void Awake()
        {
            _ai = GetComponent<EnemyAI>();
            _healthComponent = GetComponent<Health>();
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                _healthComponent.Damaged += OnDamaged;
                Publish();
            }
            else
            {
                Show();
            }
        }

        public override void OnNetworkDespawn()
        {
            // Only the server subscribed, but removing an absent handler does nothing on clients.
            _healthComponent.Damaged -= OnDamaged;
            _helpers.Clear();
            if (!IsServer)
            {
                _ai.ResetLocal();
            }
        }

        private void Update()
        {
            if (!IsSpawned)
            {
                return;
            }

            if (IsServer)
            {
                Publish();

                // Get away from every helper and it forgets about them, like it forgets about a wanderer.
                if (_helpers.Count > 0 && _ai.IsCalm)
                {
                    _helpers.Clear();
                }
            }
            else
            {
                Show();
            }
        }

        private void Publish()
        {
            // Publish runs every server frame. Writing only on a real change keeps the variable
            // from being marked dirty and re-sent each frame.
            if (!Mathf.Approximately(_health.Value, _healthComponent.Current))
            {
                _health.Value = _healthComponent.Current;
            }

            if (_dead.Value != _ai.IsDead)
            {
                _dead.Value = _ai.IsDead;
            }

            // Progress is clamped to 0..1 and packed into a byte to keep the update small. For
            // example, 0.25 becomes 64, which Show turns back into about 0.251.
            var telegraph = (byte)Mathf.RoundToInt(Mathf.Clamp01(_ai.TelegraphProgress) * 255f);
            if (_telegraph.Value != telegraph)
            {
                _telegraph.Value = telegraph;
            }
        }

        private void Show()
        {
            _healthComponent.Sync(_health.Value);
            _ai.ShowRemote(_dead.Value, _telegraph.Value / 255f);
        }

        private void OnDamaged(float amount, GameObject source)
        {
            var clientId = NetSession.ClientOf(source);
            if (clientId.HasValue)
            {
                _helpers.Add(clientId.Value);
            }
        }

        // A client's local health component fired. It is not allowed to take the damage itself.
        public void RequestDamage(float amount)
        {
            DamageRpc(amount);
        }

        [Rpc(SendTo.Server)]
        private void DamageRpc(float amount, RpcParams rpcParams = default)
        {
            // A body does not come back, and the damage a client reports is capped.
            if (_ai.IsDead)
            {
                // Once dead, a hit neither changes health nor adds a helper.
                return;
            }

            var sender = rpcParams.Receive.SenderClientId;
            // The set keeps one entry per client, even when OnDamaged records the same client
            // again through the source object.
            _helpers.Add(sender);

            var player = NetPlayer.Of(sender);
            // A negative amount becomes 0 and anything above 6000 becomes 6000, whatever the
            // client reports.
            _healthComponent.TakeDamage(Mathf.Clamp(amount, 0f, 6000f),
                                        player != null ? player.gameObject : null, false);
        }

        // Called by whatever notices the body is gone. Gives each helper that is still connected their reward,
        // once. The helper list is emptied afterwards so this cannot pay out twice.
        public bool ShareRewards()
        {
            if (!IsSpawned || !IsServer)
            {
                // Only the spawned server pays out. False means nothing was sent.
                return false;
            }

            var connected = NetworkManager.ConnectedClientsIds;
            foreach (var id in _helpers)
            {
                // Helpers who have disconnected get nothing, but they are still cleared below.
                if (connected.Contains(id))
                {
                    RewardRpc(RpcTarget.Single(id, RpcTargetUse.Temp));
                }
            }

            // A second call finds the set empty and pays nothing. It still returns true.
            _helpers.Clear();
            return true;
        }

        // Drag the body to a point over the network.
        public void RequestPull(Vector3 point)
        {
            PullRpc(point);
        }

        [Rpc(SendTo.Server)]
        private void PullRpc(Vector3 point)
        {
            // Only a living enemy is moved.
            if (!_ai.IsDead)
            {
                _ai.PullTo(point);
            }
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void RewardRpc(RpcParams rpcParams)
        {
            _ai.GiveRewardLocally();
        }
    }
}
