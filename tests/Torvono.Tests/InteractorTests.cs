/*
 * Checks what the player's interactor offers and does: the nearer of two stations wins the F
 * prompt, a palm stops offering itself once gathered, and holding breath under water runs out,
 * hurts, then refills after surfacing. Each test warps the player to a fixed spot, reads the
 * prompt from the screen text and checks the component state behind it.
 */
using System.Linq;
using Torvono.Combat;
using Torvono.Crafting;
using Torvono.Gathering;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>The player's interactor (the "[F]" prompt and F) and breath under water.</summary>
    public class InteractorTests : GameTest
    {
        [Fact]
        public void FUsesTheNearestStationInRange()
        {
            if (Fresh()) return;
            Start("-batchmode");
            // Blacksmith at x 10 and Carpenter at x 14 (z -54): both within reach, the carpenter nearer.
            WarpTo(new Vector3(12.6f, 0f, -54f));
            Press(Key.L);   // English prompts
            Assert.Contains("[F]  Use the Carpenter", Screen);
            Press(Key.F);
            Assert.Equal(Station.Carpenter, CraftingStation.Open.station);
        }

        [Fact]
        public void GatheredNodeNoLongerOffersItself()
        {
            if (Fresh()) return;
            Start("-batchmode");
            // The first palm that is not special is chosen, so the prompt text and wood are its
            // standard ones.
            GatherNode palm = GatherNode.Nodes.First(n => n.kind == NodeKind.Palm && !n.special);
            var player = WarpTo(palm.transform.position + new Vector3(1.5f, 0f, 0f));
            Press(Key.L);
            Assert.Contains("[F]  Chop palm", Screen);
            Press(Key.F);
            Wait(2f);
            Assert.True(player.GetComponent<Inventory>().Count(Item.PalmWood) > 0);
            // Once gathered, the node drops out as the interactor's target and the prompt leaves
            // the screen.
            Assert.Null(player.GetComponent<PlayerInteractor>().Current);
            Assert.DoesNotContain("[F]", Screen);
        }

        [Fact]
        public void BreathRunsOutUnderWaterHurtsAndComesBack()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var player = WarpTo(new Vector3(0f, 0f, 100f), 3f);
            var breath = player.GetComponent<Breath>();
            var health = player.GetComponent<Health>();
            // Holding Ctrl takes the player down from 3 m above the ground at this spot until
            // breath is being held.
            EngineLoop.Press(Key.LeftCtrl);
            Wait(2f);
            Assert.True(breath.Holding, "not under water at " + player.transform.position);
            Assert.Contains("Breath", Screen);
            // After 2 s plus maxSeconds − 4 s, 1 to 3 s left means the dive reached the water no
            // more than about a second after Ctrl went down.
            EngineLoop.Run(breath.maxSeconds - 4f, 0.1f);
            Assert.InRange(breath.Remaining, 1f, 3f);
            Assert.Equal(health.maxHealth, health.Current);
            Wait(3.5f);
            Assert.Equal(0f, breath.Remaining);
            // A hurt as it runs out and one a second later (regen goes on meanwhile).
            Assert.True(health.Current < health.maxHealth - breath.drownDamage, "drowning took " + (health.maxHealth - health.Current));
            EngineLoop.Release(Key.LeftCtrl);
            EngineLoop.Press(Key.Space);
            // Space is held for up to 500 frames, until breath is no longer held.
            for (int i = 0; i < 500 && breath.Holding; i++) Frames(1);
            EngineLoop.Release(Key.Space);
            float hurt = health.Current;
            Wait(1f);
            // One second after surfacing, breath is back above 5 s and health has not dropped
            // further.
            Assert.True(breath.Remaining > 5f);
            Assert.True(health.Current >= hurt);
        }
    }
}
