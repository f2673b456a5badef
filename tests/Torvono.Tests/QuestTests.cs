using Torvono.Enemies;
using Torvono.Loot;
using Torvono.Player;
using Torvono.Story;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Step = Torvono.Story.QuestManager.Step;

namespace Torvono.Tests
{
    /// <summary>Chapter 1 from Bu Saleh to Hmarat Al-Gayla, the Shard Tower course and an oyster.</summary>
    public class QuestTests : GameTest
    {
        /// <summary>Holds the keys until the condition holds or the frames run out.</summary>
        static void HoldUntil(System.Func<bool> done, int frames, params Key[] keys)
        {
            foreach (Key key in keys) EngineLoop.Press(key);
            for (int i = 0; i < frames && !done(); i++) Frames(1);
            foreach (Key key in keys) EngineLoop.Release(key);
            Frames(1);
        }

        /// <summary>Walks up to Bu Saleh, talks with F and reads his lines through with F.</summary>
        static void TalkToNokhatha(ThirdPersonController player, QuestManager quest, int lines)
        {
            player.Warp(quest.nokhatha.transform.position + new Vector3(0f, 0.2f, -5f));
            var interactor = player.GetComponent<PlayerInteractor>();
            HoldUntil(() => interactor.Current is Npc, 100, Key.W);
            Press(Key.F);
            Assert.Contains("1/" + lines, Screen);
            for (int i = 0; i < lines; i++) Press(Key.F);
            Assert.False(DialogueRunner.Instance.IsOpen);
        }

        /// <summary>Talking to Nokhatha moves the quest to the dummies; ten hits with key 1 pay
        /// the practice experience and send the player on to the monsters.</summary>
        [Fact]
        public void NokhathaSendsToDummiesThenMonsters()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var player = Find<ThirdPersonController>();
            var quest = QuestManager.Instance;
            TalkToNokhatha(player, quest, 4);
            Assert.Equal(Step.PracticeOnDummies, quest.Current);

            player.Warp(quest.dummiesArea.position + new Vector3(0f, 1.2f, -2f));
            HoldUntil(() => quest.Current != Step.PracticeOnDummies, 300, Key.Digit1);
            Assert.Equal(Step.DriveOutMonsters, quest.Current);
            Assert.Equal(quest.practiceXp, PlayerStats.Instance.Xp);
            Press(Key.L);
            Assert.Contains("Drive out Umm Al-Saaf wal-Leef  0/4", Screen);
        }

        /// <summary>Walking through the tower's first checkpoint makes it the place F1 returns
        /// to; jumping from the last step into the Torvono chest ends the course and the
        /// ClimbTheTower step, paying its experience.</summary>
        [Fact]
        public void TowerCheckpointAndChest()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var player = Find<ThirdPersonController>();
            var quest = QuestManager.Instance;
            quest.Restore(Step.ClimbTheTower, 0);
            Vector3 checkpoint = GameObject.Find("Checkpoint 1").transform.position;
            player.Warp(checkpoint + new Vector3(-4f, 0.2f, 0f));
            Hold(Key.D, 1.2f);
            Assert.Contains("Checkpoint saved", Screen);
            Press(Key.F1);
            Assert.True(Vector3.Distance(checkpoint + Vector3.up, player.transform.position) < 0.3f, "F1 left the player at " + player.transform.position);

