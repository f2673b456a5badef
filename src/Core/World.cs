using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torvono.Core
{
    /// <summary>
    /// Shared data and rules for the world: its coast and borders, regions,
    /// villages, camps, roads, bosses and house plots.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// How many times larger the world is than the first map.
        /// </summary>
        public const float Stretch = 3.5f;

        /// <summary>
        /// The whole world is square: 4,200 metres across, from -2,100 to
        /// +2,100 on each side.
        /// </summary>
        public const float Size = 4200f;
        public const float Half = 2100f;

        /// <summary>Where the shoreline is — everywhere wet is below it.</summary>
        public const float WaterLevel = 0.35f;

        /// <summary>How far the sea floor sinks below the water.</summary>
        public const float SeaDepth = 12f;

        /// <summary>
        /// Kuwait Bay: where it runs north and south, and how wide it is.
        /// </summary>
        public const float BaySouth = 86f, BayNorth = 835f;
        public const float BayHalfWidth = 374.5f, BatinWidth = 595f;

        public static readonly Vector2 BayHead = new Vector2(-1050f, 460.5f);

        static readonly (Vector2 centre, Vector2 radii)[] Islands =
        {
            (new Vector2(505, 470) * Stretch, new Vector2(70, 115) * Stretch),
            (new Vector2(470, 190) * Stretch, new Vector2(45, 26) * Stretch),
        };

        public const float DiscoverRadius = 18f, VillageRadius = 52f;
        public const float StableDistance = 44f;
        public const float JaberBridgeX = 70f;

        public const int PlotsPerTown = 50;
        public const float PlotHalf = 9f;

        static List<HousePlot> _plots;

        // -- Coast ------------------------------------------------------------

        /// <summary>Where the Gulf's shore lies at a given north-south position.</summary>
        public static float CoastX(float z)
        {
            // Beyond the bay's two ends the shore slants outward, so the Gulf widens going south
            // and north. For example, z = 0 gives 1050 + 86 × 0.3 = 1075.8, and z = 1035 gives 910
            // + 200 × 0.5 = 1010. Between the ends the shore runs straight from 1050 down to 910.
            if (z <= BaySouth) return 1050f + (BaySouth - z) * 0.3f;
            if (z >= BayNorth) return 910f + (z - BayNorth) * 0.5f;
            return Mathf.Lerp(1050f, 910f, (z - BaySouth) / (BayNorth - BaySouth));
        }

        /// <summary>
        /// Everything in the world is measured against this one coastline:
        /// the bay, the Gulf, and the islands as flattened discs.
        ///
        /// One shape per feature, so the surface, the shore where the water
        /// meets the sand, and a boat's seabed sample can never disagree.
        /// </summary>
        /// <returns>Negative on land.</returns>
        public static float WaterDistance(float x, float z)
        {
            // East of the bay head the bay is a band 374.5 either side of z = 460.5. West of it
            // the band ends in a round cap of the same radius about the head. Positive values are
            // inside the bay.
            float bay = x >= BayHead.x
                ? BayHalfWidth - Mathf.Abs(z - BayHead.y)
                : BayHalfWidth - Vector2.Distance(new Vector2(x, z), BayHead);
            // Positive east of the coast. The 0.9 slightly flattens how fast the depth grows away
            // from the shore.
            float sea = (x - CoastX(z)) * 0.9f;
            // Taking the larger value joins bay and Gulf into one water body: a point is wet if
            // either counts it wet.
            float distance = Mathf.Max(bay, sea);
            foreach (var (centre, radii) in Islands)
            {
                // r is 1 on the island's ellipse edge and below 1 inside it. The result is only a
                // rough distance, scaled by the shorter radius.
                float r = new Vector2((x - centre.x) / radii.x, (z - centre.y) / radii.y).magnitude;
                // Taking the smaller value cuts each island out of the water, so island land stays
                // negative even inside the sea.
                distance = Mathf.Min(distance, (r - 1f) * Mathf.Min(radii.x, radii.y));
            }
            // Positive in water, negative on land and on islands, zero on the shoreline.
            return distance;
        }

        public static bool IsWater(float x, float z) => WaterDistance(x, z) > 0f;

        /// <summary>
        /// Also counts the first 3 metres of land past the shoreline, so the beach edge still reads
        /// as sea.
        /// </summary>
        public static bool InSea(Vector3 p) => WaterDistance(p.x, p.z) > -3f;

        // -- Borders ----------------------------------------------------------

        public static float WestBorderX(float z) => -Half + Mathf.Max(0f, z + 525f) / 750f * 180f;

        /// <summary>
        /// The south border falls going east. x = -2100 gives -525, and x = -960 gives -525 - 450 =
        /// -975. WestBorderX starts at -2100 for z at or below -525 and moves east going north: z =
        /// 225 gives -1920.
        /// </summary>
        public static float SouthBorderZ(float x) => -525f - (x + Half) / 1140f * 450f;

        // -- Regions ----------------------------------------------------------

        public struct Zone
        {
            public string Name, Arabic;
            public int MinLevel, MaxLevel;   // mobs scale with these
            public Vector2 Label;            // map position
            public Color Tint;

            /// <summary>
            /// Sea zones are recognised by name alone, so every zone name must stay unique.
            /// </summary>
            public bool IsSea => Name == Gulf.Name || Name == Bay.Name;
            /// <summary>
            /// Sea zones carry levels for their mobs but are not shown as levelled regions.
            /// </summary>
            public bool HasLevels => MaxLevel > 0 && !IsSea;
            public string Levels => MinLevel == MaxLevel ? $"Lv {MinLevel}" : $"Lv {MinLevel}-{MaxLevel}";

            /// <summary>
            /// Goes through ZoneAt every call, so a point belongs to exactly one zone.
            /// </summary>
            public bool Contains(Vector3 p) => ZoneAt(p).Name == Name;
        }

        public static readonly Zone Town = new Zone
        { Name = "Al-Qibla", Arabic = "القبلة", MinLevel = 1, MaxLevel = 2, Label = new Vector2(80, -150) * Stretch, Tint = new Color(1.00f, 0.85f, 0.45f) };

        public static readonly Zone Bay = new Zone
        { Name = "Kuwait Bay", Arabic = "جون الكويت", MinLevel = 1, MaxLevel = 70, Label = new Vector2(-120, 200) * Stretch, Tint = new Color(0.45f, 0.85f, 0.95f) };
        public static readonly Zone Gulf = new Zone
        { Name = "The Gulf", Arabic = "الخليج", MinLevel = 1, MaxLevel = 70, Label = new Vector2(500, -200) * Stretch, Tint = new Color(0.40f, 0.80f, 0.95f) };
        public static readonly Zone Sabiya = new Zone
        { Name = "Sabiya Desert", Arabic = "صحراء الصبية", MinLevel = 1, MaxLevel = 10, Label = new Vector2(130, 325) * Stretch, Tint = new Color(0.95f, 0.80f, 0.50f) };
        public static readonly Zone Batin = new Zone
        { Name = "Wadi Al-Batin", Arabic = "وادي الباطن", MinLevel = 10, MaxLevel = 20, Label = new Vector2(-470, 40) * Stretch, Tint = new Color(0.90f, 0.65f, 0.40f) };
        public static readonly Zone JalAzZor = new Zone
        { Name = "Jal Az-Zor", Arabic = "جال الزور", MinLevel = 20, MaxLevel = 30, Label = new Vector2(-130, 330) * Stretch, Tint = new Color(0.95f, 0.55f, 0.50f) };
        public static readonly Zone Jahra = new Zone
        { Name = "Al-Jahra Plain", Arabic = "سهل الجهراء", MinLevel = 30, MaxLevel = 40, Label = new Vector2(-300, -170) * Stretch, Tint = new Color(0.80f, 0.60f, 0.95f) };
        public static readonly Zone Burgan = new Zone
        { Name = "Burgan Fields", Arabic = "حقول برقان", MinLevel = 40, MaxLevel = 50, Label = new Vector2(180, -400) * Stretch, Tint = new Color(1.00f, 0.45f, 0.40f) };
        public static readonly Zone Border = new Zone
        { Name = "Beyond the border", Arabic = "خارج الحدود", MinLevel = 0, MaxLevel = 0, Label = new Vector2(-520, -400) * Stretch, Tint = new Color(0.6f, 0.6f, 0.6f) };

        /// <summary>
        /// Only the five land regions with level bands. Town, both seas and Border are left out.
        /// </summary>
        public static readonly Zone[] Regions = { Sabiya, Batin, JalAzZor, Jahra, Burgan };
        public static readonly Zone[] Zones = { Town, Bay, Gulf, Sabiya, Batin, JalAzZor, Jahra, Burgan, Border };

        // -- Waypoints --------------------------------------------------------

        public struct Waypoint
        {
            public string Name;
            public string Arabic;
            public Vector3 Position;
            public bool Known;
            public bool IsVillage;
        }

        /// <summary>Named places to travel to; the villages are marked.</summary>
        public static readonly Waypoint[] Waypoints =
        {
            new Waypoint { Name = Town.Name,    Arabic = Town.Arabic,    Position = new Vector3(0, 0, -46), Known = true },
            new Waypoint { Name = "Your Home",  Arabic = "بيتك",         Position = new Vector3(-40, 0, -66), Known = true },
            new Waypoint { Name = "The Shore",  Arabic = "السيف",        Position = new Vector3(0, 0, 74) },
            new Waypoint { Name = "Sharq",      Arabic = "شرق",          Position = new Vector3(120, 0, 1955), IsVillage = true },
            new Waypoint { Name = "Al-Murqab",  Arabic = "المرقاب",      Position = new Vector3(-1545, 0, 520), IsVillage = true },
            new Waypoint { Name = "Jibla",      Arabic = "جبلة",         Position = new Vector3(-120, 0, 1825), IsVillage = true },
            new Waypoint { Name = "Al-Jahra",   Arabic = "الجهراء",      Position = new Vector3(-820, 0, -40), IsVillage = true },
            new Waypoint { Name = "Salmiya",    Arabic = "السالمية",     Position = new Vector3(505, 0, -820), IsVillage = true },
        };

        /// <summary>The villages, in order.</summary>
        public static readonly string[] TownOrder = { Town.Name, "Sharq", "Al-Murqab", "Jibla", "Al-Jahra", "Salmiya" };

        /// <summary>
        /// Where the villages stand on the first map, so a point near one of
        /// them is carried to that village's place in this world. Al-Qibla is
        /// not here: points near the centre are kept as they are.
        /// </summary>
        static readonly (string name, Vector3 position)[] FirstMapTowns =
        {
            ("Sharq",     new Vector3(160, 0, 450)),
            ("Al-Murqab", new Vector3(-450, 0, 150)),
            ("Jibla",     new Vector3(-140, 0, 470)),
            ("Al-Jahra",  new Vector3(-300, 0, 10)),
            ("Salmiya",   new Vector3(300, 0, -160)),
        };

        /// <summary>The stable at Al-Qibla, kept clear of
        /// <see cref="HousePlots"/>.</summary>
        public static readonly Vector3 QiblaStable = new Vector3(75, 0, -100);

        // -- Camps ------------------------------------------------------------

        public struct Camp
        {
            public Vector3 Centre;
            public int Kind;
            public int Level;
            public Camp(float x, float z, int kind, int level)
            {
                Centre = new Vector3(x, 0, z);
                Kind = kind;
                Level = level;
            }
        }

        /// <summary>
        /// Wild camps, each with its kind and level.
        /// </summary>
        public static readonly Camp[] Camps =
        {
            new Camp(180, 1655, 0, 2), new Camp(410, 1680, 0, 4),
            new Camp(530, 1960, 0, 5), new Camp(140, 1400, 0, 7),
            new Camp(945, 1960, 0, 8), new Camp(840, 1295, 0, 10),
            new Camp(-1650, 120, 1, 11), new Camp(-1505, 1050, 1, 13),
            new Camp(-1360, 1240, 1, 14), new Camp(-1750, -280, 1, 16),
            new Camp(-1400, 1470, 1, 18), new Camp(-1260, 1960, 1, 20),
            new Camp(-330, 1595, 2, 21), new Camp(-330, 2065, 2, 23),
            new Camp(-450, 1795, 2, 24), new Camp(-175, 1365, 2, 26),
            new Camp(-770, 1995, 2, 28), new Camp(-840, 1365, 2, 30),
            new Camp(-1125, -60, 1, 31), new Camp(-805, -350, 1, 33),
            new Camp(-1040, -275, 1, 34), new Camp(-1310, 85, 1, 36),
            new Camp(-1260, -420, 1, 38), new Camp(-910, -770, 1, 40),
            new Camp(280, -1050, 2, 41), new Camp(40, -865, 2, 43),
            new Camp(875, -1155, 2, 44), new Camp(1045, -1310, 2, 46),
            new Camp(-420, -910, 2, 48), new Camp(1400, -1645, 2, 50),
        };

        // -- Roads ------------------------------------------------------------

        /// <summary>
        /// The roads out of Al-Qibla to the villages. A house is not planted
        /// on or beside one of them.
        /// </summary>
        public static readonly (Vector2 from, Vector2 to)[] Roads =
        {
            // From Al-Qibla.
            (new Vector2(0, -56), new Vector2(0, -120)),
            (new Vector2(0, -120), new Vector2(505, -820)),   // to Salmiya
            (new Vector2(0, -120), new Vector2(-70, -1155)),
            (new Vector2(0, -120), new Vector2(-820, -40)),   // main road west
            (new Vector2(-820, -40), new Vector2(-1380, 40)),
            (new Vector2(-1380, 40), new Vector2(-1545, 520)),
            (new Vector2(-1545, 520), new Vector2(-1050, 1470)),
            (new Vector2(-1050, 1470), new Vector2(-120, 1825)),
            (new Vector2(-120, 1825), new Vector2(120, 1955)),
            // Road north to Sharq.
            (new Vector2(70, 835), new Vector2(120, 1955)),
        };

        // -- Bosses -----------------------------------------------------------

        public struct Boss
        {
            public string Town;
            public string Name;
            public string Arabic;
            public int Kind;
            public Vector3 Position;
            public int Level;
        }

        /// <summary>
        /// Each boss sits 5 levels above the top of its village's region. For example, Sharq's boss
        /// is 10 + 5 = 15 and Salmiya's is 50 + 5 = 55.
        /// </summary>
        public static readonly Boss[] Bosses =
        {
            new Boss { Town = "Sharq", Name = "Umm Al-Saaf wal-Leef", Arabic = "أم الصوف والليف",
                Kind = 0, Position = new Vector3(362, 0, 2095), Level = Sabiya.MaxLevel + 5 },
            new Boss { Town = "Al-Murqab", Name = "Al-Si'lwa", Arabic = "السعلوة",
                Kind = 1, Position = new Vector3(-1473, 0, 790), Level = Batin.MaxLevel + 5 },
            new Boss { Town = "Jibla", Name = "Al-Tantal", Arabic = "الطنطل",
                Kind = 2, Position = new Vector3(-120, 0, 1545), Level = JalAzZor.MaxLevel + 5 },
            new Boss { Town = "Al-Jahra", Name = "Hmarat Al-Gayla", Arabic = "حمارة القايلة",
                Kind = 3, Position = new Vector3(-936, 0, -475), Level = Jahra.MaxLevel + 5 },
            new Boss { Town = "Salmiya", Name = "Umm Al-Duwais", Arabic = "أم الدويس",
                Kind = 4, Position = new Vector3(785, 0, -820), Level = Burgan.MaxLevel + 5 },
        };

        // -- House plots ------------------------------------------------------

        public struct HousePlot
        {
            public string Town;
            public int Number;
            public Vector3 Position;
            public string Name => $"{Town} Plot {Number}";
        }

        // -- World rules ------------------------------------------------------

        /// <summary>
        /// Whether a point is inside the world: east of the west border,
        /// north of the south border, and within the square.
        /// </summary>
        public static bool InKuwait(Vector3 p)
        {
            // All four tests must pass. A point exactly on a border or on the square's edge counts
            // as outside.
            return p.x > WestBorderX(p.z)
                && p.z > SouthBorderZ(p.x)
                && Mathf.Abs(p.x) < Half && Mathf.Abs(p.z) < Half;
        }

        /// <summary>
        /// A point outside the world, stepped back inside its borders.
        /// </summary>
        public static Vector3 BackInside(Vector3 p)
        {
            // Steps at most 200 times, one metre east or north each time, so a point far outside
            // may come back still outside.
            for (int i = 0; !InKuwait(p) && i < 200; i++)
            {
                if (p.x <= WestBorderX(p.z)) p.x += 1f;
                if (p.z <= SouthBorderZ(p.x)) p.z += 1f;
                // The clamp keeps each step strictly within the square, 1 metre from its edge.
                p.x = Mathf.Clamp(p.x, -Half + 1, Half - 1);
                p.z = Mathf.Clamp(p.z, -Half + 1, Half - 1);
            }
            return p;
        }

        /// <summary>
        /// Order matters. Border comes first, then any water, then the Batin strip along the west
        /// border. Only then are the land regions split by position, so a wet point never reports a
        /// land region.
        /// </summary>
        public static Zone ZoneAt(Vector3 p)
        {
            if (!InKuwait(p))                        return Border;
            // Water counts as the bay only between the bay's ends, give or take 2 metres, and west
            // of the Gulf shore plus 20. All other water is the Gulf.
            if (WaterDistance(p.x, p.z) > 0f)    return (p.z > BaySouth - 2f && p.z < BayNorth + 2f && p.x < CoastX(p.z) + 20f) ? Bay : Gulf;
            if (p.x < WestBorderX(p.z) + BatinWidth) return Batin;
            // North of 825 the land splits at x = 0: west is Jal Az-Zor and east is Sabiya.
            if (p.z > 825)
                return p.x < 0 ? JalAzZor : Sabiya;
            // Al-Qibla covers the middle band. Land west of -700 is the Jahra plain, and whatever
            // is left south and east is Burgan.
            if (p.x >= -700 && p.x <= 805 && p.z >= -700) return Town;
            if (p.x < -700)                  return Jahra;
            return Burgan;
        }

        /// <summary>
        /// Returns a default Waypoint, with a zero position, when no name matches. TownOrder,
        /// FirstMapTowns and Bosses must use these exact names.
        /// </summary>
        public static Waypoint WaypointNamed(string name) => System.Array.Find(Waypoints, w => w.Name == name);

        /// <summary>
        /// Carries a position saved on the first map into this world.
        /// </summary>
        public static Vector3 FromFirstMap(Vector3 p)
        {
            // Points within 160 of the centre are kept as they are, since the town centre kept its
            // place.
            if (new Vector2(p.x, p.z).magnitude < 160f)
                return p;
            foreach (var (name, target) in FirstMapTowns)
            {
                // Within 120 of a first-map village, the point keeps its offset from that village
                // around the village's new place.
                if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(target.x, target.z)) <= 120f)
                {
                    var position = WaypointNamed(name).Position;
                    return new Vector3(position.x + p.x - target.x, p.y, position.z + p.z - target.z);
                }
            }
            // Any other point is scaled by Stretch. If that lands outside the world or within 4
            // metres of water, the player is put at Al-Qibla instead, lifted to 1.2.
            var stretched = new Vector3(p.x * Stretch, p.y, p.z * Stretch);
            return InKuwait(stretched) && WaterDistance(stretched.x, stretched.z) <= -4f
                ? stretched
                : new Vector3(0, 1.2f, -46f);
        }

        /// <summary>Al-Qibla and every village, where house plots are laid round.</summary>
        public static IEnumerable<(string name, Vector3 position)> PlotTowns()
        {
            // Al-Qibla's centre comes first, ahead of the villages, in Waypoints order. This
            // matches the Al-Qibla waypoint's position.
            yield return (Town.Name, new Vector3(0, 0, -46));
            foreach (var w in Waypoints)
                if (w.IsVillage) yield return (w.Name, w.Position);
        }

        /// <summary>
        /// Where the ground around each village can be bought. Laid out once
        /// and kept: rings round each village, walked outward, taking every
        /// spot <see cref="PlotSpotClear"/> allows until the village has
        /// <see cref="PlotsPerTown"/> plots. Al-Qibla's plots also keep clear
        /// of its own buildings, the stable and the bridge.
        /// </summary>
        public static IReadOnlyList<HousePlot> HousePlots
        {
            get
            {
                // Built once on first read and cached. Later reads return the same list.
                if (_plots != null) return _plots;
                // The list is assigned before filling because PlotSpotClear checks each new spot
                // against the plots already laid in it.
                _plots = new List<HousePlot>();
                var towns = new List<(string name, Vector3 position)>(PlotTowns());
                var keepOut = new (Vector2 at, float radius)[]
                {
                    (new Vector2(0, 0), 95),
                    (new Vector2(-96, -72), 55),
                    (new Vector2(-40, -86), 38),
                    (new Vector2(42, -80), 40),
                    (new Vector2(QiblaStable.x, QiblaStable.z), 26),
                    (new Vector2(JaberBridgeX, 40), 30),
                };
                foreach (var (town, centre) in towns)
                {
                    // Plot numbers start at 1 for each village.
                    int number = 0;
                    var at = new Vector2(centre.x, centre.z);
                    // Al-Qibla's rings start wider, at 120, than the villages' at 88. Rings grow
                    // by 24 and stop before 400, so a crowded village can end up with fewer than
                    // PlotsPerTown plots.
                    for (float ring = town == Town.Name ? 120f : 88f; number < PlotsPerTown && ring < 400f; ring += 24f)
                    {
                        // About one spot per 24 metres of circumference. For example, a ring of
                        // 120 gives floor(753.98 / 24) = 31 spots, and a ring of 88 gives 23.
                        int spots = Mathf.FloorToInt(2 * Mathf.PI * ring / 24f);
                        for (int i = 0; i < spots && number < PlotsPerTown; i++)
                        {
                            float angle = 2 * Mathf.PI * i / spots;
                            var p = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring;
                            if (!PlotSpotClear(p, town, towns, keepOut)) continue;
                            _plots.Add(new HousePlot { Town = town, Number = ++number, Position = new Vector3(p.x, 0, p.y) });
                        }
                    }
                }
                return _plots;
            }
        }

        /// <summary>
        /// Whether a patch of ground in a village can be the next numbered house.
        /// Not near water, not on the northern crossing, not near the world's
        /// edge, not on a road, in a wild camp, by another village or on a house
        /// already laid, and for Al-Qibla not in its kept-out ground.
        /// </summary>
        static bool PlotSpotClear(Vector2 p, string town, List<(string name, Vector3 position)> towns,
            (Vector2 at, float radius)[] qiblaKeepOut)
        {
            if (WaterDistance(p.x, p.y) > -16f) return false;
            // Keeps plots off the northern crossing's strip.
            if (p.x < 30f && p.y > 857f && p.y < 923f) return false;
            if (p.y > 857f && Mathf.Abs(p.x) < 32f) return false;
            // Plots must also stand at least 14 metres inside every border and the square's edge.
            if (!InKuwait(new Vector3(p.x, 0, p.y))
                || Mathf.Min(p.x - WestBorderX(p.y), p.y - SouthBorderZ(p.x), Half - Mathf.Abs(p.x), Half - Mathf.Abs(p.y)) < 14f)
                return false;
            if (Roads.Any(r => SegmentDistance(p, r.from, r.to) < 14f)) return false;
            // Camps are treated as discs of radius 48.
            if (Camps.Any(c => Vector2.Distance(p, new Vector2(c.Centre.x, c.Centre.z)) < 48f)) return false;
            foreach (var (name, position) in towns)
                if (name != town && Vector2.Distance(p, new Vector2(position.x, position.z)) < 80f) return false;
            foreach (var plot in _plots)
                if (Vector2.Distance(p, new Vector2(plot.Position.x, plot.Position.z)) < 2 * PlotHalf + 5) return false;
            if (town == Town.Name)
                foreach (var (at, radius) in qiblaKeepOut)
                    if (Vector2.Distance(p, at) < radius) return false;
            return true;
        }

        static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // t is the projection of p onto the segment, clamped to 0–1 so the distance is
            // measured to an end point beyond either end.
            var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>Whether a point is in a house's building ground.</summary>
        public static bool IsSafe(Vector3 p)
        {
            // A square zone 15 metres either side of the plot centre: the plot's half-width of 9
            // plus a 6 metre margin. IsSafe also forces the plot list to be built on first use.
            const float safe = PlotHalf + 6f;
            foreach (var plot in HousePlots)
                if (Mathf.Abs(p.x - plot.Position.x) < safe && Mathf.Abs(p.z - plot.Position.z) < safe)
                    return true;
            return false;
        }

        /// <summary>How a plot's price scales in each village.</summary>
        public static float PlotPriceFactor(string town)
        {
            // Any name not listed, Al-Qibla included, uses the base price factor of 1.
            switch (town)
            {
                case "Sharq": return 1.2f;
                case "Al-Murqab": return 1.4f;
                case "Jibla": return 1.6f;
                case "Al-Jahra": return 1.8f;
                case "Salmiya": return 2f;
                default: return 1f;
            }
        }

        public const int LevelUpGift = 50;

        public const int TokenPrice = 100;

        public const int TeleportTokens = 1;

        /// <summary>Tokens every time an avatar reaches a level.</summary>
        public const int LevelUpTokens = 1;

        /// <summary>A chance that a monster killed drops one token.</summary>
        public const float MonsterTokenChance = 0.030f;

        /// <summary>Tokens a boss pays.</summary>
        public const int BossTokens = 3;

        public const float BossRespawnSeconds = 30 * 60f;
        public const float BossFightRadius = 60f;

        /// <summary>
        /// A boss grows tougher with the players around it: <c>MonsterTokenChance</c>
        /// times whole tens of players.
        /// </summary>
        public static float BossScale(int players) => 1f + MonsterTokenChance * (Mathf.Max(0, players) / 10);

        // Monster strength grows with its level.
        public static float MonsterHealth(float baseHealth, int level) => baseHealth * (1f + 0.3f * (level - 1));
        /// <summary>
        /// Level 1 is the base. At level 10, health is ×3.7 and damage is ×1.9.
        /// </summary>
        public static float MonsterDamage(float baseDamage, int level) => baseDamage * (1f + 0.1f * (level - 1));

        /// <summary>
        /// For example, a level 10 monster gives 30 + 120 = 150 XP.
        /// </summary>
        public static int MonsterXp(int level) => 30 + 12 * level;

        /// <summary>
        /// Reward by zone name. Town, both seas and Border all give 10.
        /// </summary>
        public static int KillReward(Vector3 p)
        {
            switch (ZoneAt(p).Name)
            {
                case "Sabiya Desert": return 20;
                case "Wadi Al-Batin": return 30;
                case "Jal Az-Zor": return 40;
                case "Al-Jahra Plain": return 50;
                case "Burgan Fields": return 60;
                default: return 10;
            }
        }

        /// <summary>
        /// Level 11 gives 1 + 0.08 × 10 = 1.8.
        /// </summary>
        public static float PlayerPower(int level) => 1f + 0.08f * (level - 1);
    }
}
