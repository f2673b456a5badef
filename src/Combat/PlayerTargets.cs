using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Combat
{
    /// <summary>Every thing an enemy can be after, so a monster can pick between
    /// several players.</summary>
    public static class PlayerTargets
    {
        /// <summary>
        /// Nothing here adds or removes entries. Nearest skips those not Alive.
        /// </summary>
        public static readonly List<IPlayerTarget> All = new List<IPlayerTarget>();

        /// <summary>The nearest living player within the given distance.</summary>
        public static IPlayerTarget Nearest(Vector3 from, float within)
        {
            IPlayerTarget best = null;
            // Starting at within means nothing beyond it is ever picked. On equal distance the
            // later entry wins.
            float bestDist = within;
            foreach (var target in All)
            {
                if (!target.Alive) continue;
                float d = Flat(from, target.Position);
                if (d > bestDist) continue;
                bestDist = d;
                best = target;
            }
            return best;
        }

        /// <summary>
        /// Ignores height.
        /// </summary>
        public static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }

    /// <summary>A player backed by a Health component, as far as anything that fights
    /// is concerned.</summary>
    public sealed class HealthTarget : IPlayerTarget
    {
        readonly Health _health;

        public HealthTarget(Health health) { _health = health; }

        public Vector3 Position => _health.transform.position;
        /// <summary>
        /// The null check also covers a destroyed Health, which Unity compares equal to null.
        /// </summary>
        public bool Alive => _health != null && _health.isActiveAndEnabled && !_health.IsDead;

        /// <summary>
        /// TakeDamage's result is dropped, so a refused hit looks the same as a landed one to the
        /// caller.
        /// </summary>
        public void Hit(float damage, GameObject source) => _health.TakeDamage(damage, source);
    }
}