            player.Warp(GameObject.Find("Step 6").transform.position + Vector3.up * 1.6f);
            Frames(2);
            EngineLoop.Tap(Key.Space);
            HoldUntil(() => quest.Current != Step.ClimbTheTower, 100, Key.W, Key.D);
            Assert.Equal(Step.BringTheShard, quest.Current);
            Assert.Equal(quest.shardXp, PlayerStats.Instance.Xp + 100);   // level 2 reached on the way
            // The course's clock stops at the chest (the level-up notice takes the message line).
            string clock = System.Array.Find(Screen.Split('\n'), line => line.Contains("Time  "));
            Wait(1f);
            Assert.Contains(clock, Screen);
        }

        /// <summary>Bringing the shard back unlocks Hmarat Al-Gayla and hands over the golden
        /// oyster; she wakes when the player walks into her square, and beaten with key 1 she
        /// ends the chapter and leaves her reward oyster, which F opens for its loot.</summary>
        [Fact]
        public void HmaratUnlockedBeatenAndHerOysterOpened()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var player = Find<ThirdPersonController>();
            var stats = PlayerStats.Instance;
            var quest = QuestManager.Instance;
            var boss = HmaratBoss.Instance;
            quest.Restore(Step.BringTheShard, 0);
            TalkToNokhatha(player, quest, 5);
            Assert.Equal(Step.DefeatHmarat, quest.Current);
            Assert.True(quest.rewardChests[1].gameObject.activeSelf);
            Assert.Equal(OysterRarity.Gold, quest.rewardChests[1].rarity);

            stats.AddXp(50 * 70 * 69);   // level 70: a short fight
            player.Warp(boss.arenaCenter.position + new Vector3(0f, 1.2f, -boss.arenaRadius - 8f));
            Wait(0.2f);
            Assert.Equal(HmaratBoss.State.Dormant, boss.Current);
            HoldUntil(() => boss.Current != HmaratBoss.State.Dormant, 200, Key.W);
            Assert.Contains("Hmarat Al-Gayla appears!", Screen);

            EngineLoop.Press(Key.Digit1);
            for (int i = 0; i < 1500 && boss.Current != HmaratBoss.State.Dead; i++)
            {
                // Keep in reach: walk toward her while she is more than a stride away.
                Vector3 to = boss.transform.position - player.transform.position;
                bool far = new Vector2(to.x, to.z).magnitude > 2.5f;
                foreach (var (key, on) in new[] { (Key.W, far && to.z > 0.5f), (Key.S, far && to.z < -0.5f), (Key.D, far && to.x > 0.5f), (Key.A, far && to.x < -0.5f) })
                    if (on) EngineLoop.Press(key); else EngineLoop.Release(key);
                Frames(1);
            }
            foreach (Key key in new[] { Key.Digit1, Key.W, Key.S, Key.D, Key.A }) EngineLoop.Release(key);
            Assert.Equal(HmaratBoss.State.Dead, boss.Current);
            Assert.Equal(Step.ChapterComplete, quest.Current);
            OysterChest chest = boss.rewardChest;
            Assert.True(chest.gameObject.activeSelf && !chest.IsOpen, "no reward oyster");
            Assert.Equal(boss.LastReward, chest.rarity);

            int rupees = stats.Rupees;
            player.Warp(chest.transform.position + new Vector3(0f, 1.2f, -2f));
            Frames(2);
            Press(Key.F);
            Assert.True(chest.IsOpen);
            Assert.True(stats.Rupees > rupees);
            Assert.Contains(OysterChest.Name(chest.rarity), Screen);
            Assert.Contains(PlayerStats.FormatMoney(stats.Rupees - rupees), Screen);
        }

        /// <summary>Diving to the common oyster off The Shore and pressing F pays its rupees and
        /// shows the loot; it cannot be opened twice.</summary>
        [Fact]
        public void OysterOpensForLoot()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var player = Find<ThirdPersonController>();
            var stats = PlayerStats.Instance;
            Vector3 oyster = GameObject.Find("Oyster").transform.position;
            player.Warp(new Vector3(oyster.x, 0f, oyster.z - 1.5f));
            HoldUntil(() => Screen.Contains("[F]"), 300, Key.LeftCtrl);
            Press(Key.F);
            Assert.InRange(stats.Rupees, 20, 40);
            Assert.Contains("Common Oyster", Screen);
            Assert.Contains(PlayerStats.FormatMoney(stats.Rupees), Screen);
            Assert.Contains("Palm fibre x3", Screen);
            int paid = stats.Rupees;
            Press(Key.F);
            Assert.Equal(paid, stats.Rupees);
        }
    }
}
