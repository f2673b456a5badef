using System;
using UnityEngine;

namespace Torvono.Combat
{
    /// <summary>Element fields laid on the ground and expanding rings. Casting another
    /// element through a field sets off a combo.</summary>
    public class CombatVfx : MonoBehaviour
    {
        /// <summary>Pools of fields and rings, reused in place.</summary>
        public ComboField[] seaFields;
        public ComboField[] sunFields;
        public LineRenderer[] rings;
        public Material seaRing, sunRing, goldRing;

        /// <summary>
        /// Set in Awake, so the last CombatVfx to wake is the one used.
        /// </summary>
        public static CombatVfx Instance { get; private set; }

        float[] _ringStart, _ringRadius;
        Vector3[] _ringCentre;

        // Tests read this to confirm a combo actually fired in play.
        public static int CombosTriggered { get; private set; }

        /// <summary>
        /// Raised only for fields laid here, with type, ground point, radius and seconds, so the
        /// party can lay remote copies.
        /// </summary>
        public static event System.Action<FieldType, Vector3, float, float> LocalFieldPlaced;
        public static event System.Action<Vector3, float, float> LocalAreaHeal;

        void Awake()
        {
            Instance = this;
            // Static, so it restarts at zero whenever a new CombatVfx wakes.
            CombosTriggered = 0;
            // These arrays run parallel to rings and are indexed by slot.
            _ringStart = new float[rings.Length];
            _ringRadius = new float[rings.Length];
            _ringCentre = new Vector3[rings.Length];
            foreach (var r in rings) r.gameObject.SetActive(false);
        }

        // A remote field is a copy of one another player laid; it deals no damage here.
        public ComboField SpawnField(FieldType type, Vector3 groundPoint, float radius,
            float seconds, GameObject owner, bool remote = false)
        {
            // Any type other than Sea draws from the sun pool.
            var pool = type == FieldType.Sea ? seaFields : sunFields;
            ComboField field = null;
            foreach (var f in pool)
                if (!f.gameObject.activeSelf) { field = f; break; }
            // With every slot in use a remote copy is dropped; a local field takes a
            // local slot first, and the first slot as a last resort.
            if (field == null && remote) return null;
            if (field == null)
                foreach (var f in pool)
                    if (!f.remote) { field = f; break; }
            // Begin overwrites whatever field held this slot, so that field ends early.
            if (field == null) field = pool[0];
            field.Begin(type, groundPoint, radius, seconds, owner, remote);
            // Only locally laid fields are announced to the rest of the party.
            if (!remote) LocalFieldPlaced?.Invoke(type, groundPoint, radius, seconds);
            return field;
        }

        /// <summary>One-off expanding line, e.g. an AoE telegraph turning red.</summary>
        public void Ring(Vector3 centre, float radius, Material material)
        {
            // With every ring busy, slot 0 is restarted with the new ring.
            int slot = 0;
            for (int i = 0; i < rings.Length; i++)
                if (!rings[i].gameObject.activeSelf) { slot = i; break; }

            var line = rings[slot];
            line.sharedMaterial = material;
            line.gameObject.SetActive(true);
            _ringStart[slot] = Time.time;
            _ringRadius[slot] = radius;
            _ringCentre[slot] = centre;
        }

        void Update()
        {
            for (int slot = 0; slot < rings.Length; slot++)
            {
                var line = rings[slot];
                if (!line.gameObject.activeSelf) continue;

                // A ring lives 0.45 s. Age runs from 0 to 1 over that time.
                float age = (Time.time - _ringStart[slot]) / 0.45f;
                if (age >= 1f) { line.gameObject.SetActive(false); continue; }

                // Ease-out growth. At age 0.5 the ring is already 75% of the way from 0.3 to its
                // full radius.
                float r = Mathf.Lerp(0.3f, _ringRadius[slot], 1f - (1f - age) * (1f - age));
                // The line thins from 0.35 to 0.05 as it grows.
                line.widthMultiplier = Mathf.Lerp(0.35f, 0.05f, age);

                int n = line.positionCount;
                for (int i = 0; i < n; i++)
                {
                    // Points are spaced evenly round the circle, 0.4 above the centre. The
                    // LineRenderer's positionCount decides how many there are.
                    float a = i * Mathf.PI * 2f / n;
                    line.SetPosition(i, _ringCentre[slot] + new Vector3(Mathf.Cos(a) * r, 0.4f, Mathf.Sin(a) * r));
                }
            }
        }

