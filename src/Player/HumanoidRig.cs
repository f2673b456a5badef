using UnityEngine;

namespace Torvono.Player
{
    /// <summary>
    /// The humanoid figure's procedural pose (the player, NPCs, other players' avatars): arms and
    /// legs swing with the walk, the legs sit astride while riding and tuck in the air, the arms
    /// work a gathering node, a talker nods and gestures, and a swing of the fighter on the same
    /// body brings the right arm down. The limbs are the pivots named ArmL, ArmR, LegL, LegR and
    /// Head directly under this transform (each hangs down from its pivot); any may be missing.
    /// Speed comes from the body's movement each frame, as in HorseRig.
    /// </summary>
    public class HumanoidRig : MonoBehaviour
    {
        public GatherPose gathering;
        public bool riding;
        public bool talking;
        /// <summary>Whether a body with no controller of its own (another player's avatar) is on the ground.</summary>
        public bool remoteGrounded = true;
        public float stride = 35f;

        Transform _armL, _armR, _legL, _legR, _head;
        ThirdPersonController _controller;
        ICombatPose _combat;
        Vector3 _last;
        float _speed;
        float _phase;

        void Awake()
        {
            _armL = transform.Find("ArmL");
            _armR = transform.Find("ArmR");
            _legL = transform.Find("LegL");
            _legR = transform.Find("LegR");
            _head = transform.Find("Head");
            _controller = GetComponentInParent<ThirdPersonController>();
            _combat = GetComponentInParent<ICombatPose>();
            _last = transform.position;
        }

        void LateUpdate()
        {
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 delta = transform.position - _last;
            _last = transform.position;
            delta.y = 0f;
            _speed = Mathf.Lerp(_speed, delta.magnitude / dt, 1f - Mathf.Exp(-10f * dt));
            bool moving = _speed > 0.3f && !riding;
            if (moving) _phase += dt * Mathf.Lerp(6f, 12f, Mathf.InverseLerp(1f, 8f, _speed));
            // Positive x swings a hanging limb back, negative forward and up.
            float walk = moving ? Mathf.Sin(_phase) * stride : 0f;
            float beat = Mathf.Abs(Mathf.Sin(Time.time * 4f));
            bool grounded = _controller != null ? _controller.IsGrounded : remoteGrounded;

            float legL = walk, legR = -walk, spread = 0f;
            if (riding) { legL = legR = -70f; spread = 25f; }
            else if (!grounded) { legL = -30f; legR = 15f; }
            else if (gathering == GatherPose.ScoopClay) legL = legR = -45f;   // crouched at the clay

            // Arms swing against the legs unless something else holds them.
            float armL = -walk * 0.8f, armR = walk * 0.8f, reach = 0f;
            float swing = _combat != null ? _combat.SwingProgress : -1f;
            if (_combat != null && _combat.IsWhirling) { armL = armR = 0f; reach = 90f; }
            else if (swing >= 0f) armR = Mathf.Lerp(-160f, -20f, swing);
            else if (gathering == GatherPose.Chop) armL = armR = Mathf.Lerp(-150f, -40f, beat);
            else if (gathering == GatherPose.Strike) { armL = -40f; armR = Mathf.Lerp(-120f, -30f, beat); }
            else if (gathering != GatherPose.None) armL = armR = Mathf.Lerp(-20f, -70f, beat);
            else if (talking) armR = -35f + Mathf.Sin(Time.time * 2f) * 15f;

            Pose(_legL, legL, -spread);
            Pose(_legR, legR, spread);
            Pose(_armL, armL, -reach);
            Pose(_armR, armR, reach);
            Pose(_head, talking ? Mathf.Sin(Time.time * 3f) * 6f : gathering != GatherPose.None ? 20f : 0f, 0f);
        }

        /// <summary>Swings a limb forward/back by <paramref name="angle"/> and out to its side by <paramref name="side"/>.</summary>
        static void Pose(Transform limb, float angle, float side)
        {
            if (limb) limb.localRotation = Quaternion.Euler(angle, 0f, side);
        }
    }
}
