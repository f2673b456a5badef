/*
 * Runs the player's fighting each frame: endurance regen, enemy targeting, movement locks, and the
 * running whirl and leap, then dodge, heal and skill-slot input. SetClass builds nine Skill
 * objects for the class. Each one wraps a closure over the private helpers (Swing, Aim, Strike,
 * Blast and others), so every skill shares the same swing timing, aim and damage scaling. Swing is
 * the one place that writes the swing state: HumanoidRig reads it through SwingProgress and
 * IsWhirling, and the network hears it through Swung. Awake must run first, because it hooks the
 * dodge window, the brace block and the strike-back into Health.
 */
using System;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Crafting;
using Torvono.Enemies;
using UnityEngine;

namespace Torvono.Player
{
    /// <summary>
    /// The player's fighting: the held attack chain (1), the skill slots (2 3 4 5 7 8 9 0),
    /// the full heal (6) and the dodge (V) of the chosen class, with endurance for dodges.
    /// Lists the player among the targets enemies hunt.
    /// </summary>
    [RequireComponent(typeof(ThirdPersonController), typeof(Buffs))]
    public class PlayerCombat : MonoBehaviour, ICombatPose
    {
        /// <summary>One slot on the skill bar: its key, names, cooldown and effect.</summary>
        public class Skill
        {
            public string Key { get; }
            public string Name { get; }
            public string ArabicName { get; }
            readonly float _cooldown;
            readonly Action _use;
            float _readyAt;

            /// <summary>
            /// Only this file builds skills, so every slot's effect is a closure over this
            /// PlayerCombat.
            /// </summary>
            internal Skill(string key, string name, string arabicName, float cooldown, Action use)
            {
                Key = key;
                Name = name;
                ArabicName = arabicName;
                _cooldown = cooldown;
                _use = use;
            }

            /// <summary>Seconds until it can be used again.</summary>
            public float Remaining => Mathf.Max(0f, _readyAt - Time.time);
            /// <summary>The part of the cooldown still to run: 1 just used, 0 ready.</summary>
            public float Fraction => _cooldown > 0f ? Remaining / _cooldown : 0f;

            /// <summary>
            /// _readyAt starts at 0, so every skill is ready at the start; e.g. a 10 s skill used 4
            /// s ago has Remaining 6 and Fraction 0.6.
            /// </summary>
            internal void TryUse()
            {
                if (Remaining > 0f) return;
                // The ready time is set before the effect runs, so an effect that throws still
                // spends the cooldown; a 0 s cooldown leaves Remaining at 0, so the attack slot
                // can repeat every frame.
                _readyAt = Time.time + _cooldown;
                _use();
            }
        }

        /// <summary>
        /// With a 50 cost and 10 per second regen, a full 100 bar allows two dodges back to back,
        /// and one spent dodge comes back in 5 s.
        /// </summary>
        public float maxEndurance = 100f;
        public float dodgeCost = 50f;
        const float EnduranceRegen = 10f;   // per second

        public PlayerClass CurrentClass { get; private set; }
        /// <summary>Keys 1 2 3 4 5 (attacks), 7 8 9 (buffs), 0 (elite); slot n of
        /// TorvonoInput.SkillSlotPressed is Skills[n].</summary>
        public Skill[] Skills { get; private set; }
        public Skill HealSkill { get; private set; }
        public float Endurance { get; private set; }

        /// <summary>Raised on every swing with its kind (the slot used), length and chain step.</summary>
        public event Action<int, float, int> Swung;

        /// <summary>
        /// E.g. a 0.6 s swing 0.3 s in gives 0.5; before or after the swing it gives -1, which
        /// HumanoidRig reads as no swing. The 0.01 floor avoids a divide by zero before any swing
        /// has started.
        /// </summary>
        public float SwingProgress
        {
            get { float t = (Time.time - _swingStart) / Mathf.Max(0.01f, _swingLength); return t >= 0f && t <= 1f ? t : -1f; }
        }
        public int SwingKind { get; private set; }
        public int ChainStep { get; private set; }
        /// <summary>
        /// Whirl sets _whirlUntil, and Update strikes around the player until it passes.
        /// </summary>
        public bool IsWhirling => Time.time < _whirlUntil;

