using System.IO;
using Torvono.Game;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>The start and the screens around play: the opening screens, the HUD, options, the pause menu.</summary>
    public class StartTests : GameTest
    {

        /// <summary>A start with the opening screens, through them as a new player goes.</summary>
        static void StartAsNewPlayer(string name)
        {
            Start("-torvonoUpdateUrl", NoUpdates);
            Assert.Contains("button: Play without an account", Screen);
            Click("Play without an account");
            Wait(0.2f);
            Assert.Contains("Your character", Screen);
            EngineLoop.Type(1, name);
            Frames(2);
            Click("Start your journey");
            Assert.Contains("Choose your class", Screen);
            Click("Nahham");
        }

        /// <summary>Welcome, creator, class picker; then the HUD shows the name typed, the class, level and money.</summary>
        [Fact]
        public void OpeningScreensLeadToTheHudWithTheNameTyped()
        {
            if (Fresh()) return;
            StartAsNewPlayer("Salem");
            Wait(0.2f);
            string screen = Screen;
            Assert.DoesNotContain("Choose your class", screen);
            Assert.Contains("Salem  ·  3.2.0  ·  Nahham", screen);
            Assert.Contains("Level  1", screen);
            Assert.Contains("0 rupees", screen);
            Assert.Equal(PlayerClass.Nahham, Find<PlayerCombat>().CurrentClass);
        }

        /// <summary>An option clicked and a slider moved in the options screen (P) are still set at the next start.</summary>
        [Fact]
        public void OptionsAreKeptAtTheNextStart()
        {
            string folder = NewDataFolder();
            RunInWorld(nameof(ChangeAnOption), folder);
            RunInWorld(nameof(SeeTheOptionKept), folder);
        }

        void ChangeAnOption()
        {
            Start("-batchmode");
            Press(Key.P);
            Assert.True(EngineLoop.Slide(1, 0.4f), Screen);
            Frames(2);
            Assert.Contains("slider 1: 0.4\nlabel: 40%", Screen);
            Click("Display");
            Click("Centered (16:9)");
            Assert.Contains("button: Full width", Screen);
            Press(Key.P);
            Assert.DoesNotContain("Options", Screen);
        }

        void SeeTheOptionKept()
        {
            Start("-batchmode");
            Press(Key.P);
            Assert.Contains("slider 1: 0.4\nlabel: 40%", Screen);
            Click("Display");
            Assert.Contains("button: Full width", Screen);
            Assert.False(GameSettings.CenterUi);
        }

        /// <summary>Escape opens the pause menu; Quit game writes the save and ends the game.</summary>
        [Fact]
        public void PauseMenuSavesAndQuits()
        {
            if (Fresh()) return;
            StartAsNewPlayer("Salem");
            Wait(0.2f);
            Press(Key.Escape);
            Assert.Contains("Torvono  ·  Paused", Screen);
            Click("Quit game");
            Assert.True(EngineLoop.HasQuit);
            string save = SaveSystem.Instance.Path;
            Assert.True(File.Exists(save));
            Assert.Contains("\"Salem\"", File.ReadAllText(save));
        }

        /// <summary>H hides the key help; L puts the English skill names in place of the Arabic.</summary>
        [Fact]
        public void HHidesTheHelpAndLSwitchesTheLanguage()
        {
            if (Fresh()) return;
            Start("-batchmode");
            Assert.Contains("WASD / arrows", Screen);
            Press(Key.H);
            Assert.DoesNotContain("WASD / arrows", Screen);
            Assert.DoesNotContain("Pearl Slash", Screen);
            Press(Key.L);
            Assert.Contains("Pearl Slash", Screen);
        }
    }
}
