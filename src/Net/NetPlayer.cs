using System.Collections.Generic;
using Torvono.Combat;
using Torvono.Mounts;
using Torvono.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Torvono.Net
{
    /// <summary>
    /// One player in a network session. The owner's copy follows the local character and mirrors its
    /// name, look, class, health, stance and mount out to everyone else; every other client shows it on
    /// an avatar. On the server, remote players are registered as targets so bosses and foes can hunt them.
    /// </summary>
    public class NetPlayer : NetworkBehaviour, ICombatPose
    {
        /// <summary>The avatar others see (built by the scene builder) — shown for remote players only.</summary>
        [Header("The avatar others see (built by the scene builder)")]
        public GameObject avatar;
        public Transform model;
        public HumanoidRig rig;
        public GameObject diverOutfit, nahhamOutfit, nokhathaOutfit;
        public GameObject dagger, drum, anchor;

        /// <summary>One horse per entry of Horses.All, shown when that player rides it.</summary>
        [Tooltip("One horse per entry of Horses.All, shown when that player rides it.")]
        public GameObject[] horses;

        /// <summary>
        /// Filled on spawn and emptied on despawn, so it holds only spawned players on this client.
        /// </summary>
        public static readonly List<NetPlayer> All = new List<NetPlayer>();

        /// <summary>This client's own player, once spawned.</summary>
        public static NetPlayer Local { get; private set; }

        /// <summary>
        /// Returns null when no spawned player has that owner.
        /// </summary>
        public static NetPlayer Of(ulong clientId)
        {
            return All.Find(p => p.OwnerClientId == clientId);
        }

        // Synced, owner-written, everyone-read.
        readonly NetworkVariable<FixedString32Bytes> _name =
            new NetworkVariable<FixedString32Bytes>(writePerm: NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<byte> _class =
            new NetworkVariable<byte>(writePerm: NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<float> _health =
            new NetworkVariable<float>(1f, writePerm: NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<bool> _grounded =
            new NetworkVariable<bool>(true, writePerm: NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<bool> _whirling =
            new NetworkVariable<bool>(false, writePerm: NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<byte> _gathering =
            new NetworkVariable<byte>(0, writePerm: NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<FixedString64Bytes> _look =
            new NetworkVariable<FixedString64Bytes>(writePerm: NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<byte> _horse =
            new NetworkVariable<byte>(0, writePerm: NetworkVariableWritePermission.Owner);

        // The last swing received from the owner: its kind, length and combo step, and when it started.
        // SwingProgress tells how far into it the avatar is.
        float _swingStart = -10f, _swingLength;
        int _swingKind, _chainStep;

        public string DisplayName => _name.Value.ToString();
        public PlayerClass Class => (PlayerClass)_class.Value;
        public float HealthFraction => _health.Value;
        public bool IsDown => _health.Value <= 0f;
        public float SwingProgress
        {
            // Returns -1 outside a swing rather than clamping. A length of zero is floored at 0.01
            // s so it never divides by zero. Before any swing arrives, start -10 makes t far above
            // 1, so it reads -1. Example: a 0.5 s swing started at 10.0 reads 0.5 at 10.25 and -1
            // from 10.5 on.
            get { float t = (Time.time - _swingStart) / Mathf.Max(0.01f, _swingLength); return t >= 0f && t <= 1f ? t : -1f; }
        }
        public int SwingKind => _swingKind;
        public int ChainStep => _chainStep;
        /// <summary>The whirlwind, synced from the owner.</summary>
        public bool IsWhirling => _whirling.Value;

        PlayerCombat _local;
        Health _localHealth;
        ThirdPersonController _localController;
        HumanoidRig _localRig;
        Rider _localRider;
        string _shownLook;
        CharacterLook _localLook;
        CharacterLook _avatarLook;
        ProxyTarget _target;
        Vector3 _modelRest;
        bool _restKnown;

        /// <summary>Seat height used when the ridden horse has no entry in Horses.All.</summary>
        public float seatHeight = 0.8f;

        public override void OnNetworkSpawn()
        {
            All.Add(this);

            if (IsOwner)
            {
                Local = this;
                // The owner's copy is bound to the local character, whose components it samples.
                PlayerStats stats = PlayerStats.Instance;
                // Falls back to a scene search when there is no PlayerStats instance. _local stays
                // null if neither finds a PlayerCombat, and FollowLocal then does nothing.
                _local = stats != null ? stats.GetComponent<PlayerCombat>() : FindFirstObjectByType<PlayerCombat>();
                if (_local != null)
                {
                    _localHealth = _local.GetComponent<Health>();
                    _localController = _local.GetComponent<ThirdPersonController>();
                    _localRig = _local.GetComponentInChildren<HumanoidRig>();
                    _localRider = _local.GetComponent<Rider>();
                    _localLook = _local.GetComponentInChildren<CharacterLook>();
                    _local.Swung += OnLocalSwing;
                }

                // The name goes out at once; the avatar stays hidden for the local player.
                _name.Value = NetSession.PlayerName;
                if (avatar != null) avatar.SetActive(false);
                // Runs once at spawn so position and state are written before the first
                // LateUpdate.
                FollowLocal();
            }
            else
            {
                if (avatar != null) avatar.SetActive(true);
                // Only the server registers targets, and only for players it does not own.
                if (IsServer)
                {
                    _target = new ProxyTarget(this);
                    PlayerTargets.All.Add(_target);
                }
            }
            // The GameObject name is only for telling copies apart in the scene hierarchy.
            name = IsOwner ? "Online (you)" : $"Online player {OwnerClientId}";
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            if (Local == this) Local = null;
            // Dropping the target stops bosses and foes from chasing a player who has left.
            if (_target != null) PlayerTargets.All.Remove(_target);
            _target = null;
            // Unsubscribes so the local PlayerCombat does not keep calling into a despawned
            // object.
            if (_local != null) _local.Swung -= OnLocalSwing;
        }

        void LateUpdate()
        {
            // LateUpdate can run before spawn or after despawn, when the synced variables are not
            // usable.
            if (!IsSpawned) return;
            if (IsOwner) FollowLocal();
            else ShowAvatar();
        }

        /// <summary>Moves to the local character and writes its state to the synced variables.</summary>
        void FollowLocal()
        {
            if (_local == null) return;
            transform.SetPositionAndRotation(_local.transform.position, _local.transform.rotation);

            string display = NetSession.PlayerName;
            if (_name.Value.ToString() != display) _name.Value = display;
            byte cls = (byte)_local.CurrentClass;
            if (_class.Value != cls) _class.Value = cls;
            // Health is rounded up to whole percent, so it changes rarely on the wire; a living player
            // never reads as zero.
            if (_localHealth != null)
            {
                // Example: 0.731 goes out as 0.74 and 0.004 as 0.01. Only a dead player sends 0,
                // so IsDown on other clients is true only for death.
                float scaled = _localHealth.IsDead ? 0f : Mathf.Max(0.01f, Mathf.Ceil(_localHealth.Fraction * 100f) / 100f);
                if (!Mathf.Approximately(_health.Value, scaled)) _health.Value = scaled;
            }
            // Each of these is written to the network only when it has changed — an unconditional write
            // makes a dirty NetworkVariable that netcode checks (and discards) every frame.
            if (_localController != null && _grounded.Value != _localController.IsGrounded)
                _grounded.Value = _localController.IsGrounded;
            if (_whirling.Value != _local.IsWhirling) _whirling.Value = _local.IsWhirling;
            byte gathering = (byte)(_localRig != null ? _localRig.gathering : 0);
            if (_gathering.Value != gathering) _gathering.Value = gathering;
            if (_localLook != null)
            {
                string look = _localLook.Current.Encode();
                if (_look.Value.ToString() != look) _look.Value = look;
            }
            // 0 means not mounted; a mount at Horses.All index i is sent as i + 1, which is why
            // the reader subtracts 1.
            byte horse = (byte)(_localRider != null && _localRider.IsMounted ? Horses.IndexOf(_localRider.Active) + 1 : 0);
            if (_horse.Value != horse) _horse.Value = horse;
        }

        /// <summary>Shows the remote player's class outfit and weapon, look, horse, pose and stance on the
        /// avatar.</summary>
        void ShowAvatar()
        {
            PlayerClass cls = Class;
            Set(diverOutfit, cls == PlayerClass.Diver);
            Set(dagger, cls == PlayerClass.Diver);
            Set(nahhamOutfit, cls == PlayerClass.Nahham);
            Set(drum, cls == PlayerClass.Nahham);
            Set(nokhathaOutfit, cls == PlayerClass.Nokhatha);
            Set(anchor, cls == PlayerClass.Nokhatha);

            // The look is reapplied only when it changed.
            string look = _look.Value.ToString();
            if (look != _shownLook && model != null)
            {
                _shownLook = look;
                if (_avatarLook == null) _avatarLook = model.GetComponent<CharacterLook>();
                if (_avatarLook != null && look.Length > 0)
                    _avatarLook.Apply(CharacterAppearance.Decode(look));
            }

            // Only the ridden horse shows; the rig takes the riding pose and the model is raised to the seat.
            int ridden = _horse.Value - 1;
            // ridden is -1 when not mounted, which matches no index, so every horse is hidden.
            if (horses != null)
                for (int i = 0; i < horses.Length; i++) Set(horses[i], i == ridden);
            if (rig != null)
            {
                // A rider on a mount counts as grounded.
                rig.remoteGrounded = _grounded.Value || ridden >= 0;
                rig.gathering = (GatherPose)_gathering.Value;
                rig.riding = ridden >= 0;
            }
            if (model != null)
            {
                // The model's rest position is remembered once, then offset by the seat height while riding.
                if (!_restKnown) { _modelRest = model.localPosition; _restKnown = true; }
                // The index comes from another client, so it is range-checked. One beyond
                // Horses.All falls back to seatHeight.
                float seat = ridden >= 0 && ridden < Horses.All.Length ? Horses.All[ridden].Seat : seatHeight;
                model.localPosition = _modelRest + (ridden >= 0 ? Vector3.up * seat : Vector3.zero);
            }

            if (model != null)
            {
                // A whirling avatar spins about its vertical axis, a downed one is tipped over,
                // otherwise it stands upright.
                if (IsWhirling) model.Rotate(0f, 1080f * Time.deltaTime, 0f, Space.Self);
                else model.localRotation = IsDown ? Quaternion.Euler(80f, 0f, 0f) : Quaternion.identity;
            }
        }

        static void Set(GameObject go, bool on)
        {
            // Skips SetActive when nothing changes, since this runs every frame for each piece.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        // ----------------------------------------------------------------
        // Swings are sent to every other client as (kind, length, chainStep).
        // ----------------------------------------------------------------
        void OnLocalSwing(int kind, float length, int chainStep) => SwingRpc((byte)kind, length, (byte)chainStep);

        /// <summary>
        /// NotOwner: the owner already plays the swing on its own character, so it is not echoed
        /// back.
        /// </summary>
        [Rpc(SendTo.NotOwner)]
        void SwingRpc(byte kind, float length, byte chainStep)
        {
            _swingKind = kind;
            _swingLength = length;
            _chainStep = chainStep;
            _swingStart = Time.time;
        }

        // ----------------------------------------------------------------
        // Damage is sent to the hurt player's owner, which applies it to its own health together with
        // the attacker; fields and heals are replayed on every other client.
        // ----------------------------------------------------------------
        [Rpc(SendTo.Owner)]
        void HurtRpc(float amount, NetworkObjectReference attacker)
        {
            // Only the owner's copy has _localHealth bound. If no local character was found at
            // spawn, the hit is dropped.
            if (_localHealth == null) return;
            GameObject source = attacker.TryGet(out NetworkObject of) ? of.gameObject : null;
            _localHealth.TakeDamage(amount, source, crit: false);
        }

        public void ShareField(FieldType type, Vector3 at, float radius, float seconds)
        {
            FieldRpc((byte)type, at, radius, seconds);
        }

        [Rpc(SendTo.NotOwner)]
        void FieldRpc(byte type, Vector3 at, float radius, float seconds)
        {
            CombatVfx vfx = CombatVfx.Instance;
            if (vfx != null) vfx.SpawnField((FieldType)type, at, radius, seconds, gameObject, remote: true);
        }

        public void ShareHeal(Vector3 at, float radius, float amount)
        {
            HealRpc(at, radius, amount);
        }

        [Rpc(SendTo.NotOwner)]
        void HealRpc(Vector3 at, float radius, float amount)
        {
            CombatVfx.HealLocalPlayersAround(at, radius, amount);
        }

        /// <summary>
        /// A remote player, as a boss or foe on the server sees them: where they are, whether they're up,
        /// and a hit that is passed on to the player's own client.
        /// </summary>
        sealed class ProxyTarget : IPlayerTarget
        {
            readonly NetPlayer _player;
            public ProxyTarget(NetPlayer player) { _player = player; }
            public Vector3 Position => _player.transform.position;
            /// <summary>
            /// The Unity null check comes first, so a destroyed player reads as not alive rather
            /// than throwing.
            /// </summary>
            public bool Alive => _player != null && _player.IsSpawned && !_player.IsDown;
            public void Hit(float damage, GameObject source)
            {
                // Stays default unless the source is a spawned network object. The owner then sees
                // a null attacker and still takes the damage.
                NetworkObjectReference by = default;
                if (source != null && source.TryGetComponent(out NetworkObject no) && no.IsSpawned)
                    by = no;
                _player.HurtRpc(damage, by);
            }
        }
    }
}
