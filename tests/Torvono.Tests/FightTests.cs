using System.Collections.Generic;
using System.Linq;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Crafting;
using Torvono.Enemies;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>Fights through the attack keys: a camp's monsters and a town boss.</summary>
    public class FightTests : GameTest
    {
        /// <summary>Experience that takes a new player to the level given (100 more a level).</summary>
        static int XpFor(int level) => 50 * level * (level - 1);

        /// <summary>Puts the player on the ground beside a monster, a few metres south of it.</summary>
        static void WarpBeside(ThirdPersonController player, Vector3 at, float south) =>
            player.Warp(new Vector3(at.x, at.y + 0.2f, at.z - south));

        /// <summary>The first World camp's monsters strike a player who stands among them; each
        /// one killed with key 1 pays its level's experience and its zone's rupees.</summary>
        [Fact]
        public void CampMonstersHitBackAndPayWhenKilled()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var player = Find<ThirdPersonController>();
            var health = player.GetComponent<Health>();
            var stats = PlayerStats.Instance;
            stats.AddXp(XpFor(30));
            World.Camp camp = World.Camps[0];
            List<EnemyAI> monsters = EnemyAI.All.Where(e => PlayerTargets.Flat(e.transform.position, camp.Centre) < 12f).ToList();
            Assert.Equal(3, monsters.Count);
            Assert.All(monsters, m => Assert.Equal(camp.Level, m.level));
            WarpBeside(player, new Vector3(camp.Centre.x, monsters[0].transform.position.y, camp.Centre.z), 7f);
            int xp = stats.Xp, rupees = stats.Rupees;

            for (int i = 0; i < 250 && health.Current >= health.maxHealth; i++) Frames(1);
            Assert.True(health.Current < health.maxHealth, "no monster struck back");

            EngineLoop.Press(Key.Digit1);
            for (int i = 0; i < 300 && !monsters.Any(m => m.IsDead); i++) Frames(1);
            EngineLoop.Release(Key.Digit1);
            int dead = monsters.Count(m => m.IsDead);
            Assert.True(dead > 0, "no monster died");
            Assert.Equal(xp + dead * World.MonsterXp(camp.Level), stats.Xp);
            Assert.Equal(rupees + dead * World.KillReward(camp.Centre), stats.Rupees);
        }

        /// <summary>Sharq's boss (the lowest level) counts the player who comes near as a fighter
        /// and keeps the strength World gives one fighter; killed by a level-70 Nokhatha, it pays
        /// its tokens and twenty times a monster's rupees there.</summary>
        [Fact]
        public void TownBossCountsFightersAndPaysTokens()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var player = Find<ThirdPersonController>();
            var health = player.GetComponent<Health>();
            var stats = PlayerStats.Instance;
            stats.AddXp(XpFor(70));
            var gear = player.GetComponent<Equipment>();
            gear.EquipAnchor("Pearl-crowned Anchor", 0.30f);
            gear.EquipArmor("Pearl-diver's Mail", 40f);
            Press(Key.C);
            Press(Key.Digit3);
            Assert.Equal(PlayerClass.Nokhatha, player.GetComponent<PlayerCombat>().CurrentClass);

            WorldBoss boss = WorldBoss.All.Single(b => b.town == "Sharq");
            float baseHealth = boss.Ai.Health.maxHealth;
            Vector3 home = boss.transform.position;
            Assert.Equal(0, boss.Fighters);
            WarpBeside(player, home, 4f);
            Wait(1.1f);
            Assert.Equal(1, boss.Fighters);
            Assert.Contains("1 fighting", Screen);
            Assert.Equal(baseHealth * World.BossScale(1), boss.Ai.Health.maxHealth);

            int tokens = stats.TorvonoTokens, rupees = stats.Rupees;
            Key[] skills = { Key.Digit2, Key.Digit4, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0 };
            EngineLoop.Press(Key.Digit1);
            for (int i = 0; i < 2000 && !boss.Ai.IsDead; i++)
            {
                if (i % 10 == 0) EngineLoop.Tap(health.Current < health.maxHealth / 2f ? Key.Digit6 : skills[i / 10 % skills.Length]);
                Frames(1);
            }
            EngineLoop.Release(Key.Digit1);
            Assert.True(boss.Ai.IsDead, "the boss lived");
            Assert.Equal(tokens + World.BossTokens, stats.TorvonoTokens);
            Assert.Equal(rupees + 20 * World.KillReward(home), stats.Rupees);
            Assert.Contains("has fallen", Screen);
        }
    }
}