        /// <summary>Cast a non-matching element at a boss and see whether it walks into a
        /// field. Returns the combo's name, or null.</summary>
        public static string TryCombo(Finisher finisher, Vector3 at, GameObject user, Vector3? from = null)
        {
            ComboField field = null;
            foreach (var f in ComboField.Active)
                if (finisher == Finisher.Projectile && from.HasValue ? f.Crosses(from.Value, at) : f.Contains(at))
                    { field = f; break; }
            // With no field or no user, nothing is applied, counted or shown.
            if (field == null || user == null) return null;

            var health = user.GetComponent<Health>();
            var buffs = user.GetComponent<Buffs>();
            // A user without Health is treated as a player.
            var team = health != null ? health.team : Team.Player;

            string name;
            switch (field.type)
            {
                case FieldType.Sea:   // water: healing combos
                    // Finishers not named here fall to the default branch.
                    switch (finisher)
                    {
                        case Finisher.Blast: name = "Healing Wave";   HealPlayersAround(at, 6f, 40f); break;
                        case Finisher.Leap:  name = "Cleansing Splash"; HealPlayersAround(at, 4f, 25f); break;
                        case Finisher.Whirl: name = "Healing Spray";  HealPlayersAround(at, 6f, 30f); break;
                        case Finisher.Projectile: name = "Healing Beats"; buffs?.Add(Buffs.Kind.HealingBeats, 6f); break;
                        default:             name = "Burning Beats";  buffs?.Add(Buffs.Kind.BurningBeats, 6f); break;
                    }
                    break;

                default:              // sun: boons and damage
                    switch (finisher)
                    {
                        case Finisher.Blast: name = "Sun Might"; buffs?.Add(Buffs.Kind.Might, 10f); break;
                        case Finisher.Leap:  name = "Fire Armor"; buffs?.Add(Buffs.Kind.FireArmor, 8f); break;
                        case Finisher.Whirl:
                            name = "Sparks";
                            // All round the cast point, out to 6 units, 18 damage each, with the
                            // user as source and crits allowed.
                            CombatUtil.HitArc(at, Vector3.forward, 6f, 180f, 18f, team, user);
                            break;
                        default: name = "Burning Beats"; buffs?.Add(Buffs.Kind.BurningBeats, 6f); break;
                    }
                    break;
            }

            // Counted only once a field was found and a combo applied.
            CombosTriggered++;
            DamageNumbers.Spawn(user.transform.position + Vector3.up * 3.4f, "Combo: " + name + "!",
                DamageNumbers.ComboColor, true);
            // Without an instance the combo still applies; only the ring is skipped.
            if (Instance != null)
                Instance.Ring(at, 5f, field.type == FieldType.Sea ? Instance.seaRing : Instance.sunRing);
            return name;
        }

        public static void HealPlayersAround(Vector3 at, float radius, float amount)
        {
            // Heal the players here, then let the rest of the party know so it reaches theirs.
            HealLocalPlayersAround(at, radius, amount);
            // Raised after the local heal, so players here are healed once whether or not anyone
            // listens.
            LocalAreaHeal?.Invoke(at, radius, amount);
        }

        public static void HealLocalPlayersAround(Vector3 at, float radius, float amount)
        {
            // Scans every Health in the scene on each call. Only the Player team within the flat
            // radius is healed, and Heal skips the dead.
            foreach (var h in UnityEngine.Object.FindObjectsByType<Health>(FindObjectsSortMode.None))
            {
                if (h.team != Team.Player) continue;
                var p = h.transform.position - at;
                p.y = 0f;
                if (p.magnitude <= radius) h.Heal(amount, true);
            }
        }
    }
}
