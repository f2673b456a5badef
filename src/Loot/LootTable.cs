/*
 * Decides what an oyster yields. Roll fills a LootRoll with rupees, experience and item names,
 * depending on rarity. Pick chooses uniformly from one of the fixed name lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Loot
{
    /// <summary>
    /// What an oyster holds, by rarity: rupees, experience and one or two items.
    /// </summary>
    public static class LootTable
    {
        public static LootRoll Roll(OysterRarity rarity)
        {
            var r = new LootRoll { Items = new List<string>() };
            switch (rarity)
            {
                case OysterRarity.Common:
                    // Unity's integer Random.Range excludes its upper bound, so Common pays 20 to
                    // 40 rupees; the Blue, Purple and Gold ranges are 100–200, 250–400 and
                    // 10000–15000. This branch sets no Xp.
                    r.Rupees = Random.Range(20, 41);
                    r.Items.Add("Palm fibre x3");
                    break;
                case OysterRarity.Blue:
                    r.Rupees = Random.Range(100, 201);
                    r.Xp = 40;
                    r.Items.Add(Pick(BlueItems));
                    break;
                case OysterRarity.Purple:
                    r.Rupees = Random.Range(250, 401);
                    r.Xp = 80;
                    r.Items.Add(Pick(PurpleItems));
                    break;
                case OysterRarity.Gold:
                    r.Rupees = Random.Range(10000, 15001);
                    r.Xp = 150;
                    r.Items.Add(Pick(GoldItems));
                    // Gold is the only rarity that yields two items.
                    r.Items.Add(Pick(PurpleItems)); // and a Purple item
                    break;
                // Every rarity not named above lands here, with fixed rupees and experience and no
                // random range.
                default:
                    r.Rupees = 30000;
                    r.Xp = 300;
                    r.Items.Add(Pick(TimeItems));
                    break;
            }
            return r;
        }

        /// <summary>
        /// The index runs from 0 to Length - 1 because the upper bound is excluded, so each name is
        /// equally likely.
        /// </summary>
        static string Pick(string[] options) => options[Random.Range(0, options.Length)];

        static readonly string[] BlueItems = { "Diver's Nose Clip", "Rope of the Deep", "Sea-Salt Charm" };
        static readonly string[] PurpleItems = { "Coral Dagger (skin)", "Nahham's Drum Bead", "Pearl-Diver Headband" };
        static readonly string[] GoldItems = { "Nokhatha's Bisht (skin)", "Golden Anchor Pendant", "Dhow Sail Banner" };
        static readonly string[] TimeItems = { "Title: Keeper of Time", "Companion: Little Falcon", "Shard-Glow Weapon Effect" };
    }
}
