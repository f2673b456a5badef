/*
 * Covers the player's home plot and the rented farm through the master builder's menu, the
 * building site, the chest and an animal pen, all worked with F, number keys and clicks.
 * Materials, rupees, tokens and experience are given up front; each step then checks what the
 * plot, the pen and the bag hold.
 */
using System.Linq;
using Torvono.Farm;
using Torvono.Gathering;
using Torvono.Housing;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>Your plot at "Your Home": the house built stage by stage and its chest; the farm
    /// rented and a pen bought, fed and collected from.</summary>
    public class HousingTests : GameTest
    {
        [Fact]
        public void SmallHouseIsBuiltFromDeliveriesAndItsChestKeepsTheBag()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var bag = Player.GetComponent<Inventory>();
            Player.GetComponent<PlayerStats>().AddXp(19000);   // level 20: stacks of 300
            Player.GetComponent<PlayerStats>().AddRupees(300);
            bag.Add(Item.PalmWood, 200);
            bag.Add(Item.CoralStone, 300);
            bag.Add(Item.Clay, 100);
            bag.Add(Item.Salt, 5);
            HomePlot plot = At<HomePlot>(p => p.plotName == "Your Plot");
            // The builder is looked up by its plot, so the plan ordered here is the one the site
            // later works on.
            EconomyTests.Beside(At<MasterBuilder>(b => b.plot == plot), new Vector3(0f, 0f, 1.5f));

            Press(Key.F);
            Press(Key.Digit1);
            Assert.Equal(HouseSize.Small, plot.Plan.Size);
            EconomyTests.Beside(plot.site, new Vector3(0f, 0f, 1.5f));
            // Each F at the site delivers one stage: the first takes the plan to stage 1, and two
            // more finish the small house and clear the plan.
            Press(Key.F);
            Assert.Equal(1, plot.StageIndex);
            Press(Key.F);
            Press(Key.F);
            Assert.Equal(HouseSize.Small, plot.Built);
            Assert.Null(plot.Plan);
            // The build uses every one of the 300 coral stones given.
            Assert.Equal(0, bag.Count(Item.CoralStone));

            EconomyTests.Beside(plot.chest, new Vector3(0f, 0.4f, 1.5f));
            Press(Key.F);
            // Key 1 moves all 5 salt into the chest and key 2 takes them back out.
            Press(Key.Digit1);
            Assert.Equal(5, plot.Stored(Item.Salt));
            Assert.Equal(0, bag.Count(Item.Salt));
            Press(Key.Digit2);
            Assert.Equal(5, bag.Count(Item.Salt));
        }

        [Fact]
        public void RentedFarmPenBoughtAndFedYieldsItsProduce()
        {
            if (Fresh()) return;
            Start("-batchmode");
            var stats = Player.GetComponent<PlayerStats>();
            var bag = Player.GetComponent<Inventory>();
            stats.AddTorvonoTokens(30);
            stats.AddRupees(40);
            bag.Add(Item.Dates, 2);
            HomePlot farm = At<HomePlot>(p => p.isFarm);
            EconomyTests.Beside(At<MasterBuilder>(b => b.plot == farm), new Vector3(0f, 0f, 1.5f));

            Press(Key.F);
            // Key 8 rents the farm for all 30 tokens.
            Press(Key.Digit8);
            Assert.True(farm.HasAccess);
            Assert.Equal(0, stats.TorvonoTokens);
            Press(Key.Escape);

            AnimalPen pen = At<AnimalPen>(p => p.kind == AnimalKind.Chicken);
            pen.cycleSeconds = 1f;   // setup: the two minutes a batch takes are no part of the job
            EconomyTests.Beside(pen, new Vector3(1.5f, 0f, 0f));
            Press(Key.F);
            // Keys 1 and 2 between them spend the 40 rupees and both dates and leave one animal in
            // the pen.
            Press(Key.Digit1);
            Press(Key.Digit2);
            Assert.Equal(1, pen.Count);
            Assert.Equal(0, stats.Rupees);
            Assert.Equal(0, bag.Count(Item.Dates));
            // With the cycle cut to 1 s, waiting 1.1 s completes one batch of 3 eggs; collecting
            // moves it to the bag and empties the pen's stock.
            Wait(pen.cycleSeconds + 0.1f);
            Assert.Contains("Waiting to collect: 3 eggs", Screen);
            Click("Collect");
            Assert.Equal(3, bag.Count(Item.Eggs));
            Assert.Equal(0, pen.Stock);
        }
    }
}
