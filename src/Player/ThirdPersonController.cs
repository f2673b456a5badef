using UnityEngine;
using Torvono.Core;
using Torvono.Puzzles;

namespace Torvono.Player
{
    /// <summary>
    /// Third-person movement in the spirit of classic open-world games (Mario 64 style):
    /// movement is relative to the camera, the character turns to face where it's
    /// going, with simple jump/gravity and forgiving timing windows.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class ThirdPersonController : MonoBehaviour
    {
        [Header("Movement")]
        public float walkSpeed = 5f;
        public float sprintSpeed = 8f;
        public float acceleration = 40f;
        [Range(0f, 1f)] public float airControl = 0.6f;
        public float turnSpeed = 720f;            // degrees per second
        [Tooltip("Degrees per second when turning with Q and E (match the camera's).")]
        public float keyTurnSpeed = 150f;

        [Header("Jump")]
        public float jumpHeight = 1.8f;
        public float gravity = -25f;
        public float coyoteTime = 0.12f;          // leeway after stepping off a ledge
        public float jumpBuffer = 0.12f;          // leeway before landing

        [Header("Falling")]
        public float killY = -40f;

        [Header("Swimming (the Gulf)")]
        public float swimSpeed = 4f;
        public float swimSprintSpeed = 6f;
        public float swimVerticalSpeed = 3f;
        [Tooltip("How fast you drift back up to the surface when not diving.")]
        public float floatUpSpeed = 0.7f;

        /// <summary>
        /// Layer 2 is Ignore Raycast; the ground spherecast skips it.
        /// </summary>
        const int GroundLayerMask = ~(1 << 2);    // everything except the Ignore Raycast layer
        public float SpeedMultiplier { get; set; } = 1f;
        public float BuffSpeedMultiplier { get; set; } = 1f;
        [Header("References")]
        public Transform cameraTransform;

        CharacterController _cc;
        Vector3 _planarVelocity;
        float _verticalVelocity;
        float _lastGroundedTime = -10f;
        float _lastJumpPressedTime = -10f;
        Vector3 _respawnPoint;
        Quaternion _respawnRotation;
        MovingPlatform _platform;
        float _dashTime;
        Vector3 _dashVelocity;
        float _leapStartTime = -10f;
        float _leaveWaterUntil;

        public int Falls { get; private set; }
        public bool IsGrounded { get; private set; }
        public bool IsDashing => _dashTime > 0f;
        public bool IsLeaping => _leapStartTime > 0f;
        public bool IsSwimming { get; private set; }

        /// <summary>True while the player's head is under the water.</summary>
        public bool IsUnderwater => IsSwimming && transform.position.y + 0.6f < World.WaterLevel;

        /// <summary>World height of the sea surface — anything at or below it is water.</summary>
        public static float SurfaceHeight
        {
            get
            {
                return -0.099999994f;
            }
        }
        public Vector3 LastLandPosition { get; private set; }

        /// <summary>Fires when the player is put back at their saved checkpoint after a fall or a manual respawn.</summary>
        public event System.Action Respawned;

        /// <summary>The speed while riding, or 0 when walking free.</summary>
        public float MountSpeed { get; set; }

        /// <summary>When set, the character doesn't turn (movement and gravity still apply).</summary>
        public bool RotationLocked { get; set; }

        void Awake()
        {
            _cc = GetComponent<CharacterController>();
            _cc.minMoveDistance = 0f; // let tiny movements through (we accumulate velocity ourselves)
            SetCheckpoint(transform.position, transform.rotation);

            if (cameraTransform == null && Camera.main != null)
                cameraTransform = Camera.main.transform;
        }

        public void SetCheckpoint(Vector3 position, Quaternion rotation)
        {
            _respawnPoint = position;
            _respawnRotation = rotation;
        }

        void Update()
        {
            float dt = Time.deltaTime;

            // Stood on a moving platform? Carry the player along with it.
            if (_platform != null && _platform.Delta != Vector3.zero)
                _cc.Move(_platform.Delta);

            CheckGround();
            KeepInsideBorders();
            // The _leaveWaterUntil check keeps a jump out of the sea from being pulled straight
            // back into swimming for 0.6 s.
            IsSwimming = World.InSea(transform.position) && transform.position.y < 0.14999999f && Time.time >= _leaveWaterUntil;
            // Only a grounded, dry spot above the water level counts, so the water, shallows and mid-air
            // positions never become LastLandPosition.
            if (!IsSwimming && IsGrounded && transform.position.y > World.WaterLevel)
                LastLandPosition = transform.position; // where a fall brings you back (not the water, not rooftops)

            // Dashes and leaps keep land physics even over the sea, so scripted moves finish
            // before swimming takes over.
            if (IsSwimming && _dashTime <= 0f && !IsLeaping)
            { Swim(dt); return; }

            if (TorvonoInput.JumpPressed && !IsLeaping)
                _lastJumpPressedTime = Time.time;

            Vector3 inputDir = MoveDirection;

            if (_dashTime > 0f)
            {
                _dashTime -= dt;
                _planarVelocity = _dashVelocity;
                // When the dash ends, 30% of its speed carries over and the normal acceleration
                // then eases it to the input target.
                if (_dashTime <= 0f) _planarVelocity = _dashVelocity * 0.3f;   // quick soft stop after the dash
            }
            else if (IsLeaping)
            {
                // carried in the air by the leap until landing
                if (IsGrounded && Time.time - _leapStartTime > 0.1f) _leapStartTime = -10f;
            }
            else
            {
                float target = MountSpeed > 0f
                    ? MountSpeed * (TorvonoInput.SprintHeld ? 1.15f : 1f) * BuffSpeedMultiplier
                    : ((TorvonoInput.SprintHeld ? sprintSpeed : walkSpeed) * SpeedMultiplier * BuffSpeedMultiplier);
                float accel = IsGrounded ? acceleration : acceleration * airControl;
                _planarVelocity = Vector3.MoveTowards(_planarVelocity, inputDir * target, accel * dt);

                // Face where you're moving. Q/E also steer when you're not moving,
                // so keyboard players can turn while standing still.
                if (TorvonoInput.MouseSteerHeld && !RotationLocked)
                {
                    Quaternion look = Quaternion.LookRotation(CameraForward, Vector3.up);
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, look, turnSpeed * 1.5f * dt);
                }
                else if (inputDir.sqrMagnitude > 0.001f && !RotationLocked)
                {
                    Quaternion look = Quaternion.LookRotation(inputDir, Vector3.up);
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, look, turnSpeed * dt);
                }
                else if (!RotationLocked && TorvonoInput.Turn != 0f)
                {
                    transform.Rotate(0f, TorvonoInput.Turn * keyTurnSpeed * dt, 0f);
                }
            }