        Health _health;
        Buffs _buffs;
        ThirdPersonController _controller;
        CharacterController _cc;
        PlayerStats _stats;
        Equipment _gear;
        /// <summary>
        /// The wrapper put into PlayerTargets.All; the same instance is removed, so it is made once
        /// here.
        /// </summary>
        HealthTarget _target;
        /// <summary>
        /// The slot being used, set in Update before TryUse so Swing can report it as SwingKind.
        /// </summary>
        int _slot;
        /// <summary>
        /// _swingStart starts at -10 so no swing counts as running or chainable at the start.
        /// </summary>
        float _swingStart = -10f, _swingLength;
        float _whirlUntil, _whirlTick, _whirlRadius, _whirlDamage;
        bool _leaping;
        float _leapDamage;
        float _braceUntil, _invulnerableUntil;
        /// <summary>
        /// The class health bonus currently counted in maxHealth, kept so SetClass applies only the
        /// change.
        /// </summary>
        float _bonusHealth;

        public static string ClassName(PlayerClass playerClass) => playerClass.ToString();

        void Awake()
        {
            _health = GetComponent<Health>();
            _buffs = GetComponent<Buffs>();
            _controller = GetComponent<ThirdPersonController>();
            _cc = GetComponent<CharacterController>();
            _stats = GetComponent<PlayerStats>();
            _gear = GetComponent<Equipment>();
            _target = new HealthTarget(_health);
            // A dodge sets _invulnerableUntil and Brace sets _braceUntil; Health asks these each
            // time it is hit.
            _health.IsInvulnerable = () => Time.time < _invulnerableUntil;
            _health.IsBlocking = () => Time.time < _braceUntil;
            _health.Blocked += StrikeBack;
            // Back at the checkpoint, a fallen player stands up again.
            _controller.Respawned += () => { if (_health.IsDead) _health.ResetFull(); };
            Endurance = maxEndurance;
            // The heal lives outside Skills because it has its own key and is the same for every
            // class.
            HealSkill = new Skill("6", "Full Heal", "شفاء كامل", 15f, () => _health.Heal(_health.maxHealth, true));
            // Applies the default class so Skills is never null when Update first runs.
            SetClass(CurrentClass);
        }

        /// <summary>
        /// Update adds the target again once the component is enabled and not Vanished.
        /// </summary>
        void OnDisable() => PlayerTargets.All.Remove(_target);

        /// <summary>Takes a class: its skills, and the Nokhatha's extra health and toughness.</summary>
        public void SetClass(PlayerClass playerClass)
        {
            CurrentClass = playerClass;
            Skills = ClassSkills(playerClass);
            // Only the change of bonus is applied, as armour does.
            float bonus = playerClass == PlayerClass.Nokhatha ? 40f : 0f;
            // E.g. maxHealth 100 becoming Nokhatha: SetMax(100 + 40 - 0) = 140 and heal 40;
            // switching away: SetMax(140 + 0 - 40) = 100 with no heal.
            _health.SetMax(_health.maxHealth + bonus - _bonusHealth);
            if (bonus > _bonusHealth) _health.Heal(bonus - _bonusHealth);
            _bonusHealth = bonus;
            // Set outright, not by change, so switching classes never stacks it.
            _buffs.Toughness = playerClass == PlayerClass.Nokhatha ? 0.85f : 1f;
        }

