namespace Torvono.Mounts
{
    using UnityEngine;

    /// <summary>
    /// A walk and a gallop for a mount's legs, neck and tail.
    ///
    /// The step rate comes straight from how fast the body is actually going, measured from its
    /// movement each frame.
    /// </summary>
    public class HorseRig : MonoBehaviour
    {
        public Transform legFL, legFR, legBL, legBR, neck, tail;

        Vector3 _last;
        float _speed;
        float _phase;

        /// <summary>
        /// Resetting here keeps the first frame after enabling from reading a teleport as speed.
        /// </summary>
        void OnEnable() => _last = transform.position;

        void LateUpdate()
        {
            // this runs after the body has been moved for the frame, which is the only
            // honest way to read how fast it got there
            var dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var delta = transform.position - _last;
            _last = transform.position;
            // Only ground speed counts, so climbing or falling does not make the legs gallop.
            delta.y = 0f;

            var now = delta.magnitude / dt;
            // Exponential smoothing with a rate of 10 per second. At 60 fps each frame moves about
            // 15% toward the new reading.
            _speed = Mathf.Lerp(_speed, now, 1f - Mathf.Exp(-10f * dt));

            // standing still, the legs don't keep walking — and the phase is held, not reset, so a
            // mount that pauses between gallops doesn't snap back into step from rest
            const float calm = 0.4f;
            var moving = _speed > calm;
            // The step rate scales from 6 to 14 rad/s as speed goes from 2 to 16 units/s. Below 2
            // it stays at 6.
            if (moving) _phase += dt * Mathf.Lerp(6f, 14f, Mathf.InverseLerp(2f, 16f, _speed));

            var stride = Mathf.Sin(_phase);          // -1..1, which way the pair swings
            var crosswise = Mathf.Cos(_phase);
            // The leg swing grows from 18° to 38° over the same 2 to 16 speed range.
            var swing = moving ? Mathf.Lerp(18f, 38f, Mathf.InverseLerp(2f, 16f, _speed)) : 0f;

            // Diagonal pairs move together: front-left with back-right, front-right with
            // back-left.
            Leg(legFL, stride * swing);
            Leg(legBR, stride * swing);
            Leg(legFR, -stride * swing);
            Leg(legBL, -stride * swing);

            // the head nods with the stride and sways slowly at rest; the tail lifts when moving
            if (neck) neck.localRotation = Quaternion.Euler(35f + (moving ? crosswise * 6f : Mathf.Sin(Time.time * 0.8f) * 4f), 0f, 0f);
            if (tail) tail.localRotation = Quaternion.Euler(30f + (moving ? 25f : 0f), Mathf.Sin(Time.time * 2.3f) * 15f, 0f);
        }

        static void Leg(Transform leg, float angle)
        {
            if (leg) leg.localRotation = Quaternion.Euler(angle, 0f, 0f);
        }
    }
}
