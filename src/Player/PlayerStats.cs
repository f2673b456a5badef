using System;
using System.Globalization;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Game;
using UnityEngine;

namespace Torvono.Player
{
    /// <summary>
    /// The player's level and experience, rupees and Torvono tokens. Lives on the player.
    /// </summary>
    public class PlayerStats : MonoBehaviour
    {
        /// <summary>Pearl-bed tokens one day can bring, as the builder menu tells the player.</summary>
        const int TokensPerDay = 5;

        /// <summary>The local player's stats.</summary>
        public static PlayerStats Instance { get; private set; }

        public int maxLevel = 70;

        public int Level { get; private set; } = 1;
        /// <summary>Experience toward the next level; 0 at the cap.</summary>
        public int Xp { get; private set; }
        /// <summary>Each level asks 100 experience more than the one before.</summary>
        public int XpToNext => 100 * Level;

        public int Rupees { get; private set; }
        public int TorvonoTokens { get; private set; }

        /// <summary>Pearl-bed dives that brought no token.</summary>
        public int DryDives { get; private set; }
        /// <summary>Pearl-bed tokens found on <see cref="TokenDay"/>.</summary>
        public int TokensCountedToday { get; private set; }
        public DateTime TokenDay { get; private set; }

        void Awake() => Instance = this;

        /// <summary>
        /// Gahwa (+15%) and Rested (+10%) multiply, as Buffs' multipliers do. Experience past a
        /// level carries over; each level reached pays World.LevelUpGift rupees and
        /// World.LevelUpTokens tokens. At maxLevel experience stops.
        /// </summary>
        public void AddXp(int amount)
        {
            if (Level >= maxLevel) return;
            var buffs = GetComponent<Buffs>();
            if (buffs != null)
                amount = Mathf.RoundToInt(amount * (buffs.Has(Buffs.Kind.FoodGahwa) ? 1.15f : 1f)
                                                 * (buffs.Has(Buffs.Kind.Rested) ? 1.10f : 1f));
            Xp += amount;
            while (Level < maxLevel && Xp >= XpToNext)
            {
                Xp -= XpToNext;
                Level++;
                AddRupees(World.LevelUpGift);
                AddTorvonoTokens(World.LevelUpTokens);
                PrototypeHUD.Show($"Level {Level}!  +{FormatMoney(World.LevelUpGift)}, +{World.LevelUpTokens} Torvono token", 3f);
            }
            if (Level >= maxLevel) Xp = 0;
        }

        public void AddRupees(int amount) => Rupees += amount;

        /// <summary>False, and nothing spent, when the player has less.</summary>
        public bool TrySpend(int amount)
        {
            if (amount > Rupees) return false;
            Rupees -= amount;
            return true;
        }

        /// <summary>The amount as the HUD shows it, e.g. "1,250 rupees".</summary>
        public static string FormatMoney(int amount) =>
            amount.ToString("N0", CultureInfo.InvariantCulture) + (amount == 1 ? " rupee" : " rupees");

        public void AddTorvonoTokens(int amount) => TorvonoTokens += amount;

        /// <summary>False, and nothing spent, when the player has fewer.</summary>
        public bool TrySpendTokens(int amount)
        {
            if (amount > TorvonoTokens) return false;
            TorvonoTokens -= amount;
            return true;
        }

        /// <summary>
        /// One pearl-bed dive: a token with the given chance, at most TokensPerDay on one
        /// GameClock day; a dive that brings none counts as dry.
        /// </summary>
        public void DiveForToken(float chance)
        {
            DateTime today = GameClock.Now().Date;
            if (TokenDay != today)
            {
                TokenDay = today;
                TokensCountedToday = 0;
            }
            if (TokensCountedToday >= TokensPerDay || UnityEngine.Random.value >= chance)
            {
                DryDives++;
                return;
            }
            TokensCountedToday++;
            AddTorvonoTokens(1);
            PrototypeHUD.Show("A Torvono token in the pearl bed!", 2.5f);
        }

        /// <summary>Puts back what SaveSystem kept.</summary>
        public void Restore(int level, int xp, int rupees, int tokens, int dryDives, int tokensToday, DateTime tokenDay)
        {
            Level = level;
            Xp = xp;
            Rupees = rupees;
            TorvonoTokens = tokens;
            DryDives = dryDives;
            TokensCountedToday = tokensToday;
            TokenDay = tokenDay;
        }
    }
}
