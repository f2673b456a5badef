/*
 * These tests fight in the built world: they warp the player, press skill keys and read health,
 * cooldowns and endurance. Stand places and faces the player, and Dummies hooks a counter onto
 * each dummy's Damaged event, since dummies heal at once and the counter is the only trace of a
 * hit. ChooseClass switches class through C and a digit key. CampEnemies picks the monsters near
 * the camp centre. Each test starts a fresh batch-mode game, and the Dummies hooks are added
 * before any swing so that every hit is counted.
 */
using System.Linq;
using Torvono.Combat;
using Torvono.Enemies;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>The player's fighting (PlayerCombat) in the built world: the training dummies
    /// near (-14, -30) and the level-1 monster camp at (-66, -24).</summary>
    public class CombatTests : GameTest
    {
        /// <summary>Puts the player on the ground at x, z facing a direction.</summary>
        static PlayerCombat Stand(float x, float z, Vector3 facing)
        {
            // Places the player at height 0, sets the facing, and then runs two frames before the
            // caller acts.
            var combat = WarpTo(new Vector3(x, 0f, z)).GetComponent<PlayerCombat>();
            combat.transform.rotation = Quaternion.LookRotation(facing);
            Frames(2);
            return combat;
        }

        /// <summary>The three dummies west to east; each counts the hits it takes (they heal at
        /// once, so the count is what shows a hit).</summary>
        static (Health dummy, int[] hits)[] Dummies() => Object.FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None)
            .Select(d => d.Health).OrderBy(h => h.transform.position.x)
            .Select(h => { var hits = new int[1]; h.Damaged += (a, s) => hits[0]++; return (h, hits); }).ToArray();

        /// <summary>
        /// Presses C and then the class key. Digit2 gives Nahham and Digit3 is used for the
        /// Nokhatha test.
        /// </summary>
        static void ChooseClass(Key key)
        {
            Press(Key.C);
            Press(key);
        }

        /// <summary>
        /// Only enemies within 8 units on the ground plane of the camp centre (-66, -24) count,
        /// measured without height.
        /// </summary>
        static EnemyAI[] CampEnemies() =>
            EnemyAI.All.Where(e => PlayerTargets.Flat(e.transform.position, new Vector3(-66f, 0f, -24f)) < 8f).ToArray();

        [Fact]
        public void SwingHitsTheDummyInFrontNotTheOneBehind()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var dummies = Dummies();
            // Standing east of the middle dummy and facing +x puts the eastern dummy in front and
            // the middle one behind.
            var combat = Stand(-12.5f, -30f, Vector3.right);
            int swings = 0;
            combat.Swung += (kind, length, step) => swings++;
            // Holding 1 for 0.2 s must give exactly one swing, not a repeat.
            Hold(Key.Digit1, 0.2f);
            Assert.Equal(1, swings);
            Assert.Equal(1, dummies[2].hits[0]);
            Assert.Equal(0, dummies[1].hits[0]);
        }

        [Fact]
        public void WaveLeapLandsOnTheTargetAndCoolsDown()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var dummies = Dummies();
            // From z -22 facing -z, the middle dummy near z -30 lies about 8 units ahead, which is
            // the leap's target.
            var combat = Stand(-14f, -22f, Vector3.back);
            int swings = 0;
            combat.Swung += (kind, length, step) => swings++;
            Press(Key.Digit2);
            Wait(1.5f);
            Assert.True(PlayerTargets.Flat(combat.transform.position, dummies[1].dummy.transform.position) < 2f, "landed at " + combat.transform.position);
            Assert.True(dummies[1].hits[0] > 0);
            // 1.5 s after the leap, 6 to 7 s of cooldown remain.
            Assert.InRange(combat.Skills[1].Remaining, 6f, 7f);
            Press(Key.Digit2);
            // Pressing 2 again while the skill is cooling down adds no swing.
            Assert.Equal(1, swings);
            // 6.5 more seconds in 0.1 s steps, 8 s after the leap, must bring the cooldown to
            // exactly 0.
            EngineLoop.Run(6.5f, 0.1f);
            Assert.Equal(0f, combat.Skills[1].Remaining);
            Press(Key.Digit2);
            Assert.Equal(2, swings);
        }

        [Fact]
        public void FullHealRefillsThenWaitsFifteenSeconds()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var health = Find<PlayerCombat>().GetComponent<Health>();
            // 80 damage, then the heal must restore full health at once.
            health.TakeDamage(80f, null);
            Press(Key.Digit6);
            Assert.Equal(health.maxHealth, health.Current);
            health.TakeDamage(80f, null);
            // 14.5 s after the first heal the skill is still cooling, so the second press must
            // leave health more than 30 below full.
            EngineLoop.Run(14.5f, 0.1f);
            Press(Key.Digit6);
            Assert.True(health.Current < health.maxHealth - 30f, "healed before 15 s");
            // Half a second more reaches 15 s, after which the heal works again.
            Wait(0.5f);
            Press(Key.Digit6);
            Assert.Equal(health.maxHealth, health.Current);
        }

        [Fact]
        public void DodgeSpendsEnduranceAndNeedsIt()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var combat = Stand(-30f, -40f, Vector3.forward);
            var health = combat.GetComponent<Health>();
            Vector3 start = combat.transform.position;
            Press(Key.V);
            // TakeDamage returns false while the dodge evades the hit.
            Assert.False(health.TakeDamage(10f, null), "a dodge evades");
            // One dodge leaves endurance at 50 to 51.
            Assert.InRange(combat.Endurance, 50f, 51f);
            Wait(0.4f);
            Assert.True(PlayerTargets.Flat(start, combat.transform.position) > 3f);
            Press(Key.V);
            Wait(0.4f);
            // A second dodge leaves less than 10, too little for a third.
            Assert.True(combat.Endurance < 10f);
            start = combat.transform.position;
            Press(Key.V);
            Wait(0.4f);
            // The third dodge, without enough endurance, barely moves the player and no longer
            // evades, so TakeDamage returns true.
            Assert.True(PlayerTargets.Flat(start, combat.transform.position) < 0.5f);
            Assert.True(health.TakeDamage(10f, null));
            float low = combat.Endurance;
            Wait(1f);
            Assert.Equal(low + 10f, combat.Endurance, 0);   // refills 10 a second
        }

        [Fact]
        public void NahhamSeaFieldHealsAndMakesACombo()
        {
            if (Fresh()) return;
            Start("-batchmode");
            ChooseClass(Key.Digit2);
            var combat = Find<PlayerCombat>();
            Assert.Equal(PlayerClass.Nahham, combat.CurrentClass);
            var health = combat.GetComponent<Health>();
            health.TakeDamage(60f, null);
            Press(Key.Digit2);
            // Skill 2 as Nahham lays exactly one Sea field, and the player stands inside it.
            ComboField field = Assert.Single(ComboField.Active);
            Assert.Equal(FieldType.Sea, field.type);
            Assert.True(field.Contains(combat.transform.position));
            float before = health.Current;
            Press(Key.Digit5);
            Assert.Equal(1, CombatVfx.CombosTriggered);
            // Skill 5 inside the Sea field sets off one combo, which must heal at least 40.
            Assert.True(health.Current >= before + 40f, "Healing Wave: " + before + " to " + health.Current);
        }

        [Fact]
        public void NahhamBeatsHealAfterASeaComboAndBurnAfterASunCombo()
        {
            if (Fresh()) return;
            Start("-batchmode");
            ChooseClass(Key.Digit2);
            var buffs = Find<Buffs>();
            var dummy = Dummies()[2].dummy;
            float taken = 0f;
            dummy.Damaged += (amount, source) => taken += amount;
            Stand(-12.5f, -30f, Vector3.right);
            Press(Key.Digit1);
            // The damage from one plain beat is the baseline for the Burning Beats comparison at
            // the end.
            float plain = taken;
            Assert.True(plain > 0f, "a plain beat missed");
            Wait(0.6f);

            // Moves away from the dummies to lay the fields.
            var health = Stand(-30f, -40f, Vector3.back).GetComponent<Health>();
            health.TakeDamage(60f, null);
            Press(Key.Digit2);
            // A beat right after the Sea field grants Healing Beats.
            Press(Key.Digit1);
            Assert.True(buffs.Has(Buffs.Kind.HealingBeats));
            // Facing -z from this spot, the beat is aimed away from the eastern dummy. The check
            // here is the healing, which must be at least 10.
            Stand(-12.5f, -30f, Vector3.back);
            Wait(0.6f);
            float before = health.Current;
            Press(Key.Digit1);
            Assert.True(health.Current >= before + 10f, "Healing Beats: " + before + " to " + health.Current);

            Wait(0.6f);
            Press(Key.Digit3);
            // A beat right after skill 3's field grants Burning Beats.
            Press(Key.Digit1);
            Assert.True(buffs.Has(Buffs.Kind.BurningBeats));
            Stand(-12.5f, -30f, Vector3.right);
            Wait(0.6f);
            // The counter is reset so that only this beat's damage is compared with the plain
            // beat.
            taken = 0f;
            Press(Key.Digit1);
            Assert.True(taken > plain, "Burning Beats: " + taken + " against " + plain);
        }

        [Fact]
        public void NokhathaHaulsInAndBraceStrikesBack()
        {
            if (Fresh()) return;
            Start("-batchmode");
            ChooseClass(Key.Digit3);
            var camp = new Vector3(-66f, 0f, -24f);
            EnemyAI near = CampEnemies()[0];
            Vector3 away = near.transform.position - camp;
            away.y = 0f;
            away = away.normalized;
            // spot lies 8 units beyond the nearest enemy, on the side away from the camp centre.
            // The player is placed 32 units further out again, facing back toward the camp.
            Vector3 spot = near.transform.position + away * 8f;
            var combat = Stand(spot.x + away.x * 32f, spot.z + away.z * 32f, -away);
            var health = combat.GetComponent<Health>();
            Assert.Equal(140f, health.maxHealth);
            // far is the camp enemy furthest from spot, which must stay back while near is hauled
            // in.
            EnemyAI far = CampEnemies().OrderBy(e => PlayerTargets.Flat(e.transform.position, spot)).Last();
            // Arrived at the spot, the player hauls on the first frame, before the camp has seen anyone.
            Player.Warp(combat.transform.position - away * 32f);
            // The haul must pull near to within 1 to 2 units and alert it, while far stays more
            // than 9 units away.
            Press(Key.Digit3);
            Assert.True(near.IsAlerted, "hauled in but not provoked");
            Assert.InRange(PlayerTargets.Flat(near.transform.position, combat.transform.position), 1f, 2f);
            Assert.True(PlayerTargets.Flat(far.transform.position, combat.transform.position) > 9f);

            // Waits up to 150 frames for near to start its attack telegraph.
            for (int i = 0; i < 150 && near.TelegraphProgress <= 0f; i++) Frames(1);
            Assert.True(near.TelegraphProgress > 0f, "never struck");
            int struckBack = 0;
            near.Health.Damaged += (a, s) => struckBack++;
            // Skill 4 braces: over 1.2 s the player must lose no health, and near must take
            // damage.
            Press(Key.Digit4);
            float before = health.Current;
            Wait(1.2f);
            Assert.True(health.Current >= before, "hurt while braced");
            Assert.True(struckBack > 0);
        }

        [Fact]
        public void EnemyHuntsThePlayerUnlessVanished()
        {
            if (Fresh()) return;
            Start("-batchmode");
            EnemyAI enemy = CampEnemies()[0];
            // Stands 3 units east of the enemy, facing it, then waits up to 200 frames to be hit.
            var combat = Stand(enemy.transform.position.x + 3f, enemy.transform.position.z, -Vector3.right);
            var health = combat.GetComponent<Health>();
            for (int i = 0; i < 200 && health.Current >= health.maxHealth; i++) Frames(1);
            Assert.True(health.Current < health.maxHealth, "never hit");
            // After 9, which vanishes the player, health must stay exactly the same for 3 s.
            Press(Key.Digit9);
            float before = health.Current;
            Wait(3f);
            Assert.Equal(before, health.Current);
        }
    }
}
