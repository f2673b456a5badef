using System;
using UnityEngine;

namespace Torvono.Combat
{
    public class Health : MonoBehaviour
    {
        public Team team = Team.Enemy;
        public float maxHealth = 100f;
        public float regenPerSecond = 0f;
        public float regenDelay = 5f;
        public float numberHeight = 2.4f;

        /// <summary>
        /// Starts far in the past, so regen isn't held back at spawn.
        /// </summary>
        float _lastHitTime = -100f;

        public event Action<float, GameObject> Damaged;
        public event Action<GameObject> Died;

        /// <summary>
        /// Multiplies damage taken.
        /// </summary>
        public float IncomingMultiplier { get; set; } = 1f;

        /// <summary>When either returns true, the hit is refused; a block also
        /// raises Blocked with whoever hit us.</summary>
        public Func<bool> IsInvulnerable;
        public Func<bool> IsBlocking;

        /// <summary>Lets a hit be handed to the machine that owns this character instead of
        /// being taken here. Return true when somebody else has it.</summary>
        public static Func<Health, float, GameObject, bool, bool> Intercept;

        public event Action<GameObject> Blocked;

        public float Current { get; private set; }
        public bool IsDead => Current <= 0f;
        /// <summary>
        /// A max of zero or less gives 0 rather than dividing.
        /// </summary>
        public float Fraction => maxHealth > 0f ? Current / maxHealth : 0f;

        void Awake()
        {
            Current = maxHealth;
        }

        void Update()
        {
            if (IsDead || regenPerSecond <= 0f || Current >= maxHealth)
                return;
            // Regen waits regenDelay seconds after the last landed hit.
            if (Time.time - _lastHitTime < regenDelay)
                return;
            Current = Mathf.Min(maxHealth, Current + regenPerSecond * Time.deltaTime);
        }

        /// <returns>false if the hit was refused (blocked or invulnerable)</returns>
        public bool TakeDamage(float amount, GameObject source, bool crit = false)
        {
            // Dead targets refuse every hit, and callers count it as not landed.
            if (IsDead) return false;

            // Intercept runs before evade, block and the multiplier. A hit it claims returns true
            // with nothing applied or shown here.
            if (Intercept != null && Intercept(this, amount, source, crit)) return true;

            Vector3 at = transform.position + Vector3.up * numberHeight;

            if (IsInvulnerable != null && IsInvulnerable())
            {
                DamageNumbers.Spawn(at, "Evade", DamageNumbers.EvadeColor);
                return false;
            }
            if (IsBlocking != null && IsBlocking())
            {
                DamageNumbers.Spawn(at, "Block", DamageNumbers.EvadeColor);
                Blocked?.Invoke(source);
                return false;
            }

            // The multiplier applies only after evade and block. E.g. 20 damage at 1.5 takes 30.
            amount *= IncomingMultiplier;
            // Clamped at zero, so overkill leaves Current at 0 and IsDead true.
            Current = Mathf.Max(0f, Current - amount);
            _lastHitTime = Time.time;

            // Player damage always shows in the hurt colour, crit or not.
            var color = team == Team.Player ? DamageNumbers.HurtColor
                      : crit ? DamageNumbers.CritColor : DamageNumbers.HitColor;
            DamageNumbers.Spawn(at, Mathf.RoundToInt(amount).ToString(), color, crit);

            Damaged?.Invoke(amount, source);
            // Fires once, because later hits are refused by the IsDead check.
            if (IsDead) Died?.Invoke(source);
            return true;
        }

        /// <summary>Take whatever the authoritative machine says this character has.</summary>
        public void Sync(float current) => Current = Mathf.Clamp(current, 0f, maxHealth);

        /// <summary>Lose health outside a hit: no evade, block or multiplier applies, the
        /// regen delay is not restarted and no Damaged event is raised.</summary>
        public void Drain(float amount)
        {
            if (IsDead || amount <= 0f) return;
            Current = Mathf.Max(0f, Current - amount);
            DamageNumbers.Spawn(transform.position + Vector3.up * numberHeight,
                Mathf.RoundToInt(amount).ToString(), DamageNumbers.HurtColor, big: false);
            if (IsDead) Died?.Invoke(null);
        }

        public void Heal(float amount, bool showNumber = false)
        {
            if (IsDead) return;
            float before = Current;
            Current = Mathf.Min(maxHealth, Current + amount);
            // Shows only what was actually gained. At full health nothing is shown.
            if (showNumber && Current > before)
                DamageNumbers.Spawn(transform.position + Vector3.up * numberHeight,
                    "+" + Mathf.RoundToInt(Current - before), DamageNumbers.HealColor);
        }

        public void ResetFull() => Current = maxHealth;

        public void SetMax(float value, bool fill = false)
        {
            maxHealth = value;
            // Without fill, Current is cut down to the new max but never raised.
            Current = fill ? maxHealth : Mathf.Min(Current, maxHealth);
        }
    }
}
