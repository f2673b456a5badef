/*
 * Moves the object each frame along a sine wave of the given period, shifted by phase as a
 * fraction of a cycle. By default it slides between its start position and start plus offset. When
 * swingAngle is positive, it instead swings around pivot at ropeLength and stretches an optional
 * rope transform between them. The displacement applied each frame is exposed through Delta.
 */
using UnityEngine;

namespace Torvono.Puzzles
{
    // Must run before the controller so its movement has already been
    // applied (and its delta read) by the time we ride along.
    [DefaultExecutionOrder(-50)]
    public class MovingPlatform : MonoBehaviour
    {
        [Header("Slide")]
        public Vector3 offset = new Vector3(0f, 0f, 4f);
        public float period = 4f;
        [Range(0f, 1f)] public float phase;

        [Header("Swing (used when swingAngle > 0)")]
        public float swingAngle;
        public Vector3 swingAxis = Vector3.right;
        public Vector3 pivot;
        public float ropeLength = 5f;
        public Transform rope;

        public Vector3 Delta { get; private set; }

        private Vector3 _start;

        private void Awake() => _start = transform.position;

        private void Update()
        {
            float t = Mathf.Sin((Time.time / period + phase) * Mathf.PI * 2f);
            Vector3 target;
            if (swingAngle > 0f)
            {
                target = pivot + Quaternion.AngleAxis(swingAngle * t, swingAxis) * Vector3.down * ropeLength;
                UpdateRope(target);
            }
            else
            {
                // (t + 1) * 0.5 maps the sine from -1..1 onto 0..1, so with offset (0, 0, 4) the
                // platform travels between its start and 4 units along z.
                target = _start + offset * ((t + 1f) * 0.5f);
            }

            // Delta is measured from the actual previous position, so the first frame includes any
            // jump from the scene position onto the path.
            Delta = target - transform.position;
            transform.position = target;
        }

        private void UpdateRope(Vector3 plank)
        {
            if (rope == null) return;
            Vector3 a = pivot;
            Vector3 b = plank + Vector3.up * 0.1f;
            Vector3 d = a - b;
            rope.position = (a + b) * 0.5f;
            // The rope sits at the pivot-to-plank midpoint and is aligned so its local up points
            // from the plank end toward the pivot.
            rope.rotation = Quaternion.FromToRotation(Vector3.up, d);
            rope.localScale = new Vector3(0.07f, d.magnitude * 0.5f, 0.07f);
        }
    }
}
