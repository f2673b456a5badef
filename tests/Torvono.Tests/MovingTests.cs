using System.Linq;
using Torvono.Core;
using Torvono.Game;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>Getting about: on foot, back to a checkpoint, discovering places and travelling by the map.</summary>
    public class MovingTests : GameTest
    {
        static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>W walks, Shift with it runs faster, Space lifts the player about jumpHeight and lands.</summary>
        [Fact]
        public void WalksSprintsAndJumps()
        {
            if (Fresh()) return;
            Start("-batchmode");
            ThirdPersonController player = Player;
            Vector3 from = player.transform.position;
            Hold(Key.W, 1f);
            Wait(0.3f);
            float walked = Flat(from, player.transform.position);
            from = player.transform.position;
            EngineLoop.Press(Key.LeftShift);
            Hold(Key.W, 1f);
            EngineLoop.Release(Key.LeftShift);
            Wait(0.3f);
            float sprinted = Flat(from, player.transform.position);
            Assert.InRange(walked, 4f, 6f);
            Assert.InRange(sprinted, 6.5f, 9f);

            float ground = player.transform.position.y, top = ground;
            Press(Key.Space);
            for (int i = 0; i < 60; i++)
            {
                Frames(1);
                top = Mathf.Max(top, player.transform.position.y);
            }
            Assert.InRange(top - ground, 1.5f, 2f);
            Assert.True(player.IsGrounded);
            Assert.InRange(player.transform.position.y - ground, -0.1f, 0.1f);

            // While a text box has the keyboard, W, E and 1 are letters typed: no walk, turn or attack.
            EngineLoop.Press(Key.W);
            EngineLoop.Press(Key.E);
            EngineLoop.Press(Key.Digit1);
            Frames(1);
            TorvonoInput.TypingText = true;
            Assert.Equal((Vector2.zero, 0f, false), (TorvonoInput.Move, TorvonoInput.Turn, TorvonoInput.AttackHeld));
        }

        /// <summary>Walking into the tower's first checkpoint saves it; after dropping off a step, F1 puts the
        /// player back there. F1 is no fall, so the HUD's Falls stays 0 (only dropping below killY counts one).</summary>
        [Fact]
        public void FallsOffTheTowerAndF1GoesBackToTheCheckpoint()
        {
            if (Fresh()) return;
            Start("-batchmode");
            ThirdPersonController player = Player;
            Transform checkpoint = GameObject.Find("Checkpoint 1").transform;
            WarpTo(checkpoint.position + Vector3.back * 4f);
            Hold(Key.W, 1f);
            Assert.Contains("Checkpoint saved", Screen);
            Vector3 saved = checkpoint.position + Vector3.up;

            Transform step = GameObject.Find("Step 4").transform;
            player.Warp(step.position + Vector3.up * 1.6f);
            Wait(0.2f);
            float high = player.transform.position.y;
            Hold(Key.S, 1f);
            Wait(0.5f);
            Assert.True(player.transform.position.y < high - 2f, "still up at " + player.transform.position);
            Press(Key.F1);
            Assert.True(Vector3.Distance(saved, player.transform.position) < 0.5f, "at " + player.transform.position);
            Assert.Contains("Falls  0", Screen);
        }

        /// <summary>Walking within reach of The Shore unlocks its teleport, its achievement points and 50 XP.</summary>
        [Fact]
        public void WalkingToThePlaceDiscoversItAndItsAchievement()
        {
            if (Fresh()) return;
            Start("-batchmode");
            PlayerStats stats = Find<PlayerStats>();
            World.Waypoint shore = World.WaypointNamed("The Shore");
            WarpTo(shore.Position + Vector3.back * 26f);
            Wait(0.5f);
            Assert.False(Explorer.Instance.Knows(shore.Name));
            Hold(Key.W, 2f);
            Assert.True(Explorer.Instance.Knows(shore.Name));
            Assert.True(Achievements.Has("discover:The Shore"));
            Assert.Equal((5, 50), (Achievements.Points, stats.Xp));
            Assert.Contains("Discovered The Shore", Screen);
        }

        /// <summary>M opens the map; zoomed in, a click on Your Home's marker spends the token and lands south of it.</summary>
        [Fact]
        public void MapOpensAndATeleportCostsATokenAndLandsAtTheWaypoint()
        {
            if (Fresh()) return;
            Start("-batchmode");
            PlayerStats stats = Find<PlayerStats>();
            stats.AddTorvonoTokens(1);
            Press(Key.M);
            Assert.Contains("Map of Kuwait", Screen);
            for (int i = 0; i < 3; i++) Click("+");
            Vector2 pointer = EngineLoop.Drawn.First(d => d.Text == "+").Rect.center;
            foreach (var spot in EngineLoop.Drawn.Where(d => d.Kind == "button" && d.Text == "" && d.Rect.width == 22f).ToList())
            {
                EngineLoop.MoveMouse(spot.Rect.center.x - pointer.x, pointer.y - spot.Rect.center.y);
                pointer = spot.Rect.center;
                Frames(2);
                if (Screen.Contains("Click to travel to Your Home")) break;
            }
            EngineLoop.MouseButton(0, true);
            Frames(1);
            EngineLoop.MouseButton(0, false);
            Frames(2);
            Assert.False(WorldMapView.IsOpen);
            Assert.Equal(0, stats.TorvonoTokens);
            Assert.Contains("Travelled to Your Home", Screen);
            Vector3 home = World.WaypointNamed("Your Home").Position + new Vector3(0f, 0f, -3f);
            Assert.True(Flat(home, stats.transform.position) < 0.5f, "at " + stats.transform.position);
        }
    }
}
