using Torvono.Game;
using Torvono.Gathering;
using Torvono.Mounts;
using Torvono.Player;
using Torvono.Story;
using UnityEngine;
using World = Torvono.Core.World;

namespace Torvono.Trade
{
    /// <summary>
    /// Each town's own speciality. Buy crates at home and ride them to the
    /// next town where that goods aren't made - the distance pays. Steps come from the MAP (how
    /// many 200m between the towns), not a hard-coded number, so it stays true if a town moves.
    /// </summary>
    public static class TradeGoods
    {
        /// <summary>The speciality: one per town.</summary>
        public static readonly Good[] All =
        {
            new Good { Town = "Al-Qibla", Name = "Spices",      Arabic = "بهارات",     Price = 120, Color = new Color(0.72f, 0.36f, 0.16f) },
            new Good { Town = "Sharq",    Name = "Salt sacks",  Arabic = "أكياس ملح",  Price = 60,  Color = new Color(0.86f, 0.86f, 0.84f) },
            new Good { Town = "Al-Murqab", Name = "Bedouin wool", Arabic = "صوف البادية", Price = 90,  Color = new Color(0.70f, 0.62f, 0.50f) },
            new Good { Town = "Jibla",    Name = "Ghee",        Arabic = "سمن",        Price = 100, Color = new Color(0.90f, 0.76f, 0.30f) },
            new Good { Town = "Al-Jahra", Name = "Jahra dates", Arabic = "تمر الجهراء", Price = 80,  Color = new Color(0.40f, 0.22f, 0.12f) },
            new Good { Town = "Salmiya",  Name = "Dried fish",  Arabic = "سمك مجفف",   Price = 70,  Color = new Color(0.55f, 0.60f, 0.62f) },
        };

        /// <summary>Each 200m (one map step) from where the goods were made adds 5% to their price.</summary>
        public const float BonusPerStep = 0.05f;
        /// <summary>
        /// Map distances are divided by this, so one step is 200 metres on the ground plane.
        /// </summary>
        public const float StepMetres = 200f;  // the map's grid unit

        /// <summary>The speciality for a town, or null if it has none.</summary>
        public static Good? Of(string town)
        {
            // First match wins; town names are compared exactly, so a spelling that differs from
            // the table gets no speciality.
            foreach (var g in All)
                if (g.Town == town) return g;
            return null;
        }

        /// <summary>
        /// An unknown town name falls back to the world origin, so its distance is measured from
        /// there rather than failing.
        /// </summary>
        private static Vector3 TownAt(string town)
        {
            foreach (var w in World.Waypoints)
                if (w.Name == town) return w.Position;
            return Vector3.zero;
        }

        /// <summary>How many 200m steps between two towns, from the map. At least 1, so a neighbour still pays.</summary>
        public static int Steps(string from, string to)
        {
            if (from == to) return 0;
            // Distance is taken on the ground only (x and z), so a town on higher ground isn't
            // counted as further away.
            var a = TownAt(from); var b = TownAt(to);
            float metres = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
            // Rounded to the nearest step, then floored at 1: towns 90m apart still count as one
            // step, and 500m rounds to 3 steps (2.5 rounds to even in Mathf.RoundToInt, giving 2).
            return Mathf.Max(1, Mathf.RoundToInt(metres / StepMetres));
        }

        /// <summary>What the goods from <paramref name="origin"/> fetch AT <paramref name="here"/> - the distance paid.</summary>
        public static int SellPrice(string origin, string here)
        {
            var g = Of(origin);
            if (g == null) return 0;
            // Example: Spices at 120 carried 3 steps sell for 120 * 1.15 = 138; a town with no
            // speciality sells for 0.
            return Mathf.RoundToInt(g.Value.Price * (1f + BonusPerStep * Steps(origin, here)));
        }

        /// <summary>Loads up to <paramref name="amount"/> crates of <paramref name="town"/>'s speciality onto the mount. Returns how many were loaded.</summary>
        public static int Buy(GameObject player, string town, int amount)
        {
            // A missing player, rider or stats component makes the purchase a no-op that returns
            // 0.
            var rider = player != null ? player.GetComponent<Rider>() : null;
            var stats = player != null ? player.GetComponent<PlayerStats>() : null;
            var g = Of(town);
            if (rider == null || stats == null || g == null) return 0;
            // Zero capacity means no mount at all, which gets its own message instead of the
            // "full" one.
            if (rider.Capacity == 0)
            {
                PrototypeHUD.Show("You need a horse or a camel to carry crates (stables: horse at level 10, camel at 25).", 3f);
                return 0;
            }
            // The crate count is capped by the amount asked for, free cargo room and what the
            // rupees cover; integer division drops any part-crate.
            int n = Mathf.Min(amount, rider.CargoRoom, stats.Rupees / g.Value.Price);
            if (n <= 0)
            {
                // When both room and rupees run out, the full-mount message takes priority.
                PrototypeHUD.Show(rider.CargoRoom <= 0 ? $"Your mount carries {rider.Capacity} crates - it's full." : "Not enough rupees.", 2.5f);
                return 0;
            }
            // The spend result is ignored because n was already capped by the rupees on hand.
            stats.TrySpend(n * g.Value.Price);
            for (int i = 0; i < n; i++)
                rider.Load(town);
            return n;
        }

        /// <summary>Unloads up to <paramref name="amount"/> crates from <paramref name="origin"/> and sells them AT <paramref name="here"/>. Returns the rupees earned.</summary>
        public static int Sell(GameObject player, string origin, string here, int amount)
        {
            var rider = player != null ? player.GetComponent<Rider>() : null;
            var stats = player != null ? player.GetComponent<PlayerStats>() : null;
            if (rider == null || stats == null) return 0;
            int price = SellPrice(origin, here);
            int earned = 0;
            // The loop stops as soon as no crate from this origin is left, so asking for more than
            // is carried sells only what is aboard.
            for (int i = 0; i < amount && rider.Unload(origin); i++)
                earned += price;
            // Rupees are paid once at the end, for every crate actually unloaded.
            if (earned > 0) stats.AddRupees(earned);
            return earned;
        }
    }
}
