using UnityEngine;
using Torvono.Core;
using Torvono.Game;

namespace Torvono.Player
{
    /// <summary>
    /// The camera that follows the player from behind at a distance the wheel changes. In the
    /// classic mouse style (GW2 style) it turns with the mouse while a button is held; in the
    /// action-camera style it locks the cursor and always turns, until Escape frees the cursor
    /// (a click takes it back). Q and E turn it with the player. Menus that want the pointer stop
    /// it and free the cursor.
    /// </summary>
    public class ThirdPersonCamera : MonoBehaviour
    {
        public Transform target;
        [Tooltip("Height of the point looked at above the target's pivot.")]
        public float height = 1.6f;
        public float distance = 6f;
        public float minDistance = 2f;
        public float maxDistance = 14f;
        public float zoomStep = 1f;
        [Tooltip("Degrees per unit of look input at camera speed 1.")]
        public float sensitivity = 0.15f;
        [Tooltip("Degrees per second when turning with Q and E (match the controller's).")]
        public float keyTurnSpeed = 150f;
        public float minPitch = -30f;
        public float maxPitch = 70f;

        float _yaw;
        float _pitch = 15f;
        bool _freed;

        void Start()
        {
            if (target != null) _yaw = target.eulerAngles.y;
        }

        void LateUpdate()
        {
            bool action = GameSettings.Mouse == MouseStyle.ActionCamera;
            bool menu = TorvonoInput.MenuWantsPointer;
            // Runs after every Update, so the pause menu sees the Escape that freed the cursor
            // as pressed while it was locked and waits for the next one.
            if (action && Cursor.lockState == CursorLockMode.Locked && TorvonoInput.EscapePressed) _freed = true;
            else if (_freed && !menu && TorvonoInput.ClickPressed) _freed = false;
            bool locked = action && !menu && !_freed;
            Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;

            if (action ? locked : TorvonoInput.MouseLookHeld)
            {
                Vector2 look = TorvonoInput.Look * (sensitivity * GameSettings.CameraSpeed);
                _yaw += look.x;
                _pitch = Mathf.Clamp(_pitch + (GameSettings.InvertCamera ? look.y : -look.y), minPitch, maxPitch);
            }
            _yaw += TorvonoInput.Turn * keyTurnSpeed * Time.deltaTime;
            if (!menu) distance = Mathf.Clamp(distance - TorvonoInput.Zoom * zoomStep, minDistance, maxDistance);

            if (target == null) return;
            Vector3 focus = target.position + Vector3.up * height;
            Vector3 position = focus - Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.forward * distance;
            // Never below the ground.
            var terrain = Terrain.activeTerrain;
            if (terrain != null)
                position.y = Mathf.Max(position.y, terrain.SampleHeight(position) + terrain.transform.position.y + 0.3f);
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(focus - position));
        }
    }
}
