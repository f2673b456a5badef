/*
 * Saves a game in one run and checks that a later run of the game, sharing the same data folder,
 * picks the save up. The first run picks key 2 and talks to the nokhatha to reach
 * PracticeOnDummies. It then gains experience, money and pearls and saves with F5. The next run
 * either starts normally and checks the restored stats, class, quest step and position, or starts
 * hosting and checks the HUD and the save file on disk.
 */
using System.IO;
using Torvono.Core;
using Torvono.Game;
using Torvono.Gathering;
using Torvono.Player;
using Torvono.Story;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>Saving with F5 and the next start of the game loading it back.</summary>
    public class SaveTests : GameTest
    {
        /// <summary>
        /// The spot where F reaches the nokhatha. After the reload the player must be back within
        /// 0.5 of it on x and z.
        /// </summary>
        static readonly Vector3 BySaleh = new Vector3(4f, 0f, -38.5f);

        [Fact]
        public void F5SavesAndTheNextStartLoadsIt()
        {
            // Both runs get this one folder, so the second run reads what the first wrote.
            string folder = NewDataFolder();
            RunInWorld(nameof(PlayAndSave), folder);
            RunInWorld(nameof(StartAgain), folder);
        }

        [Fact]
        public void HostingFromTheCommandLineLoadsTheSaveFirst()
        {
            string folder = NewDataFolder();
            RunInWorld(nameof(PlayAndSave), folder);
            RunInWorld(nameof(StartHosting), folder);
        }

        void PlayAndSave()
        {
            Start("-torvonoUpdateUrl", NoUpdates);
            Click("Play without");
            Wait(0.2f);
            Click("Start your journey");
            // The reloaded player is expected to have the Nahham class.
            Press(Key.Digit2);
            var player = Find<PlayerStats>();
            WarpTo(BySaleh);
            Wait(0.3f);
            Press(Key.F);
            // One F opens the talk and four more read its lines through.
            for (int i = 0; i < 4; i++) Press(Key.F);
            Assert.Equal(QuestManager.Step.PracticeOnDummies, QuestManager.Instance.Current);
            // 150 experience reaches level 2 with 50 left, and the level-up adds LevelUpGift to
            // the 345 rupees.
            player.AddXp(150);
            player.AddRupees(345);
            player.GetComponent<Inventory>().Add(Item.Pearl, 3);
            Press(Key.F5);
            Assert.Contains("Game saved.", Screen);
        }

        void StartAgain()
        {
            Start("-torvonoUpdateUrl", NoUpdates);
            Wait(0.2f);
            Assert.Contains("Welcome back! Your progress was loaded.", Screen);
            var player = Find<PlayerStats>();
            Assert.Equal((2, 50, 345 + World.LevelUpGift), (player.Level, player.Xp, player.Rupees));
            Assert.Equal(3, player.GetComponent<Inventory>().Count(Item.Pearl));
            Assert.Equal(PlayerClass.Nahham, player.GetComponent<PlayerCombat>().CurrentClass);
            Assert.Equal(QuestManager.Step.PracticeOnDummies, QuestManager.Instance.Current);
            Vector3 at = player.transform.position;
            Assert.True(Mathf.Abs(at.x - BySaleh.x) < 0.5f && Mathf.Abs(at.z - BySaleh.z) < 0.5f, "at " + at);
        }

        void StartHosting()
        {
            Start("-torvonoUpdateUrl", NoUpdates, "-torvonoHost");
            Wait(0.2f);
            Assert.Contains("Hosting", Screen);
            Assert.Contains("Level  2", Screen);
            Assert.Contains(PlayerStats.FormatMoney(345 + World.LevelUpGift), Screen);
            // Reads the save file itself, so the values are checked on disk as well as on screen.
            string file = File.ReadAllText(SaveSystem.Instance.Path);
            Assert.Contains("\"level\": 2,", file);
            Assert.Contains($"\"rupees\": {345 + World.LevelUpGift},", file);
        }
    }
}
