/*
 * Runs one timed gather on the player. Begin refuses spent nodes and starts while one is already
 * running, dismounts a rider, then refuses if the bag is full. Otherwise it records the start time
 * and position, turns toward the node and sets the rig's pose. Each frame Update cancels on drift,
 * move input or a spent node, and harvests when Progress reaches 1. Any damage cancels through the
 * Health.Damaged handler attached in Awake.
 */
using UnityEngine;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Mounts;
using Torvono.Game;
using Torvono.Player;

namespace Torvono.Gathering
{
    /// <summary>
    /// Works a node: a short wind-up (the rig swings at it) and the material
    /// goes to the bag. Starting dismounts the rider; a full bag never starts.
    /// Moving off, being hit or the node going empty stops it.
    /// </summary>
    [RequireComponent(typeof(Inventory))]
    public class Gatherer : MonoBehaviour
    {
        public HumanoidRig rig;

        private Inventory _bag;
        private ThirdPersonController _controller;
        private Vector3 _startPosition;
        private float _start;

        public GatherNode Current { get; private set; }
        /// <summary>
        /// With gatherSeconds 1.6, 0.8 seconds in gives 0.5; the value is clamped to 0 to 1.
        /// </summary>
        public float Progress => Current == null ? 0f
            : Mathf.Clamp01((Time.time - _start) / Current.gatherSeconds);
        public bool IsGathering => Current != null;

        private void Awake()
        {
            _bag = GetComponent<Inventory>();
            _controller = GetComponent<ThirdPersonController>();
            var health = GetComponent<Health>();
            if (health != null)
                health.Damaged += (amount, source) => Cancel();
        }

        public void Begin(GatherNode node)
        {
            if (node == null || !node.IsReady || IsGathering) return;

            var rider = GetComponent<Rider>();
            // The dismount happens before the bag check, so a full bag still leaves the rider on
            // foot.
            if (rider != null && rider.IsMounted) rider.Dismount();

            if (_bag.IsFull)
            {
                PrototypeHUD.Show("Your bag is full!");
                return;
            }

            Current = node;
            _start = Time.time;
            _startPosition = transform.position;
            if (_controller != null) _controller.FaceDirection(node.transform.position - transform.position);
            if (rig != null) rig.gathering = PoseFor(node.kind);
        }

        public static GatherPose PoseFor(NodeKind kind) => kind switch
        {
            NodeKind.Palm or NodeKind.Sidr or NodeKind.Arfaj => GatherPose.Chop,
            NodeKind.CoralRock => GatherPose.Strike,
            NodeKind.ClayPit => GatherPose.ScoopClay,
            _ => GatherPose.Scoop,
        };

        public void Cancel()
        {
            Current = null;
            if (rig != null) rig.gathering = GatherPose.None;
        }

        private void Update()
        {
            if (Current == null) return;

            var drift = transform.position - _startPosition;
            // Height is ignored, so falling or stepping up does not count as moving off.
            drift.y = 0f;
            // Stepping more than 0.4 units sideways, any real move input, or another gatherer
            // emptying the node first all stop the gather.
            if (drift.magnitude > 0.4f || TorvonoInput.Move.sqrMagnitude > 0.05f || !Current.IsReady)
            {
                Cancel();
                return;
            }

            if (Progress >= 1f)
            {
                // The node is kept because Cancel clears Current; the pose resets before the
                // harvest runs.
                var node = Current;
                Cancel();
                node.Harvest(_bag);
            }
        }
    }
}
