/*
 * Tracks timed buffs as absolute end times in one dictionary keyed by kind. Add and Eat write that
 * dictionary, and Has, Remaining, Active and the multiplier properties read it. Expired entries
 * stay stored and simply fail the time check. Each frame Update pushes a damage-taken factor into
 * the Health component cached in Awake, and applies once-a-second heals while the healing buffs
 * last.
 */
using System.Collections.Generic;
using Torvono.Core;
using UnityEngine;

namespace Torvono.Combat
{
    /// <summary>
    /// Timed ability and food buffs on an avatar. Stats are read from the
    /// multipliers; protection lowers the damage taken.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public class Buffs : MonoBehaviour
    {
        /// <summary>
        /// Multiplies the damage-taken factor on every frame, on top of any armor buff.
        /// </summary>
        public float Toughness { get; set; } = 1f;

        public enum Kind
        {
            Might,          // 20% damage
            FireArmor,      // 30% damage taken
            YaMaal,         // 25% speed and 15% damage
            BurningBeats,
            HealingBeats,
            Swiftness,      // 25% speed
            Protection,     // 30% damage taken
            Regeneration,   // 6 health per second
            Vanished,
            FoodMachboos,   // 15% damage        } only one food
            FoodHarees,     //  3 health/s       } is active at a time — a new meal
            FoodLuqaimat,   // 15% speed         } pushes the old one out.
            FoodGahwa,      // 15% XP
            Rested,         // 10% XP
        }

        /// <summary>
        /// This depends on the enum order: the four food kinds are contiguous, so Rested after
        /// FoodGahwa is not food.
        /// </summary>
        public static bool IsFood(Kind k) => k >= Kind.FoodMachboos && k <= Kind.FoodGahwa;

        public void Eat(Kind food, float seconds)
        {
            // Only one food at a time: a new meal replaces any other.
            foreach (var other in new[] { Kind.FoodMachboos, Kind.FoodHarees,
                                          Kind.FoodLuqaimat, Kind.FoodGahwa })
                _until.Remove(other);
            // A new meal always sets its own end time, even if the same food had longer left.
            _until[food] = Time.time + seconds;
        }

        Health _health;
        float _regenTick, _foodRegenTick;

        void Awake() => _health = GetComponent<Health>();

        public void Add(Kind kind, float seconds)
        {
            float until = Time.time + seconds;
            // Re-adding a buff never shortens it: 10 s left followed by Add(5) keeps the 10 s.
            if (!_until.TryGetValue(kind, out float end) || end < until)   // keep the longer
                _until[kind] = until;
        }

        /// <summary>
        /// The comparison is strict, so a buff ends exactly at its stored time.
        /// </summary>
        public bool Has(Kind kind) => _until.TryGetValue(kind, out float end) && Time.time < end;
        public float Remaining(Kind kind) => _until.TryGetValue(kind, out float end)
            ? Mathf.Max(0, end - Time.time) : 0;

        /// <summary>
        /// All three stack: 1.20 × 1.15 × 1.15 ≈ 1.587.
        /// </summary>
        public float DamageMultiplier => (Has(Kind.Might) ? 1.20f : 1f)
                                       * (Has(Kind.YaMaal) ? 1.15f : 1f)
                                       * (Has(Kind.FoodMachboos) ? 1.15f : 1f);
        /// <summary>
        /// YaMaal and Swiftness share one 1.25 factor; with Luqaimat the speed factor is 1.4375.
        /// </summary>
        public float SpeedMultiplier => ((Has(Kind.YaMaal) || Has(Kind.Swiftness)) ? 1.25f : 1f)
                                       * (Has(Kind.FoodLuqaimat) ? 1.15f : 1f);

        void Update()
        {
            // FireArmor and Protection don't stack, so both together still give 0.7. With
            // Toughness 0.9 the result is 0.63.
            _health.IncomingMultiplier = (Has(Kind.FireArmor) || Has(Kind.Protection) ? 0.7f : 1f) * Toughness;

            // Regeneration and harees heal once a second.
            if (Has(Kind.Regeneration))
            {
                _regenTick -= Time.deltaTime;
                // The tick starts at zero, so the first heal lands on the first frame the buff is
                // active. It is zeroed while the buff is absent, so a new buff heals at once too.
                if (_regenTick <= 0) { _regenTick = 1f; _health.Heal(6f, true); }
            }
            else _regenTick = 0;
            if (Has(Kind.FoodHarees))
            {
                _foodRegenTick -= Time.deltaTime;
                if (_foodRegenTick <= 0) { _foodRegenTick = 1f; _health.Heal(3f, false); }
            }
        }

        public IEnumerable<(Kind kind, float left)> Active()
        {
            // Time.time is read for each item as the lazy enumeration is walked.
            foreach (var kv in _until)
                if (Time.time < kv.Value)
                    yield return (kv.Key, kv.Value - Time.time);
        }

        readonly Dictionary<Kind, float> _until = new Dictionary<Kind, float>();

        public static string Label(Kind kind)
        {
            switch (kind)
            {
                case Kind.Might: return "Might";
                case Kind.FireArmor: return "Fire Armor";
                case Kind.YaMaal: return "Ya Maal";
                case Kind.BurningBeats: return "Burning Beats";
                case Kind.HealingBeats: return "Healing Beats";
                case Kind.Swiftness: return "Swiftness";
                case Kind.Protection: return "Protection";
                case Kind.Regeneration: return "Regeneration";
                case Kind.FoodMachboos: return "Machboos (+15% damage)";
                case Kind.FoodHarees: return "Harees (+3 health/s)";
                case Kind.FoodLuqaimat: return "Luqaimat (+15% speed)";
                case Kind.FoodGahwa: return "Gahwa & dates (+15% XP)";
                case Kind.Rested: return "Rested (+10% XP)";
                // Any kind without its own case, including Vanished, falls through to "Vanished".
                default: return "Vanished";
            }
        }
    }
}