        /// <summary>
        /// Each array holds nine skills in key order 1 2 3 4 5 7 8 9 0, so Skills[0] is the held
        /// attack and Skills[5] is key 7. Any class other than Diver or Nahham gets the anchor set.
        /// </summary>
        Skill[] ClassSkills(PlayerClass playerClass)
        {
            switch (playerClass)
            {
                case PlayerClass.Diver:
                    return new[]
                    {
                        new Skill("1", "Pearl Slash", "ضربة اللولو", 0f, () => Melee(0.3f, 2.6f, 10f)),
                        new Skill("2", "Wave Leap", "قفزة الموج", 8f, () => WaveLeap(24f)),
                        new Skill("3", "Whirlpool", "الدوّامة", 10f, () => Whirl(1.5f, 3f, 8f)),
                        new Skill("4", "Lunge", "الطعنة", 6f, () => DashStrike(5f, 22f)),
                        new Skill("5", "Oyster Split", "فلق المحار", 10f, () => { Swing(0.45f); Aim(4f); Strike(2.8f, 45f, 38f); }),
                        BuffSkill("7", Buffs.Kind.Swiftness, "سرعة", 30f, 10f),
                        BuffSkill("8", Buffs.Kind.Might, "قوة", 30f, 10f),
                        BuffSkill("9", Buffs.Kind.Vanished, "اختفاء", 40f, 6f),
                        new Skill("0", "Pearl Storm", "عاصفة اللولو", 40f, () => Whirl(3f, 4f, 12f)),
                    };
                case PlayerClass.Nahham:
                    return new[]
                    {
                        new Skill("1", "Drumbeat", "دقّة الطبل", 0f, Drumbeat),
                        new Skill("2", "Sea Field", "حقل البحر", 12f, () => Field(FieldType.Sea, transform.position, 4f, 8f)),
                        new Skill("3", "Sun Field", "حقل الشمس", 12f, () => Field(FieldType.Sun, Ahead(Aim(14f), 6f), 4f, 8f)),
                        new Skill("4", "Ya Maal", "يا مال", 25f, () => { _buffs.Add(Buffs.Kind.YaMaal, 10f); _health.Heal(30f, true); }),
                        new Skill("5", "Thunder Beat", "دقّة الرعد", 10f, () => { Swing(0.6f); Blast(transform.position, 5f, 18f); }),
                        BuffSkill("7", Buffs.Kind.Regeneration, "تجدد", 30f, 10f),
                        BuffSkill("8", Buffs.Kind.Swiftness, "سرعة", 30f, 10f),
                        BuffSkill("9", Buffs.Kind.Protection, "حماية", 30f, 8f),
                        new Skill("0", "Fjiri", "فجري", 45f, () => { Field(FieldType.Sea, transform.position, 6f, 12f); _buffs.Add(Buffs.Kind.Protection, 12f); }),
                    };
                default:
                    return new[]
                    {
                        new Skill("1", "Anchor Swing", "ضربة الأنجر", 0f, () => Melee(0.6f, 3f, 16f, true)),
                        new Skill("2", "Hull Breaker", "كاسر البدن", 8f, () => { Swing(0.7f); Aim(4f); Blast(Ahead(null, 1.6f), 2.2f, 40f); }),
                        new Skill("3", "Haul In", "السحب", 12f, () => HaulIn(10f)),
                        new Skill("4", "Brace", "التحصّن", 15f, () => _braceUntil = Time.time + 3f),
                        new Skill("5", "Ram", "الصدمة", 8f, () => DashStrike(6f, 26f)),
                        BuffSkill("7", Buffs.Kind.Protection, "حماية", 30f, 8f),
                        BuffSkill("8", Buffs.Kind.Might, "قوة", 30f, 10f),
                        BuffSkill("9", Buffs.Kind.Regeneration, "تجدد", 30f, 10f),
                        new Skill("0", "Drop Anchor", "إلقاء الأنجر", 40f, () => { Swing(0.9f); Blast(transform.position, 5f, 45f); }),
                    };
            }
        }

        /// <summary>
        /// The English name comes from Buffs.Label, so a buff skill shows the same name as its
        /// buff.
        /// </summary>
        Skill BuffSkill(string key, Buffs.Kind kind, string arabicName, float cooldown, float seconds) =>
            new Skill(key, Buffs.Label(kind), arabicName, cooldown, () => _buffs.Add(kind, seconds));

