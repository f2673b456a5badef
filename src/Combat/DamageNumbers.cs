/*
 * Keeps a shared list of floating texts for hits, heals, evades, blocks and combos. Spawn only
 * appends, each entry stamped with Time.time, so whatever draws the list can compare an entry's
 * age with Lifetime.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Combat
{
    /// <summary>
    /// Floating numbers over whatever was hit. Entries are collected here, each with the
    /// time it appeared, and drawn elsewhere.
    /// </summary>
    public static class DamageNumbers
    {
        public struct Entry
        {
            public Vector3 Position;
            public string Text;
            public Color Color;
            /// <summary>
            /// Scaled game time, so an entry does not age while the game is paused.
            /// </summary>
            public float Time;
            /// <summary>
            /// Set for crits and combo messages.
            /// </summary>
            public bool Big;
        }

        /// <summary>
        /// In seconds.
        /// </summary>
        public const float Lifetime = 1f;

        public static readonly Color HitColor    = new Color(1f, 1f, 1f);
        public static readonly Color CritColor   = new Color(1f, 0.82f, 0.25f);
        /// <summary>
        /// Used for any damage to a Player-team Health and for Drain, whether or not it was a crit.
        /// </summary>
        public static readonly Color HurtColor   = new Color(1f, 0.35f, 0.3f);
        /// <summary>
        /// Shown for both "Evade" and "Block".
        /// </summary>
        public static readonly Color EvadeColor  = new Color(0.75f, 0.95f, 1f);
        public static readonly Color XpColor     = new Color(0.78f, 0.6f, 1f);
        public static readonly Color MoneyColor  = new Color(0.95f, 0.78f, 0.45f);
        public static readonly Color HealColor   = new Color(0.45f, 1f, 0.55f);
        public static readonly Color ComboColor  = new Color(0.55f, 0.95f, 1f);

        public static readonly List<Entry> Active = new List<Entry>();

        /// <summary>
        /// The jitter is up to 0.35 units on the ground plane and leaves the height unchanged.
        /// </summary>
        public static void Spawn(Vector3 position, string text, Color color, bool big = false)
        {
            // A little horizontal spread keeps overlapping numbers readable.
            Vector2 jitter = Random.insideUnitCircle * 0.35f;
            Active.Add(new Entry
            {
                Position = position + new Vector3(jitter.x, 0f, jitter.y),
                Text = text,
                Color = color,
                Time = Time.time,
                Big = big,
            });
        }
    }
}
