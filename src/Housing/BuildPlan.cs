/*
 * Defines house blueprints as plain data. Each Blueprint holds three BuildStages, each listing the
 * materials and rupee wage for that step. Blueprints.All builds the three plans through Make,
 * which splits each plan's totals across foundation, walls and roof. Get finds a plan by size, and
 * Total and TotalRupees add the stages back up.
 */
using Torvono.Gathering;

namespace Torvono.Housing
{
    /// <summary>One step of a house: its materials and the builders' wage.</summary>
    public class BuildStage
    {
        public string Name;
        public string ArabicName;
        public (Item item, int amount)[] Materials;
        public int Rupees;
    }

    /// <summary>A house plan: its size, footprint and three build stages.</summary>
    public class Blueprint
    {
        public HouseSize Size;
        public int Metres;
        public string Name;
        public string ArabicName;
        public string Description;
        public BuildStage[] Stages;

        /// <summary>
        /// Adds the amounts of every entry equal to item across all stages, and returns 0 when the
        /// item appears nowhere; for the Small house, Total(Item.Clay) is 60 + 40 = 100.
        /// </summary>
        public int Total(Item item)
        {
            int total = 0;
            foreach (var stage in Stages)
                foreach (var (material, amount) in stage.Materials)
                    if (material == item) total += amount;
            return total;
        }

        /// <summary>
        /// Sums every stage's wage, which equals the rupees passed to Make because the roof takes
        /// the division remainder.
        /// </summary>
        public int TotalRupees
        {
            get
            {
                int total = 0;
                foreach (var stage in Stages) total += stage.Rupees;
                return total;
            }
        }
    }

    public static class Blueprints
    {
        /// <summary>
        /// Scans All in order and returns the first plan of that size, or null when none matches,
        /// so callers must handle null.
        /// </summary>
        public static Blueprint Get(HouseSize size)
        {
            foreach (var plan in All)
                if (plan.Size == size) return plan;
            return null;
        }

        /// <summary>Foundation takes 60% of the clay and a fifth of the coral, the
        /// walls the rest of both, the roof all the palm wood; rupees split in thirds.</summary>
        static Blueprint Make(HouseSize size, int metres, string name, string arabic, string description,
            int wood, int coral, int clay, int rupees)
        {
            // The walls take the remainder with subtraction rather than a second percentage, so
            // the stage amounts always add back to the totals despite integer division; Small
            // gives clay 60 and 40, coral 60 and 240.
            int footingClay = clay * 6 / 10;
            int footingCoral = coral / 5;
            // The roof gets rupees - 2 * third, which absorbs any remainder; Big's 3000 gives 1000
            // per stage, and a total of 100 would give 33, 33 and 34.
            int third = rupees / 3;
            return new Blueprint
            {
                Size = size,
                Metres = metres,
                Name = name,
                ArabicName = arabic,
                Description = description,
                Stages = new[]
                {
                    new BuildStage
                    {
                        Name = "Foundation", ArabicName = "الأساس",
                        Materials = new[] { (Item.Clay, footingClay), (Item.CoralStone, footingCoral) },
                        Rupees = third,
                    },
                    new BuildStage
                    {
                        Name = "Walls", ArabicName = "الجدران",
                        Materials = new[] { (Item.CoralStone, coral - footingCoral), (Item.Clay, clay - footingClay) },
                        Rupees = third,
                    },
                    new BuildStage
                    {
                        Name = "Roof, doors and barjeel", ArabicName = "السقف والأبواب والبراجيل",
                        Materials = new[] { (Item.PalmWood, wood) },
                        Rupees = rupees - 2 * third,
                    },
                },
            };
        }

        /// <summary>
        /// The stages are built once when the class initialises and shared by every caller of Get,
        /// so changing a returned Blueprint changes it for all callers.
        /// </summary>
        public static readonly Blueprint[] All =
        {
            Make(HouseSize.Small, 8, "Small House", "بيت صغير", "A room and a little courtyard", 200, 300, 100, 300),
            Make(HouseSize.Arab, 16, "Arab House", "بيت عربي", "Courtyard, liwan with columns, rooms and a barjeel", 600, 900, 300, 1200),
            Make(HouseSize.Big, 24, "Big House", "بيت كبير", "Rooms on three sides, a diwaniya and two barjeels", 1500, 2200, 700, 3000),
        };
    }
}