        void Update()
        {
            float dt = Time.deltaTime;
            Endurance = Mathf.Min(maxEndurance, Endurance + EnduranceRegen * dt);

            // Enemies hunt the player unless Vanished.
            if (_buffs.Has(Buffs.Kind.Vanished)) PlayerTargets.All.Remove(_target);
            else if (!PlayerTargets.All.Contains(_target)) PlayerTargets.All.Add(_target);

            bool swinging = Time.time < _swingStart + _swingLength;
            bool bracing = Time.time < _braceUntil;
            _controller.BuffSpeedMultiplier = _buffs.SpeedMultiplier;
            // A swing or brace halves speed and holds facing, so an aimed strike stays pointed at
            // its target.
            _controller.SpeedMultiplier = swinging || bracing ? 0.5f : 1f;
            _controller.RotationLocked = swinging || bracing;

            // Whirl sets _whirlTick to 0, so the first strike lands on the next frame and then
            // every 0.25 s; a 1.5 s whirl gives about six strikes.
            if (IsWhirling)
            {
                _whirlTick -= dt;
                if (_whirlTick <= 0f)
                {
                    _whirlTick = 0.25f;
                    Strike(_whirlRadius, 180f, _whirlDamage);
                }
            }
            // The landing is found when the controller's leap ends; this runs before the death
            // check, so a leap already in the air still lands its hit.
            if (_leaping && !_controller.IsLeaping)
            {
                // Landed: the leap finisher.
                _leaping = false;
                Strike(3f, 180f, _leapDamage);
                CombatVfx.TryCombo(Finisher.Leap, transform.position, gameObject);
                Ring(transform.position, 3f);
            }

            // A dead player keeps regenerating and finishes any running whirl, but takes no new
            // input.
            if (_health.IsDead) return;
            if (TorvonoInput.DodgePressed && Endurance >= dodgeCost)
            {
                Endurance -= dodgeCost;
                _invulnerableUntil = Time.time + 0.45f;
                // Dodges along the move input, not the facing, with 0.45 s of invulnerability
                // against a 0.3 s dash.
                _controller.Dash(_controller.MoveDirection, 5f, 0.3f);
            }
            if (TorvonoInput.HealPressed) HealSkill.TryUse();
            int slot = TorvonoInput.SkillSlotPressed;
            // Slot 0 is the held attack: it only repeats while the attack is held and no swing,
            // whirl or leap is running. Other slots are limited by their cooldowns alone.
            if (slot == 0 && (!TorvonoInput.AttackHeld || swinging || IsWhirling || _leaping)) return;
            _slot = slot;
            Skills[slot].TryUse();
        }

        /// <summary>Starts a swing of the skill in use and tells the network.</summary>
        void Swing(float length, int step = 0)
        {
            SwingKind = _slot;
            ChainStep = step;
            _swingStart = Time.time;
            _swingLength = length;
            // Sent after the state is set, so listeners reading SwingKind or ChainStep see the new
            // swing.
            Swung?.Invoke(_slot, length, step);
        }

        /// <summary>The next step of the 3-swing chain: it carries on within half a second of
        /// the last chain swing, else starts over.</summary>
        int NextStep() =>
            SwingKind == 0 && Time.time - (_swingStart + _swingLength) < 0.5f ? (ChainStep + 1) % 3 : 0;

        /// <summary>
        /// E.g. base 10 at power 1.2, a 1.5 buff multiplier and a plain weapon (1) deals 18; a
        /// missing PlayerStats counts as level 1.
        /// </summary>
        float Damage(float amount) => amount
            * World.PlayerPower(_stats != null ? _stats.Level : 1)
            * _buffs.DamageMultiplier
            * (_gear != null ? _gear.WeaponMultiplier(CurrentClass) : 1f);

        /// <summary>Turns to the nearest enemy ahead within range, if any.</summary>
        Health Aim(float range)
        {
            Health target = CombatUtil.FindTarget(transform.position, transform.forward, range, _health.team);
            // Turns only when a target is found; otherwise the facing and any later strike keep
            // the current forward.
            if (target != null) _controller.FaceDirection(target.transform.position - transform.position);
            return target;
        }

        /// <summary>The target's position, or a point straight ahead.</summary>
        Vector3 Ahead(Health target, float distance) =>
            target != null ? target.transform.position : transform.position + transform.forward * distance;

        /// <summary>
        /// An arc around the current forward, so it follows whatever turn Aim just made.
        /// </summary>
        void Strike(float range, float halfAngle, float damage) => CombatUtil.HitArc(transform.position,
            transform.forward, range, halfAngle, Damage(damage), _health.team, gameObject);

        void Blast(Vector3 at, float radius, float damage)
        {
            // A 180 half-angle covers the full circle around the blast point.
            CombatUtil.HitArc(at, transform.forward, radius, 180f, Damage(damage), _health.team, gameObject);
            CombatVfx.TryCombo(Finisher.Blast, at, gameObject);
            Ring(at, radius);
        }

        void Ring(Vector3 at, float radius)
        {
            if (CombatVfx.Instance != null) CombatVfx.Instance.Ring(at, radius, CombatVfx.Instance.goldRing);
        }

