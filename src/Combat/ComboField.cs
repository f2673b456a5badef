using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Combat
{
    /// <summary>
    /// A patch of an element laid on the ground. A sea field heals players standing
    /// in it; a sun field burns enemies. Casting another element through a field
    /// sets off a combo.
    /// </summary>
    public class ComboField : MonoBehaviour
    {
        public FieldType type;
        public float radius = 4f;
        public float tickDamage = 8f;
        public float tickHeal = 10f;

        public GameObject owner;

        public bool remote;

        /// <summary>Every live patch of element, so a cast can be tested against
        /// all of them in one pass.</summary>
        public static readonly List<ComboField> Active = new List<ComboField>();

        public void Begin(FieldType fieldType, Vector3 groundPoint, float fieldRadius, float seconds,
            GameObject fieldOwner, bool remoteCopy = false)
        {
            type = fieldType;
            remote = remoteCopy;
            radius = fieldRadius;
            owner = fieldOwner;
            _until = Time.time + seconds;
            // A zero tick makes the first heal or burn land on the first Update.
            _tick = 0f;
            // Lifted slightly off the ground. Scale is the diameter, so a radius of 4 makes the
            // field 8 wide.
            transform.position = groundPoint + Vector3.up * 0.07f;
            transform.localScale = new Vector3(radius * 2f, 0.02f, radius * 2f);
            gameObject.SetActive(true);
        }

        public bool Contains(Vector3 point)
        {
            Vector3 d = point - transform.position;
            d.y = 0f;
            // Flat test: height is ignored.
            return d.magnitude <= radius;
        }

        /// <summary>Is any part of a straight line of flight through this field? A projectile can
        /// cross a patch between two frames and end up well past it, so a cast is tested against
        /// the whole of its path rather than only against where it lands.</summary>
        public bool Crosses(Vector3 a, Vector3 b)
        {
            var centre = new Vector2(transform.position.x, transform.position.z);
            var p = new Vector2(a.x, a.z);
            var seg = new Vector2(b.x, b.z) - p;
            // Projects the centre onto the path, clamped to its ends. A path under 0.01 units long
            // is treated as its start point.
            float t = seg.sqrMagnitude > 1e-4f
                ? Mathf.Clamp01(Vector2.Dot(centre - p, seg) / seg.sqrMagnitude) : 0f;
            return Vector2.Distance(centre, p + seg * t) <= radius;
        }

        /// <summary>
        /// Active holds only enabled fields, so pooled, inactive ones are never tested.
        /// </summary>
        void OnEnable() => Active.Add(this);
        void OnDisable() => Active.Remove(this);

        float _until, _tick;

        void Update()
        {
            // Expiry only disables the object, which hands it back to the pool.
            if (Time.time > _until) { gameObject.SetActive(false); return; }

            // A slight pulse in size.
            float pulse = 1f + Mathf.Sin(Time.time * 4f) * 0.02f;
            transform.localScale = new Vector3(radius * 2f * pulse, 0.02f, radius * 2f * pulse);

            _tick -= Time.deltaTime;
            if (_tick > 0f) return;
            // One heal or burn per second while the field lives.
            _tick = 1f;

            // Sea fields heal on every machine, remote copies included.
            if (type == FieldType.Sea)
            {
                foreach (var h in Object.FindObjectsByType<Health>(FindObjectsSortMode.None))
                    if (h.team == Team.Player && Contains(h.transform.position))
                        h.Heal(tickHeal, true);
            }
            else if (!remote)
            {
                // A field a remote player laid hurts nobody here: their machine is the
                // authority on that hit.
                var team = owner != null && owner.TryGetComponent<Health>(out var h) ? h.team : Team.Player;
                // Burns in all directions out to the radius, never crits, and spares the owner's
                // team. An owner without Health counts as a player.
                CombatUtil.HitArc(transform.position, Vector3.forward, radius, 180f, tickDamage, team, owner, false);
            }
        }
    }
}
