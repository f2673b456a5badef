/*
 * Keeps one shared record of which feat ids are earned and the running point total, plus the
 * title, Arabic text, points and time of the latest unlock for a toast to read. Unlock counts an
 * id only once. Restore replaces the set and total from saved data and leaves the latest-unlock
 * fields alone. Reset clears everything and pushes LastTime back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Game
{
    /// <summary>
    /// High-score points for feats, and the toast that says a feat was just won.
    /// </summary>
    public static class Achievements
    {
        public static int Points { get; private set; }
        public static string LastTitle { get; private set; }
        public static string LastArabic { get; private set; }
        public static int LastPoints { get; private set; }
        /// <summary>
        /// Starts far in the past, and Reset puts it back there, so Time.time minus this is large
        /// before any unlock.
        /// </summary>
        public static float LastTime { get; private set; } = -100f;

        private static readonly HashSet<string> Earned = new HashSet<string>();

        public static bool Has(string id) => Earned.Contains(id);

        /// <summary>Returns false if it was already earned.</summary>
        public static bool Unlock(string id, string title, string arabic, int points)
        {
            // HashSet.Add returns false for an id already held, so a repeat unlock changes neither
            // the points nor the toast fields.
            if (!Earned.Add(id)) return false;
            Points += points;
            LastTitle = title;
            LastArabic = arabic;
            LastPoints = points;
            LastTime = Time.time;
            Debug.Log($"[Torvono] Achievement: {title} (+{points} AP)");
            return true;
        }

        /// <summary>
        /// A fresh copy each call, so callers cannot change the earned set through it.
        /// </summary>
        public static List<string> All => new List<string>(Earned);

        public static void Restore(IEnumerable<string> ids, int points)
        {
            Earned.Clear();
            if (ids != null) foreach (var id in ids) Earned.Add(id);
            // A null id list leaves the set empty, and a negative saved total becomes 0.
            Points = Mathf.Max(0, points);
        }

        public static void Reset()
        {
            Earned.Clear();
            Points = 0;
            LastTime = -100f;
        }
    }
}