            // Jump (with coyote time and jump buffering)
            if (IsGrounded)
            {
                _lastGroundedTime = Time.time;
                // Resetting to -2 instead of 0 keeps the next Move pressing into the ground so the
                // spherecast still finds it on slopes and steps.
                if (_verticalVelocity < 0f) _verticalVelocity = -2f;   // small downward pull keeps us glued to slopes
            }

            bool canCoyote = (Time.time - _lastGroundedTime) <= coyoteTime;
            bool jumpBuffered = (Time.time - _lastJumpPressedTime) <= jumpBuffer;
            if (canCoyote && jumpBuffered)
            {
                // Launch speed for a given apex height from v² = 2gh; with jumpHeight 1.8 and
                // gravity -25 this is sqrt(90), about 9.5 units per second. gravity must stay
                // negative or the root is NaN.
                _verticalVelocity = Mathf.Sqrt(2f * jumpHeight * -gravity);
                // Clearing both timestamps makes one press give one jump, and stops a buffered
                // press from firing again on the next frame's coyote check.
                _lastJumpPressedTime = -10f;
                _lastGroundedTime = -10f;
                IsGrounded = false;
                // Dropping the platform here keeps its delta from dragging the player back down on
                // the frame after take-off.
                _platform = null;
            }

            _verticalVelocity += gravity * dt;

            var flags = _cc.Move((_planarVelocity + Vector3.up * _verticalVelocity) * dt);
            if ((flags & CollisionFlags.Above) != 0 && _verticalVelocity > 0f)
                _verticalVelocity = 0f;

            if (transform.position.y < killY)
            {
                Respawn(true);
                return;
            }

