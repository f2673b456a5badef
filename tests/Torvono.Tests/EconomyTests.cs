/*
 * Drives the trade and crafting loops through the player's own inputs: gathering a palm, crafting
 * at the blacksmith, selling and buying at a trading post, carrying a caravan crate between two
 * towns, and buying and riding a horse. Each test reruns itself in a fresh world through Fresh,
 * starts the game in batch mode, gives the player items, rupees or experience directly as setup,
 * then warps beside the place with Beside. From there only keys and clicks act, and the bag,
 * stats, rider and screen text are checked after each step.
 */
using System.Linq;
using Torvono.Crafting;
using Torvono.Gathering;
using Torvono.Mounts;
using Torvono.Player;
using Torvono.Trade;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>Gathering, crafting, trading, caravans and horses, done at the places the scene
    /// builder puts them, with the keys and clicks a player uses.</summary>
    public class EconomyTests : GameTest
    {
        /// <summary>Setup: puts the player on the ground beside a place (the walk there is no job).</summary>
        internal static void Beside(Component place, Vector3 offset)
        {
            // WarpTo sets the height from the terrain under the spot, so the offset only needs to
            // be flat; the 0.3 s wait lets the player come to rest before the first key press.
            WarpTo(place.transform.position + offset);
            Wait(0.3f);
        }

        /// <summary>A left click on the button of that text in the same row as a label (for
        /// lists whose rows all carry the same buttons).</summary>
        static void ClickInRow(string row, string button)
        {
            // A row is found by its label; the button is the one with that text whose vertical
            // centre lies within 16 units of the label's, so a list where every row has a "+10"
            // button still yields the one in this row.
            Rect label = EngineLoop.Drawn.First(d => d.Kind == "label" && d.Text == row).Rect;
            Vector2 at = EngineLoop.Drawn.First(d => d.Kind == "button" && d.Text == button
                && Mathf.Abs(d.Rect.center.y - label.center.y) < 16f).Rect.center;
            // MoveMouse moves relative to the pointer, so a huge move left and up first gives a
            // known start; the button centre is then applied with y negated, because GUI
            // rectangles count y downward.
            EngineLoop.MoveMouse(-10000f, 10000f);
            EngineLoop.MoveMouse(at.x, -at.y);
            EngineLoop.MouseButton(0, true);
            Frames(1);
            EngineLoop.MouseButton(0, false);
            Frames(2);
        }

        [Fact]
        public void GatheringPutsTheHaulInTheBag()
        {
            if (Fresh()) return;
            Start("-batchmode");
            // The nearest palm to the player's start is used; the offset puts the player 1.5 m
            // west of it.
            GatherNode palm = GatherNode.Nearest(NodeKind.Palm, Player.transform.position);
            Beside(palm, new Vector3(-1.5f, 0f, 0f));
            var gatherer = Player.GetComponent<Gatherer>();

            Press(Key.F);
            Wait(0.8f);
            Assert.Same(palm, gatherer.Current);
            // Progress between 0.3 and 0.7 at 0.8 s means a gather of roughly 1.1 to 2.7 s; the
            // next assertions need it to have ended by 1.8 s.
            Assert.InRange(gatherer.Progress, 0.3f, 0.7f);
            Wait(1f);
            Assert.False(gatherer.IsGathering);
            Assert.False(palm.IsReady);
            // After a finished gather, the node stops being ready and the haul is checked as a
            // range of 6 to 10 palm wood, not a fixed amount.
            Assert.InRange(Player.GetComponent<Inventory>().Count(Item.PalmWood), 6, 10);
        }

        [Fact]
        public void CraftingAtTheBlacksmithTakesTheMaterialsAndEquips()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var bag = Player.GetComponent<Inventory>();
            var stats = Player.GetComponent<PlayerStats>();
            bag.Add(Item.PalmWood, 12);
            stats.AddRupees(100);
            Beside(At<CraftingStation>(s => s.station == Station.Blacksmith), new Vector3(0f, 0f, -1.5f));

            Press(Key.F);
            Assert.Contains("Iron Dagger", Screen);
            Press(Key.Digit1);
            Assert.Equal("Iron Dagger", Player.GetComponent<Equipment>().DaggerName);
            // From 12 palm wood and 100 rupees the dagger leaves 2 and 0, so this recipe takes 10
            // wood and 100 rupees.
            Assert.Equal(2, bag.Count(Item.PalmWood));
            Assert.Equal(0, stats.Rupees);

            // A second attempt with 2 wood left is refused with a message and takes nothing.
            Click("Iron Dagger");
            Assert.Contains("Not enough materials for Iron Dagger", Screen);
            Assert.Equal(2, bag.Count(Item.PalmWood));
        }

        [Fact]
        public void TradingPostBuysTheHaulAndSellsWhatTheRupeesCover()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var bag = Player.GetComponent<Inventory>();
            var stats = Player.GetComponent<PlayerStats>();
            bag.Add(Item.PalmWood, 10);
            bag.Add(Item.CoralStone, 4);
            Beside(At<TradingPost>(p => p.townName == "Al-Qibla"), new Vector3(0f, 0f, -2f));

            Press(Key.F);
            // The second "All" button sells the coral stone: 4 stones for 12 rupees, with the palm
            // wood untouched.
            Click("All", 2);
            Assert.Equal((10, 0), (bag.Count(Item.PalmWood), bag.Count(Item.CoralStone)));
            Assert.Equal(12, stats.Rupees);
            // The first "All" then sells the 10 palm wood for 20 more, to 32.
            Click("All");
            Assert.Equal(0, bag.Count(Item.PalmWood));
            Assert.Equal(32, stats.Rupees);

            Click("Buy");
            // The "+10" on the Dates row buys only what 32 rupees cover: 4 dates for 28, leaving
            // 4.
            ClickInRow("Dates", "+10");
            Assert.Equal(4, bag.Count(Item.Dates));
            Assert.Equal(4, stats.Rupees);
        }

        [Fact]
        public void CaravanCrateFetchesTheDistanceBonusInAnotherTown()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var stats = Player.GetComponent<PlayerStats>();
            var rider = Player.GetComponent<Rider>();
            stats.AddXp(4500);
            rider.Acquire("mahra");
            int rupees = stats.Rupees;

            Beside(At<TradingPost>(p => p.townName == "Al-Qibla"), new Vector3(0f, 0f, -2f));
            Press(Key.F);
            Click("Trade goods");
            // The crate bought at Al-Qibla is recorded in the rider's cargo by its origin town,
            // for 120 rupees.
            Click("+1");
            Assert.Equal(new[] { "Al-Qibla" }, rider.Cargo);
            Assert.Equal(rupees - 120, stats.Rupees);
            Press(Key.Escape);

            Beside(At<TradingPost>(p => p.townName == "Al-Jahra"), new Vector3(0f, 0f, -2f));
            Press(Key.F);
            Click("Trade goods");
            // Sold at Al-Jahra, the crate earns the shown 20% bonus: 120 × 1.2 = 144.
            Assert.Contains("+20%", Screen);
            Click("All");
            Assert.Empty(rider.Cargo);
            Assert.Equal(rupees - 120 + 144, stats.Rupees);
        }

        [Fact]
        public void HorseBoughtAtTheStableCarriesAtItsOwnSpeed()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var stats = Player.GetComponent<PlayerStats>();
            var rider = Player.GetComponent<Rider>();
            stats.AddXp(43500);
            stats.AddRupees(8000);
            int rupees = stats.Rupees;
            Beside(At<Stable>(s => s.townName == "Al-Qibla"), new Vector3(0f, 0f, 2.3f));

            Press(Key.F);
            Click("Buy");
            Assert.Equal("kuhaylan", rider.Active);
            Assert.Equal(rupees - 8000, stats.Rupees);
            Press(Key.Escape);

            Press(Key.X);
            Assert.True(rider.IsMounted);
            Vector3 from = Player.transform.position;
            Hold(Key.W, 2f);
            float metres = Vector3.Distance(from, Player.transform.position);
            float speed = rider.Current.Value.Speed;
            // Two seconds of W at the horse's speed should cover speed × 2 metres; the range
            // allows up to 2 m short and 0.5 m over.
            Assert.InRange(metres, speed * 2f - 2f, speed * 2f + 0.5f);
        }
    }
}