        /// <summary>A melee chain swing; the third hits half again as hard. The anchor's are
        /// blasts in front.</summary>
        void Melee(float length, float range, float damage, bool blast = false)
        {
            // The step is worked out before Swing resets the timing, because NextStep reads the
            // previous swing.
            int step = NextStep();
            Swing(length, step);
            // Aims 2 m past reach so the player turns toward enemies just out of range.
            Aim(range + 2f);
            // E.g. Pearl Slash's 10 becomes 15 on the third swing, before Damage scales it.
            if (step == 2) damage *= 1.5f;
            // E.g. range 3: a blast centred 1.5 m ahead with radius 1.8, so it reaches just past
            // the player's position.
            if (blast) Blast(Ahead(null, range / 2f), range / 2f + 0.3f, damage);
            else Strike(range, 60f, damage);
        }

        /// <summary>Two drum beats thrown at the target (projectile finishers), then a boom on
        /// it (blast finisher).</summary>
        void Drumbeat()
        {
            int step = NextStep();
            Swing(0.45f, step);
            Vector3 from = transform.position;
            // The target's position, or 14 m straight ahead when nothing is in range.
            Vector3 at = Ahead(Aim(14f), 14f);
            // The boom reaches further than a beat.
            float reach = step == 2 ? 2.5f : 0.6f;
            // A field's combo rides on the beats: a sea field's heal round the drummer, a sun field's
            // burn on what they hit.
            if (_buffs.Has(Buffs.Kind.HealingBeats)) CombatVfx.HealPlayersAround(from, 4f, 10f);
            if (_buffs.Has(Buffs.Kind.BurningBeats))
                CombatUtil.HitArc(at, transform.forward, reach, 180f, 8f, _health.team, gameObject, false);
            if (step == 2)
            {
                // The boom's 14 is scaled inside Blast, and it returns before the beat's
                // projectile finisher.
                Blast(at, reach, 14f);
                return;
            }
            CombatUtil.HitArc(at, transform.forward, reach, 180f, Damage(9f), _health.team, gameObject);
            CombatVfx.TryCombo(Finisher.Projectile, at, gameObject, from);
        }

        void WaveLeap(float damage)
        {
            Health target = Aim(10f);
            // Lands 1.2 m short of the target along the facing, or 6 m ahead when nothing is in
            // reach.
            Vector3 landing = target != null
                ? target.transform.position - transform.forward * 1.2f
                : transform.position + transform.forward * 6f;
            Swing(0.6f);
            _controller.Leap(landing, 2.5f);
            // The damage is held until Update sees the landing, then dealt in a 3 m circle.
            _leaping = true;
            _leapDamage = damage;
        }

        void Whirl(float seconds, float radius, float damage)
        {
            _whirlUntil = Time.time + seconds;
            _whirlTick = 0f;
            _whirlRadius = radius;
            _whirlDamage = damage;
            // Radius and damage are kept, so the ticks in Update use the values of the latest
            // whirl.
            CombatVfx.TryCombo(Finisher.Whirl, transform.position, gameObject);
        }

        void DashStrike(float distance, float damage)
        {
            Swing(0.3f);
            Aim(distance + 1f);
            // The hit is dealt at the start, before the dash; reaching distance + 0.5 in a narrow
            // 25 degree cone covers the path ahead.
            Strike(distance + 0.5f, 25f, damage);
            _controller.Dash(transform.forward, distance, 0.25f);
        }

        void Field(FieldType type, Vector3 at, float radius, float seconds)
        {
            // Laid on the ground under the player's feet level.
            at.y = transform.position.y + _cc.center.y - _cc.height / 2f;
            if (CombatVfx.Instance != null) CombatVfx.Instance.SpawnField(type, at, radius, seconds, gameObject);
        }

        /// <summary>Drags every living enemy within range to the player's side.</summary>
        void HaulIn(float range)
        {
            Swing(0.5f);
            Vector3 at = transform.position;
            foreach (EnemyAI enemy in EnemyAI.All)
            {
                Vector3 away = enemy.transform.position - at;
                away.y = 0f;
                // Each enemy stops 1.5 m from the player on the side it came from; one standing
                // exactly on the player has no direction and is pulled onto the player's position.
                if (!enemy.IsDead && away.magnitude <= range) enemy.PullTo(at + away.normalized * 1.5f);
            }
            Ring(at, range);
        }

        /// <summary>A braced block hits back at whoever struck.</summary>
        void StrikeBack(GameObject source)
        {
            // Only an attacker with Health on another team is hit back, with a base 15 scaled like
            // any other strike.
            if (source != null && source.TryGetComponent(out Health other) && other.team != _health.team)
                other.TakeDamage(Damage(15f), gameObject);
        }
    }
}
