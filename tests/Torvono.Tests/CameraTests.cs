/*
 * These tests drive the follow camera through simulated mouse motion, buttons, the wheel and keys
 * sent by EngineLoop, then read the camera's transform. Yaw reads the camera's heading from its
 * forward vector, and Turn gives the signed change in that heading after one mouse move and two
 * frames. Each test starts a fresh batch-mode game and changes GameSettings where it needs another
 * mouse style or inverted pitch.
 */
using Torvono.Game;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>The camera that follows the player (ThirdPersonCamera).</summary>
    public class CameraTests : GameTest
    {
        static Transform Camera => Find<ThirdPersonCamera>().transform;

        static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up).normalized;

        static float Yaw => Mathf.Atan2(Camera.forward.x, Camera.forward.z) * Mathf.Rad2Deg;

        /// <summary>How far the camera turned round the vertical after the mouse moved.</summary>
        static float Turn(float dx, float dy = 0f)
        {
            float before = Yaw;
            EngineLoop.MoveMouse(dx, dy);
            Frames(2);
            // Wraps the difference into -180 to 180, so crossing the back of the circle still
            // gives the short turn. For example, going from 170 to -100 gives -270, then -90 after
            // adding 180, then 270 from Repeat, and finally 90.
            return Mathf.Repeat(Yaw - before + 180f, 360f) - 180f;
        }

        [Fact]
        public void LookTurnsTheCameraAndWhereForwardGoes()
        {
            if (Fresh()) return;
            Start("-batchmode");
            // With no button held, 600 pixels of mouse movement must leave the heading unchanged.
            Assert.Equal(0f, Turn(600f), 1);   // the classic style turns only while a button is held
            EngineLoop.MouseButton(1, true);
            Frames(1);
            // 600 pixels times 0.15 degrees gives the 90 degrees checked here.
            Assert.Equal(90f, Turn(600f), 1);   // 0.15 degrees a pixel at camera speed 1
            EngineLoop.MouseButton(1, false);
            Frames(1);
            var player = Find<ThirdPersonController>();
            Vector3 start = player.transform.position;
            Hold(Key.W, 1f);
            Vector3 went = Flat(player.transform.position - start);
            // After one second of W, the flat direction walked must lie within 5 degrees of the
            // camera's flat forward.
            Assert.True(Vector3.Angle(went, Flat(Camera.forward)) < 5f, "went " + went + ", camera looks " + Camera.forward);
        }

        [Fact]
        public void InvertFlipsThePitch()
        {
            if (Fresh()) return;
            Start("-batchmode");
            EngineLoop.MouseButton(1, true);
            Frames(1);
            float level = Camera.forward.y;
            EngineLoop.MoveMouse(0f, 100f);
            Frames(2);
            float up = Camera.forward.y;
            Assert.True(up > level + 0.1f, "mouse up looks up");
            GameSettings.InvertCamera = true;
            EngineLoop.MoveMouse(0f, 100f);
            Frames(2);
            // With inversion on, the same upward move pitches back down, so the camera returns to
            // level within two decimals.
            Assert.Equal(level, Camera.forward.y, 2);
        }

        [Fact]
        public void WheelZoomsWithinLimits()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var follow = Find<ThirdPersonCamera>();
            Transform player = Find<ThirdPersonController>().transform;
            float Distance() => Vector3.Distance(Camera.position, player.position + Vector3.up * follow.height);
            // The distance is measured to the point follow.height above the player, which is the
            // point the camera orbits. It starts at 6.
            Assert.Equal(6f, Distance(), 1);
            // Twenty notches in each direction are enough to reach each limit. A scroll of -120
            // zooms out and +120 zooms in.
            for (int i = 0; i < 20; i++)
            {
                EngineLoop.Scroll(-120f);
                Frames(1);
            }
            Assert.Equal(follow.maxDistance, Distance(), 1);
            for (int i = 0; i < 20; i++)
            {
                EngineLoop.Scroll(120f);
                Frames(1);
            }
            Assert.Equal(follow.minDistance, Distance(), 1);
        }

        [Fact]
        public void EscapeFreesTheActionCameraCursorThenPauses()
        {
            if (Fresh()) return;
            Start("-batchmode");
            GameSettings.Mouse = MouseStyle.ActionCamera;
            GameSettings.ApplySoundAndControls();
            Frames(1);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // The action camera locks the cursor and turns with no button held, at the same 90
            // degrees for 600 pixels.
            Assert.Equal(90f, Turn(600f), 1);   // no button needed
            Press(Key.Escape);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // The first Escape only frees the cursor, which stops the turning. Only the second
            // Escape opens the pause screen.
            Assert.DoesNotContain("Paused", Screen);
            Assert.Equal(0f, Turn(600f), 1);
            Press(Key.Escape);
            Assert.Contains("Paused", Screen);
        }
    }
}
