/*
 * Runs a monster as a state machine in Update on the host or in offline play: wander near home,
 * chase a player, wind up a strike shown by a growing disc, hit, then recover. It abandons the
 * chase when the target leaves the leash or stands in a safe zone, and heals on the way home.
 * Network clients skip Update and are driven through ShowRemote and ResetLocal. Death hides the
 * monster and starts a respawn timer. Rewards are paid here unless NetEnemy takes over. Stats are
 * scaled by level once in Awake, so later edits to level have no effect.
 */
using System;
using System.Collections.Generic;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Net;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Enemies
{
    /// <summary>Idle → wander → chase a reachable player → telegraphed strike → respawn.
    /// Driven by a Health (death/respawn/damage) and a CharacterController (movement).</summary>
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(Health))]
    public class EnemyAI : MonoBehaviour
    {
        /// <summary>Raised when this machine pays the reward for a monster's death.</summary>
        public static event Action<EnemyAI> Killed;

        /// <summary>
        /// Every enabled enemy, kept in step by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<EnemyAI> All = new List<EnemyAI>();

        /// <summary>
        /// Idle covers both wandering and standing at a wander point.
        /// </summary>
        enum State { Idle, Chase, Windup, Recover, Return, Dead }

        public string displayName = "Umm Al-Saaf wal-Leef";
        public string arabicName = "أم الصوف والليف";
        [Tooltip("Its level: health, damage, XP and rupees grow with it (see World.Monster*).")]
        public int level = 1;

        [Header("Behaviour")]
        public float aggroRadius = 12f;
        public float leashRadius = 22f;
        public float moveSpeed = 3.8f;
        public float wanderRadius = 5f;

        [Header("Attack")]
        public float attackRange = 2.4f;
        public float windup = 0.9f;
        public float recover = 0.9f;
        public float attackDamage = 15f;
        public float telegraphRadius = 2.6f;
        public float telegraphForward = 1.3f;

        [Header("Rewards")]
        public int xpReward = 35;
        public int minRupees = 8;
        public int maxRupees = 15;
        public float respawnSeconds = 15f;

        public Transform telegraph;

        public Health Health { get; private set; }
        public bool IsAlerted => _state == State.Chase || _state == State.Windup || _state == State.Recover;
        public bool IsDead => _state == State.Dead;
        /// <summary>
        /// True only at home and fully healed. A monster walking home after a fight is not calm.
        /// </summary>
        public bool IsCalm => _state == State.Idle && Health.Current >= Health.maxHealth;
        /// <summary>
        /// Runs from 0 to 1 during the wind-up and is 0 otherwise. CreatureRig reads it to lower
        /// fliers.
        /// </summary>
        public float TelegraphProgress { get; private set; }

        State _state;
        CharacterController _cc;
        Renderer[] _renderers;
        Vector3 _home;
        Quaternion _homeRotation;
        Vector3 _wanderTarget;
        float _timer;
        float _verticalVelocity;
        IPlayerTarget _target;

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        void Awake()
        {
            _cc = GetComponent<CharacterController>();
            Health = GetComponent<Health>();
            // Clamped to 1–70 before any scaling, so every World formula sees the clamped level.
            level = Mathf.Clamp(level, 1, 70);
            // The inspector value is the level-1 base. ResetFull then makes current health match
            // the scaled maximum.
            Health.maxHealth = World.MonsterHealth(Health.maxHealth, level);
            Health.ResetFull();
            attackDamage = World.MonsterDamage(attackDamage, level);
            xpReward = World.MonsterXp(level);
            // Both bounds get the same value, so the payout is exactly the kill reward for the
            // spawn position.
            minRupees = maxRupees = World.KillReward(transform.position);
            _renderers = GetComponentsInChildren<Renderer>();
            Health.Died += OnDied;
            // Only an idle or homeward monster reacts to damage. One already fighting keeps its
            // current target.
            Health.Damaged += (amount, source) =>
            {
                if (_state != State.Idle && _state != State.Return) return;
                Vector3 origin = source != null ? source.transform.position : transform.position;
                // The player nearest whoever hit us, else anyone within the leash.
                _target = PlayerTargets.Nearest(origin, 4f) ?? PlayerTargets.Nearest(transform.position, leashRadius);
                if (_target != null) _state = State.Chase;
            };
        }

        void Start()
        {
            _home = transform.position;
            _homeRotation = transform.rotation;
            _wanderTarget = _home;
            ShowTelegraph(0f);
        }

        void Update()
        {
            // Clients still receive state through ShowRemote.
            if (NetSession.IsClientOnly) return; // a network client shows only what the host sends
            float dt = Time.deltaTime;

            if (_state == State.Dead)
            {
                _timer -= dt;
                if (_timer <= 0f) Respawn();
                return;
            }

            // Holding -2 while grounded keeps the controller pressed to the ground. Airborne, the
            // fall speed grows by 25 per second each second.
            _verticalVelocity = _cc.isGrounded ? -2f : _verticalVelocity - 25f * dt;

            // Drops targets that died or have left the shared player list.
            if (_target != null && !(_target.Alive && PlayerTargets.All.Contains(_target))) _target = null;
            bool hasTarget = _target != null;
            // Using float.MaxValue makes every range check fail when there is no target.
            float distToTarget = hasTarget ? FlatDistance(transform.position, _target.Position) : float.MaxValue;
            float distToHome = FlatDistance(transform.position, _home);

            // Runs before the switch, so a wind-up in progress is cancelled and its disc hidden
            // the moment the target reaches safety.
            if (hasTarget && (_state == State.Chase || _state == State.Windup || _state == State.Recover)
                && World.IsSafe(_target.Position))
            {
                ShowTelegraph(0f);
                _target = null;
                _state = State.Return;
            }

            switch (_state)
            {
                case State.Idle:
                    IPlayerTarget seen = PlayerTargets.Nearest(transform.position, aggroRadius);
                    if (seen != null && !World.IsSafe(seen.Position))
                    {
                        _target = seen;
                        _state = State.Chase;
                    }
                    else
                    {
                        // The wait timer runs while walking too. If a 3-second timer is picked and
                        // the walk takes 2 seconds, the monster waits 1 second. A walk longer than
                        // the timer picks a new point on arrival.
                        _timer -= dt;
                        if (FlatDistance(transform.position, _wanderTarget) < 0.5f)
                        {
                            Move(Vector3.zero, 0f);
                            if (_timer <= 0f) PickWanderPoint();
                        }
                        else
                        {
                            MoveTowards(_wanderTarget, moveSpeed * 0.4f);
                        }
                    }
                    break;

                case State.Chase:
                    // The leash is measured from home, not from the player, so a kited monster
                    // turns back once 22 units from home.
                    if (!hasTarget || distToHome > leashRadius || World.IsSafe(_target.Position))
                    {
                        _state = State.Return;
                        break;
                    }
                    if (distToTarget <= attackRange)
                    {
                        // Only this single turn step happens before the strike. Face is not called
                        // again during the wind-up, so the strike goes where it faces now.
                        Face(_target.Position);
                        _state = State.Windup;
                        _timer = windup;
                        Move(Vector3.zero, 0f);
                    }
                    else
                    {
                        MoveTowards(_target.Position, moveSpeed);
                    }
                    break;

                case State.Windup:
                    _timer -= dt;
                    // With windup 0.9, after 0.45 seconds the progress is 0.5 and the disc is half
                    // size.
                    ShowTelegraph(1f - _timer / windup);
                    // Moving at zero speed still applies gravity.
                    Move(Vector3.zero, 0f);
                    if (_timer <= 0f)
                    {
                        Strike();
                        ShowTelegraph(0f);
                        _state = State.Recover;
                        _timer = recover;
                    }
                    break;

                case State.Recover:
                    _timer -= dt;
                    Move(Vector3.zero, 0f);
                    if (_timer <= 0f) _state = hasTarget ? State.Chase : State.Return;
                    break;

                case State.Return:
                    // Heals half of max health per second, about two seconds from empty to full.
                    Health.Heal(Health.maxHealth * 0.5f * dt, false); // heals quickly on the way home
                    if (distToHome < 0.8f)
                    {
                        Health.ResetFull();
                        _state = State.Idle;
                        PickWanderPoint();
                    }
                    else
                    {
                        // Walks home at 1.5 times speed, and no player can re-aggro it until it
                        // reaches home and turns idle.
                        MoveTowards(_home, moveSpeed * 1.5f);
                    }
                    break;
            }
        }

        /// <summary>Drags the monster to a point and provokes it; a network client asks the host to do it.</summary>
        public void PullTo(Vector3 point)
        {
            // A client with a spawned NetEnemy only forwards the pull. Without one, it applies the
            // pull locally.
            NetEnemy net = GetComponent<NetEnemy>();
            if (NetSession.IsClientOnly && net != null && net.IsSpawned)
            {
                net.RequestPull(point);
                return;
            }
            if (_state == State.Dead) return;
            // The controller is disabled around the move so its own position tracking does not
            // override the teleport.
            _cc.enabled = false;                              // CharacterController needs this around teleports
            transform.position = new Vector3(point.x, transform.position.y, point.z);
            _cc.enabled = true;
            // A pull interrupts a wind-up.
            if (_state == State.Windup) { ShowTelegraph(0f); _state = State.Recover; _timer = recover; }
            else if (_state == State.Idle || _state == State.Return)
            {
                // It goes for the player nearest the point it was dragged to.
                _target = PlayerTargets.Nearest(point, leashRadius);
                // A chasing or recovering monster keeps its current target after a pull.
                if (_target != null) _state = State.Chase;
            }
        }

        void Strike()
        {
            // The hit zone is centred telegraphForward ahead, matching the disc. It allows 0.3
            // extra so players at the disc's edge still get hit.
            Vector3 origin = transform.position + transform.forward * telegraphForward;
            foreach (IPlayerTarget target in PlayerTargets.All.ToArray()) // copy: a hit may change the list
                if (target.Alive && FlatDistance(origin, target.Position) <= telegraphRadius + 0.3f)
                    target.Hit(attackDamage, gameObject);
        }

        /// <summary>
        /// Hiding every renderer also hides the telegraph disc. Disabling the controller turns Move
        /// into a no-op until Respawn.
        /// </summary>
        void OnDied(GameObject killer)
        {
            _state = State.Dead;
            _timer = respawnSeconds;
            ShowTelegraph(0f);
            foreach (Renderer r in _renderers) r.enabled = false;
            _cc.enabled = false;

            // In a networked session NetEnemy may share the rewards; otherwise they are paid here.
            NetEnemy net = GetComponent<NetEnemy>();
            // A true result from ShareRewards means NetEnemy handles payment, and this machine
            // pays nothing.
            if (net != null && net.ShareRewards()) return;
            GiveRewardLocally();
        }

        /// <summary>Host-side: what this machine pays when one of its monsters dies.</summary>
        public void GiveRewardLocally()
        {
            // Listeners hear of the kill before the rewards are added. Rewards go to the local
            // PlayerStats instance, not to the killer.
            Killed?.Invoke(this);
            PlayerStats stats = PlayerStats.Instance;
            if (stats != null)
            {
                stats.AddXp(xpReward);
                // The int Random.Range excludes its upper bound, hence the +1.
                stats.AddRupees(UnityEngine.Random.Range(minRupees, maxRupees + 1));
                if (GetComponent<WorldBoss>() == null && UnityEngine.Random.value < World.MonsterTokenChance) stats.AddTorvonoTokens(1);
            }
        }

        /// <summary>Client-side resync with a network host: pop back awake at home, full health.</summary>
        public void ResetLocal()
        {
            // A null controller means Awake has not run yet. In that case the call does nothing.
            if (_cc == null) return;
            _target = null;
            Respawn();
        }

        /// <summary>Client-side mirror of a network-host monster (alive or dead, and how charged its
        /// telegraph should look).</summary>
        public void ShowRemote(bool dead, float telegraphProgress)
        {
            // Only Dead or Idle is set, since a client never runs the state machine. This is
            // enough for IsDead and IsAlerted to report correctly.
            _state = dead ? State.Dead : State.Idle;
            foreach (Renderer r in _renderers)
            {
                // The telegraph disc is not a body part.
                if (r != null && (telegraph == null || !r.transform.IsChildOf(telegraph)))
                    r.enabled = !dead;
            }
            // The controller is toggled only when it differs, to avoid re-enabling it every sync.
            if (_cc.enabled == dead) _cc.enabled = !dead;
            ShowTelegraph(dead ? 0f : telegraphProgress);
        }

        void Respawn()
        {
            // Restores the pose recorded in Start and makes every renderer visible again.
            transform.SetPositionAndRotation(_home, _homeRotation);
            _cc.enabled = true;
            foreach (Renderer r in _renderers) r.enabled = true;
            Health.ResetFull();
            ShowTelegraph(0f);
            _state = State.Idle;
            PickWanderPoint();
        }

        void PickWanderPoint()
        {
            // A uniform point in a disc of wanderRadius around home, at home's height.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * wanderRadius;
            _wanderTarget = _home + new Vector3(offset.x, 0f, offset.y);
            _timer = UnityEngine.Random.Range(1.5f, 4f);
        }

        void MoveTowards(Vector3 point, float speed)
        {
            Vector3 toTarget = point - transform.position;
            toTarget.y = 0f;
            // A flat direction of zero length normalizes to zero, so a monster standing on its
            // point only falls.
            Move(toTarget.normalized, speed);
            Face(point);
        }

        void Move(Vector3 dir, float speed)
        {
            if (!_cc.enabled) return;
            _cc.Move((dir * speed + Vector3.up * _verticalVelocity) * Time.deltaTime);
        }

        void Face(Vector3 point)
        {
            Vector3 forward = point - transform.position;
            forward.y = 0f;
            // Skips near-zero vectors, for which LookRotation has no direction. The turn rate is
            // capped at 540 degrees per second.
            if (forward.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(forward), 540f * Time.deltaTime);
        }

        void ShowTelegraph(float progress)
        {
            TelegraphProgress = progress;
            if (telegraph == null) return;
            bool on = progress > 0f;
            telegraph.gameObject.SetActive(on);
            if (!on) return;
            // The disc grows to full width at progress 1. With radius 2.6 at progress 0.5, it is
            // 2.6 wide.
            float diameter = telegraphRadius * 2f * Mathf.Clamp01(progress);
            telegraph.localScale = new Vector3(diameter, 0.02f, diameter);
        }

        /// <summary>
        /// Every range, leash and hit check ignores height, so players above or below still count.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
