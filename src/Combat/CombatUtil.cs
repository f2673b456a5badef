/*
 * Static helpers that look for enemies of a team around a point with one physics overlap query
 * into a shared 64-slot buffer. HitArc damages each distinct living opponent inside a horizontal
 * arc and may roll a critical hit. FindTarget instead returns one opponent in a cone, scored by
 * distance and angle. Both measure directions on the ground plane only.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Combat
{
    public static class CombatUtil
    {
        public const float CritChance   = 0.15f;
        public const float CritMultiplier = 1.5f;

        /// <summary>
        /// Shared by both methods. Colliders beyond the first 64 the query finds are not
        /// considered.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[64];
        /// <summary>
        /// A character with several colliders appears once per collider, so a failed Add skips the
        /// repeats and each Health is hit at most once.
        /// </summary>
        private static readonly HashSet<Health> Seen = new HashSet<Health>();

        /// <summary>Deal damage to every enemy in range, within an arc, once each.</summary>
        public static int HitArc(Vector3 origin, Vector3 forward, float range, float halfAngle,
            float damage, Team attackerTeam, GameObject source, bool canCrit = true)
        {
            int found = Physics.OverlapSphereNonAlloc(origin, range, Buffer, ~0, QueryTriggerInteraction.Ignore);
            Seen.Clear();
            int hits = 0;
            forward.y = 0f;

            for (int i = 0; i < found; i++)
            {
                var health = Buffer[i].GetComponentInParent<Health>();
                if (health == null || health.team == attackerTeam || health.IsDead || !Seen.Add(health))
                    continue;

                Vector3 to = health.transform.position - origin;
                to.y = 0f;
                // Within 1.2 units the arc check is skipped, because the direction to a target you
                // stand on is unreliable.
                bool pointBlank = to.sqrMagnitude < 1.2f * 1.2f;   // standing right on it

                // A halfAngle of 180 or more hits the full circle, as ComboField and CombatVfx
                // pass.
                if (halfAngle < 180f && !pointBlank && Vector3.Angle(forward, to) > halfAngle)
                    continue;

                bool crit = canCrit && Random.value < CritChance;
                // With 20 damage, a crit deals 30. A refused hit (evade or block) is not counted.
                if (health.TakeDamage(crit ? damage * CritMultiplier : damage, source, crit))
                    hits++;
            }

            return hits;
        }

        /// <summary>Nearest enemy ahead within a cone, so the attacker does not need
        /// facing perfectly aligned.</summary>
        public static Health FindTarget(Vector3 origin, Vector3 forward, float range,
            Team attackerTeam, float maxAngle = 70f)
        {
            int found = Physics.OverlapSphereNonAlloc(origin, range, Buffer, ~0, QueryTriggerInteraction.Ignore);
            Health best = null;
            float bestScore = float.MaxValue;
            forward.y = 0f;

            for (int i = 0; i < found; i++)
            {
                var health = Buffer[i].GetComponentInParent<Health>();
                if (health == null || health.team == attackerTeam || health.IsDead)
                    continue;

                Vector3 to = health.transform.position - origin;
                to.y = 0f;
                // A target under 0.1 units away counts as dead ahead.
                float angle = to.sqrMagnitude > 0.01f ? Vector3.Angle(forward, to) : 0f;
                if (angle > maxAngle) continue;

                // Favour closer, then more central.
                float score = to.magnitude + angle * 0.05f;
                // For example, 4 units at 40 degrees scores 6, so a target 5.5 units away at 0
                // degrees (score 5.5) wins.
                if (score < bestScore) { bestScore = score; best = health; }
            }

            return best;
        }
    }
}
