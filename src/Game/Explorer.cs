/*
 * Tracks which waypoints the player has found, which is what makes them teleport targets. Awake
 * seeds the set with the waymarked waypoints, and Update polls the player's position four times a
 * second to find new ones. Discover grants the rewards for a newly found waypoint, and Restore
 * rebuilds the set from a saved journal. Found and Restore are the save and load pair, and both
 * keep the waymarked waypoints in the set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Game
{
    /// <summary>Discovering a waypoint makes it teleportable (it's "found").
    /// Waymarked waypoints are known from the start.
    /// Approaching one marks it and unlocks an achievement.</summary>
    public class Explorer : MonoBehaviour
    {
        /// <summary>
        /// Waypoint names; a HashSet so that each name counts once toward KnownCount.
        /// </summary>
        private readonly HashSet<string> _found = new HashSet<string>();
        /// <summary>
        /// Game time before which Update skips its proximity scan.
        /// </summary>
        private float _nextCheck;

        public static Explorer Instance { get; private set; }

        private void Awake()
        {
            // Set on every Awake, so the most recently awakened Explorer is the one others reach.
            Instance = this;
            Achievements.Reset();
            foreach (var wp in Torvono.Core.World.Waypoints)
                if (wp.Known) _found.Add(wp.Name);     // waymarked from the start
        }

        public bool Knows(string waypoint) => _found.Contains(waypoint);
        public int KnownCount => _found.Count;

        private void Update()
        {
            // Limits the scan to one pass every 0.25 s instead of every frame.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.25f;
            var p = Player.PlayerStats.Instance;
            if (p == null) return;
            Vector3 pos = p.transform.position;
            foreach (var wp in Torvono.Core.World.Waypoints)
            {
                if (_found.Contains(wp.Name)) continue;
                // The distance uses only x and z, so height difference never blocks discovery.
                var d = new Vector2(pos.x - wp.Position.x, pos.z - wp.Position.z);
                if (d.magnitude <= Torvono.Core.World.DiscoverRadius) Discover(wp);
            }
        }

        public void Discover(Torvono.Core.World.Waypoint wp)
        {
            // Add returns false for a name already in the set, so rewards are granted at most once
            // per waypoint.
            if (!_found.Add(wp.Name)) return;
            Achievements.Unlock("discover:" + wp.Name, "Discovered " + wp.Name, "اكتشفت " + wp.Arabic,
                wp.IsVillage ? 10 : 5);
            Player.PlayerStats.Instance?.AddXp(wp.IsVillage ? 150 : 50);
            PrototypeHUD.Show($"Teleport unlocked: {wp.Name}\nYou can now travel here from any teleport or the map (M).", 4f);
            // Checked after the add, so finding the last missing village unlocks the achievement
            // here.
            bool allVillages = true;
            foreach (var w in Torvono.Core.World.Waypoints)
                if (w.IsVillage && !_found.Contains(w.Name)) allVillages = false;
            if (allVillages)
                Achievements.Unlock("all-villages", "Wanderer of Kuwait", "رحال الكويت", 25);
        }

        // ---- for saving the journal ----
        public List<string> Found => new List<string>(_found);
        public void Restore(IEnumerable<string> names)
        {
            // Restore never calls Discover, so loading a journal grants no XP or achievements, and
            // null names leave only the waymarked waypoints.
            _found.Clear();
            foreach (var wp in Torvono.Core.World.Waypoints)
                if (wp.Known) _found.Add(wp.Name);      // waymarks never disappear
            if (names != null) foreach (var n in names) _found.Add(n);
        }
    }
}
