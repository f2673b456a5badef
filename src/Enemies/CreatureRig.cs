/*
 * Animates a creature's rig in LateUpdate from how far its transform moved since the previous
 * frame, so the gait follows whatever moved it. Horizontal speed is smoothed and drives a shared
 * phase. Legs and snake segments swing on that phase, then the body height is set by motion style.
 * When the creature belongs to an EnemyAI, its telegraph progress lowers a flier while it charges
 * a strike.
 */
using UnityEngine;

namespace Torvono.Enemies
{
    /// <summary>Gives a creature movement by motion style:
    /// walkers swing their leg pivots in counter-phase, snakes sway their body segments side to
    /// side, fliers flap their wings fast, floaters hover and rock. Speed comes from the moving
    /// root's position delta, so the gait shows only while the creature is really moving.</summary>
    public class CreatureRig : MonoBehaviour
    {
        /// <summary>
        /// Walk and Slither share the default body bob. Only Fly and Float get their own height
        /// handling.
        /// </summary>
        public enum Motion { Walk, Slither, Fly, Float }

        public Motion motion;
        [Tooltip("Leg pivots, front-left, front-right, back-left, back-right (any number; neighbours swing opposite).")]
        public Transform[] legs;
        [Tooltip("Snake body segments (head first): they sway side to side.")]
        public Transform[] segments;
        public Transform wingL, wingR;
        [Tooltip("The model (child of the creature): raised for fliers and floaters.")]
        public Transform body;
        /// <summary>
        /// Height above the body's resting local y at which a Fly body hovers when calm.
        /// </summary>
        public float hoverHeight = 2.2f;
        /// <summary>
        /// Peak leg swing in degrees about the local x axis.
        /// </summary>
        public float stride = 30f;

        EnemyAI _ai;
        Vector3 _last;
        float _speed;
        float _phase;
        /// <summary>
        /// Body's local y at Awake. Every height offset is added to it, so the model's authored
        /// placement is kept.
        /// </summary>
        float _rest;

        void Awake()
        {
            // Searches this object and its parents. It may find none, in which case charge stays
            // 0.
            _ai = GetComponentInParent<EnemyAI>();
            _last = transform.position;
            if (body != null) _rest = body.localPosition.y;
        }

        void LateUpdate()
        {
            // The floor keeps the speed division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 delta = transform.position - _last;          // the movement since last frame
            _last = transform.position;
            // Height changes such as falling or hovering are ignored, so only ground travel counts
            // as speed.
            delta.y = 0f;
            float speed = delta.magnitude / dt;
            // Exponential smoothing at a rate of 10 per second. At 60 fps about 15% of the gap
            // closes each frame, so one-frame jitters don't toggle the gait.
            _speed = Mathf.Lerp(_speed, speed, 1f - Mathf.Exp(-10f * dt));
            bool moving = _speed > 0.3f;
            // While moving, the phase rate rises from 6 to 14 rad/s as speed goes from 1 to 7. At
            // a smoothed speed of 4 it is 10 rad/s. When still, it drifts at 2 rad/s for the idle
            // sway.
            _phase += dt * (moving ? Mathf.Lerp(6f, 14f, Mathf.InverseLerp(1f, 7f, _speed)) : 2f);
            float swing = Mathf.Sin(_phase);
            float charge = _ai != null ? _ai.TelegraphProgress : 0f;  // 0 when calm

            if (legs != null)
                for (int i = 0; i < legs.Length; i++)
                {
                    if (legs[i] == null) continue;
                    // This sign pattern gives +1, -1, -1, +1 for indices 0 to 3, so diagonal legs
                    // swing together. The pattern then repeats every four legs.
                    float dir = i % 2 == 0 == (i / 2 % 2 == 0) ? 1f : -1f;
                    legs[i].localRotation = Quaternion.Euler(moving ? dir * swing * stride : 0f, 0f, 0f);
                }

            if (segments != null)
                for (int i = 0; i < segments.Length; i++)
                {
                    if (segments[i] == null) continue;
                    Vector3 p = segments[i].localPosition; // keep the rig's spacing
                    // Each segment lags 0.9 rad behind the one before it, so a wave runs down the
                    // body. The factor min(1, i*0.5) is 0 for the head, 0.5 for the next segment
                    // and 1 for the rest.
                    p.x = Mathf.Sin(_phase * 1.3f - i * 0.9f) * (moving ? 0.18f : 0.06f)
                          * Mathf.Min(1f, i * 0.5f);      // the head stays put
                    segments[i].localPosition = p;
                }

            // Wing flapping also lives below this point, so with no body assigned the wings stay
            // still.
            if (body == null) return;
            Vector3 bp = body.localPosition;
            switch (motion)
            {
                case Motion.Fly:
                    float wingAngle = Mathf.Sin(Time.time * (moving ? 14f : 9f)) * 35f;
                    if (wingL != null) wingL.localRotation = Quaternion.Euler(0f, 0f, wingAngle);
                    if (wingR != null) wingR.localRotation = Quaternion.Euler(0f, 0f, -wingAngle);
                    // As the telegraph charges from 0 to 1, the flier drops from hoverHeight to
                    // 0.2 above rest. It dives toward its strike and then rises back.
                    bp.y = _rest + Mathf.Lerp(hoverHeight, 0.2f, charge) + Mathf.Sin(Time.time * 2f) * 0.15f;
                    break;
                case Motion.Float:
                    bp.y = _rest + 0.35f + Mathf.Sin(Time.time * 1.6f) * 0.2f;
                    body.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.time * 0.7f) * 8f, 0f);
                    break;
                default:
                    // Bobs twice per swing cycle, once per footfall, and only while moving.
                    bp.y = _rest + (moving ? Mathf.Abs(swing) * 0.04f : 0f);
                    break;
            }
            body.localPosition = bp;
        }
    }
}
