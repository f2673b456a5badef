// The player's level, experience, money and tokens, through the built player's PlayerStats.
using System;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Player;
using Xunit;

namespace Torvono.Tests
{
    public class PlayerStatsTests : GameTest
    {
        [Fact]
        public void ExperienceCarriesOverAndEachLevelPaysItsGifts()
        {
            if (Fresh()) return;
            Start("-batchmode");
            PlayerStats stats = PlayerStats.Instance;
            Assert.Same(Find<PlayerStats>(), stats);
            int rupees = stats.Rupees, tokens = stats.TorvonoTokens;
            Assert.Equal((1, 0, 100), (stats.Level, stats.Xp, stats.XpToNext));

            // 100 to reach level 2, 200 more to reach 3, and 50 left over.
            stats.AddXp(350);
            // 350 experience crosses two levels, 100 at level 1 and 200 at level 2, leaving 50, so
            // the gift and the tokens are each paid twice.
            Assert.Equal((3, 50), (stats.Level, stats.Xp));
            Assert.Equal(rupees + 2 * World.LevelUpGift, stats.Rupees);
            Assert.Equal(tokens + 2 * World.LevelUpTokens, stats.TorvonoTokens);
            Frames(2);
            // At level 3 the bar reads against 300. The screen is read only after two frames have
            // run.
            Assert.Contains("Level 3    50 / 300 XP", Screen);
        }

        [Fact]
        public void ExperienceStopsAtMaxLevel()
        {
            if (Fresh()) return;
            Start("-batchmode");
            PlayerStats stats = PlayerStats.Instance;
            // Capping at level 3 means 100000 experience pays just the two level-ups from 1 to 3.
            // Experience past the cap is dropped, so Xp stays 0.
            stats.maxLevel = 3;
            int rupees = stats.Rupees;
            stats.AddXp(100000);
            Assert.Equal((3, 0), (stats.Level, stats.Xp));
            Assert.Equal(rupees + 2 * World.LevelUpGift, stats.Rupees);
            // At the cap, further experience is dropped as well and pays nothing.
            stats.AddXp(500);
            Assert.Equal((3, 0), (stats.Level, stats.Xp));
            Frames(2);
            Assert.Contains("Level 3  (max)", Screen);
        }

        [Fact]
        public void GahwaAndRestedRaiseExperienceTogether()
        {
            if (Fresh()) return;
            Start("-batchmode");
            PlayerStats stats = PlayerStats.Instance;
            var buffs = stats.GetComponent<Buffs>();
            stats.Restore(5, 0, 0, 0, 0, 0, default);

            buffs.Eat(Buffs.Kind.FoodGahwa, 60f);
            stats.AddXp(200);
            // Gahwa alone adds 15%: 200 becomes 230.
            Assert.Equal(230, stats.Xp);
            buffs.Add(Buffs.Kind.Rested, 60f);
            stats.AddXp(200);
            // The two bonuses multiply: 200 × 1.15 × 1.1 = 253.
            Assert.Equal(230 + 253, stats.Xp);
            // Another meal pushes the gahwa out: Rested alone.
            buffs.Eat(Buffs.Kind.FoodHarees, 60f);
            // Xp is reset to 0 so the next gain can be read by itself.
            stats.Restore(5, 0, 0, 0, 0, 0, default);
            stats.AddXp(200);
            // Rested alone adds 10%: 200 becomes 220. The harees meal adds nothing here.
            Assert.Equal(220, stats.Xp);
        }

        [Fact]
        public void SpendingMoreThanYouHaveSpendsNothing()
        {
            if (Fresh()) return;
            Start("-batchmode");
            PlayerStats stats = PlayerStats.Instance;
            stats.Restore(1, 0, 120, 3, 0, 0, default);

            // A spend above the balance fails and leaves the balance as it was. A spend of exactly
            // the balance succeeds and leaves 0.
            Assert.False(stats.TrySpend(121));
            Assert.Equal(120, stats.Rupees);
            Assert.True(stats.TrySpend(120));
            Assert.Equal(0, stats.Rupees);

            Assert.False(stats.TrySpendTokens(4));
            Assert.Equal(3, stats.TorvonoTokens);
            Assert.True(stats.TrySpendTokens(3));
            Assert.Equal(0, stats.TorvonoTokens);
        }

        [Fact]
        public void PearlBedsGiveFiveTokensADayAndMoreTheNextDay()
        {
            if (Fresh()) return;
            Start("-batchmode");
            PlayerStats stats = PlayerStats.Instance;
            // The real clock is kept so the finally block can put it back.
            Func<DateTime> clock = GameClock.Now;
            // Starting at 22:00 puts the +1.5 hours at 23:30 on the same day, and the further +1
            // hour at 00:30 on the next day.
            var now = new DateTime(2025, 3, 1, 22, 0, 0);
            GameClock.Now = () => now;
            try
            {
                int tokens = stats.TorvonoTokens, dry = stats.DryDives;
                // With chance 1 every dive finds a pearl, but only five count toward the day. The
                // two past the cap are counted as dry dives.
                for (int i = 0; i < 7; i++) stats.DiveForToken(1f);
                Assert.Equal(tokens + 5, stats.TorvonoTokens);
                Assert.Equal((5, now.Date), (stats.TokensCountedToday, stats.TokenDay));
                Assert.Equal(dry + 2, stats.DryDives);

                // Later the same day still counts against the cap; a new day starts again.
                now = now.AddHours(1.5);
                // At 23:30 the day's count is still 5, so this dive pays nothing.
                stats.DiveForToken(1f);
                Assert.Equal(tokens + 5, stats.TorvonoTokens);
                now = now.AddHours(1);
                stats.DiveForToken(1f);
                // After midnight TokenDay moves to the new date and the count restarts at 1.
                Assert.Equal(tokens + 6, stats.TorvonoTokens);
                Assert.Equal((1, now.Date), (stats.TokensCountedToday, stats.TokenDay));
                stats.DiveForToken(0f);
                Assert.Equal(tokens + 6, stats.TorvonoTokens);
                // Four dry dives in all: the two over the cap, the capped one at 23:30, and the
                // chance-0 dive.
                Assert.Equal(dry + 4, stats.DryDives);
            }
            finally
            {
                // Puts the clock back even when an assertion fails, so later tests see the real
                // clock.
                GameClock.Now = clock;
            }
        }
    }
}