            // Manual rewind.
            if (TorvonoInput.RespawnPressed)
                Respawn(false);
        }

        void Swim(float dt)
        {
            Vector3 inputDir = MoveDirection;
            float target = (TorvonoInput.SprintHeld ? swimSprintSpeed : swimSpeed) * BuffSpeedMultiplier;
            float verticalTarget = 0f;

            // Forward swims toward where the camera looks (so looking down dives).
            Vector2 move = TorvonoInput.Move;
            float y = transform.position.y;
            // Within 0.1 of the surface counts as at the top, where a jump leaves the water.
            bool nearSurface = y >= SurfaceHeight - 0.1f;
            if (nearSurface && TorvonoInput.JumpPressed)
            {
                // Jump clears you straight out of the water (and briefly out of swimming).
                _verticalVelocity = Mathf.Sqrt(2f * jumpHeight * -gravity);
                // Swimming is turned off for 0.6 s so the jump can carry the player clear of the
                // water.
                _leaveWaterUntil = Time.time + 0.6f;
                _lastGroundedTime = -10f;
                return;
            }
            if (move.y > 0.1f && cameraTransform != null)
            {
                float camPitch = cameraTransform.forward.y;
                // near the surface only a steeper look changes depth
                float threshold = nearSurface ? 0.45f : 0.15f;
                // Near the surface a steeper pitch is needed to dive, so normal camera angles
                // don't dip the swimmer.
                if (Mathf.Abs(camPitch) > threshold)
                    verticalTarget += camPitch * target * move.y;
            }
            if (TorvonoInput.SwimUpHeld) verticalTarget += swimVerticalSpeed;
            if (TorvonoInput.SwimDownHeld) verticalTarget -= swimVerticalSpeed;
            // Not diving: drift back up to the surface (so it never freezes mid-water).
            if (move.sqrMagnitude < 0.01f && !TorvonoInput.SwimUpHeld && !TorvonoInput.SwimDownHeld && y < SurfaceHeight)
                verticalTarget = floatUpSpeed;

            var gatherer = GetComponent<Torvono.Gathering.Gatherer>();
            if (gatherer != null && gatherer.IsGathering)
            {
                inputDir = Vector3.zero;
                verticalTarget = 0f;
                // Velocities are zeroed so gathering stops the swimmer at once instead of slowing
                // them down.
                _planarVelocity = Vector3.zero;
                _verticalVelocity = 0f;
            }
            _planarVelocity = Vector3.MoveTowards(_planarVelocity, inputDir * target, acceleration * 0.5f * dt);
            _verticalVelocity = Mathf.MoveTowards(_verticalVelocity, verticalTarget, 10f * dt);

            float dy = _verticalVelocity * dt;
            // never swim above the surface: near the top, vertical motion is clamped (so going up from
            // the water stops at the swim surface instead of jumping clear out — the jump handles escape)
            if (y + dy > SurfaceHeight && _verticalVelocity > 0f)
            { dy = Mathf.Max(0f, SurfaceHeight - y); _verticalVelocity = 0f; }

            if (TorvonoInput.MouseSteerHeld && !RotationLocked)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(CameraForward, Vector3.up), turnSpeed * 1.5f * dt);
            else if (inputDir.sqrMagnitude > 0.001f && !RotationLocked)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(inputDir, Vector3.up), turnSpeed * dt);
            else if (!RotationLocked && TorvonoInput.Turn != 0f)
                transform.Rotate(0f, TorvonoInput.Turn * keyTurnSpeed * dt, 0f);

            _cc.Move((_planarVelocity * dt) + Vector3.up * dy);
            // Clearing ground time stops a coyote jump right after leaving the water.
            _lastGroundedTime = -10f;

            if (transform.position.y < killY) { Respawn(true); return; }
            if (TorvonoInput.RespawnPressed) Respawn(false);
        }

        void CheckGround()
        {
            var pos = transform.position + _cc.center;
            var radius = _cc.radius * 0.95f;
            // Reaches from the capsule centre to just under its lower sphere, plus skin width and
            // 0.1 leeway.
            var dist = (_cc.height / 2f) - _cc.radius + _cc.skinWidth + 0.1f;

            bool grounded = Physics.SphereCast(pos, radius, Vector3.down, out var hit, dist, GroundLayerMask, QueryTriggerInteraction.Ignore);
            // Upward speed above 0.01 means not grounded, so a jump isn't cancelled by the ground
            // it just left.
            IsGrounded = grounded && _verticalVelocity <= 0.01f;

            if (!IsGrounded)
            {
                _platform = null;
                return;
            }

            _platform = hit.collider.GetComponentInParent<MovingPlatform>();

            var disappearing = hit.collider.GetComponentInParent<DisappearingPlatform>();
            if (disappearing != null) disappearing.NotifyStood();
        }

        /// <summary>
        /// The direction the player wants to move, relative to where the camera is
        /// looking (forward is horizontal, pushed forward = into the screen).
        /// </summary>
        public Vector3 MoveDirection
        {
            get
            {
                var input = TorvonoInput.Move;
                var camForward = CameraForward;
                var camRight = Vector3.Cross(Vector3.up, camForward);
                var dir = camForward * input.y + camRight * input.x;
                // Only diagonals over length 1 are normalized; smaller stick input keeps its
                // partial speed.
                return dir.sqrMagnitude > 1f ? dir.normalized : dir;
            }
        }

        /// <summary>The camera's horizontal forward direction (falls back to the player's own forward).</summary>
        public Vector3 CameraForward
        {
            get
            {
                if (cameraTransform == null) return transform.forward;
                var f = Vector3.ProjectOnPlane(cameraTransform.forward, Vector3.up);
                // Looking straight up or down projects to zero, and normalized then returns zero.
                return f.normalized;
            }
        }

        /// <summary>Turn to face a direction right now (used by challenges).</summary>
        public void FaceDirection(Vector3 direction)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        /// <summary>
        /// A quick horizontal burst at a fixed speed (scripted, challenges).
        /// You can't steer until it ends.
        /// </summary>
        public void Dash(Vector3 direction, float distance, float duration)
        {
            direction.y = 0f;
            // A zero or vertical direction falls back to pushing the player backwards.
            if (direction.sqrMagnitude < 0.0001f) direction = -transform.forward;
            // Speed is distance over duration; duration must be above zero or the velocity is
            // infinite or NaN.
            _dashVelocity = direction.normalized * (distance / duration);
            _dashTime = duration;
        }

        /// <summary>
        /// A scripted leap to a landing point a bit higher than where you stand (roof jumps),
        /// arcing over <paramref name="apexHeight"/> above the current height.
        /// The controller is carried in the air toward the landing point; you land through
        /// normal ground logic.
        /// </summary>
        public void Leap(Vector3 landingPoint, float apexHeight)
        {
            float g = -gravity;                         // positive
            float launch = Mathf.Sqrt(2f * apexHeight * g);
            // rise is the drop from apex to landing, floored at 0.05 so a landing above the apex
            // still gives a positive time.
            float rise = Mathf.Max(0.05f, apexHeight - (landingPoint.y - transform.position.y));
            // Flight time is rise time plus fall time: launch/g up to the apex, then
            // sqrt(2·rise/g) down to the landing height. For apex 3, landing 1 higher, g 25: about
            // 0.49 + 0.28 s.
            float t = launch / g + Mathf.Sqrt(2f * rise / g);
            var horiz = landingPoint - transform.position;
            horiz.y = 0f;
            // Constant horizontal speed covers the flat distance in exactly the flight time t.
            _planarVelocity = horiz / t;
            _verticalVelocity = launch;
            _dashTime = 0f;
            _leapStartTime = Time.time;
            _lastGroundedTime = -10f;
            IsGrounded = false;
            _platform = null;
        }

        /// <summary>Teleport the character somewhere without firing respawn effects.</summary>
        public void Warp(Vector3 position)
        {
            // The CharacterController has to be off to move the transform directly, or it can
            // override the new position.
            _cc.enabled = false;
            transform.position = position;
            _cc.enabled = true;
            _planarVelocity = Vector3.zero;
            _verticalVelocity = 0f;
            _dashTime = 0f;
            _leapStartTime = -10f;
            _platform = null;
        }

        // Simple invisible walls: you can't stray beyond the national boundary.
        void KeepInsideBorders()
        {
            var pos = transform.position;
            if (World.InKuwait(pos)) return;
            var back = World.BackInside(pos);
            var away = back - pos; away.y = 0f;
            // The warp lands 3 units past the BackInside point, further in, so the next frame
            // isn't right back on the border.
            back += (away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.zero) * 3f;
            var terr = Terrain.activeTerrain;
            // Raising to terrain height plus 0.1 keeps the player from being placed under the
            // ground, and never lowers them.
            if (terr != null) back.y = Mathf.Max(pos.y, terr.SampleHeight(back) + terr.transform.position.y + 0.1f);
            Warp(back);
            Torvono.Game.PrototypeHUD.Show("The border of Kuwait - turn back.", 2f);
        }

        public void Respawn(bool countFall)
        {
            _cc.enabled = false;
            transform.SetPositionAndRotation(_respawnPoint, _respawnRotation);
            _cc.enabled = true;

            _planarVelocity = Vector3.zero;
            _verticalVelocity = 0f;
            _dashTime = 0f;
            _leapStartTime = -10f;
            _platform = null;
            if (countFall) Falls++;
            Respawned?.Invoke();
        }
    }
}
