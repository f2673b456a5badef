using Torvono.Combat;
using Torvono.Game;
using UnityEngine;

namespace Torvono.Housing
{
    /// <summary>
    /// A volume of ground the player can rest in.  Entering it earns the Rested
    /// buff for 30 minutes; on a plot, only while the player may use it.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class RestZone : MonoBehaviour
    {
        /// <summary>
        /// With a plot set, the zone works only while the plot is usable, so a lapsed lease stops
        /// the bonus.
        /// </summary>
        public HomePlot plot;                 // null = always open
        private float _nextAllowed;

        private void OnTriggerEnter(Collider other)
        {
            var buffs = other.GetComponent<Buffs>();
            // One cooldown per zone, not per player: after any grant, nobody gets rested here for
            // 60 seconds.
            if (buffs == null || Time.time < _nextAllowed) return;
            if (plot != null && !plot.CanUse) return;
            _nextAllowed = Time.time + 60f;
            bool already = buffs.Has(Buffs.Kind.Rested);
            // Re-entering refreshes the buff but only announces it when it was not already active.
            buffs.Add(Buffs.Kind.Rested, 1800f);
            if (!already) PrototypeHUD.Show("Home sweet home. Rested: +10% XP for 30 minutes.", 3f);
        }
    }
}
