/*
 * Builds the playable world in code before any scene loads. Build first turns World's coast into a
 * Terrain heightmap, then creates every other object under the inactive _root and fills each
 * component's fields from World, Horses and fixed offsets, switching the root on last. Placement
 * goes through OnGround, which samples the terrain kept in _terrain, so MakeTerrain must run
 * before any helper that places on the ground. Empty, Block and Zone parent to _root unless given
 * a parent, and Part is the shared primitive maker that parents, scales, paints and, unless solid,
 * strips the collider.
 */
using System.Collections.Generic;
using Torvono.Account;
using Torvono.Audio;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Crafting;
using Torvono.Enemies;
using Torvono.Farm;
using Torvono.Gathering;
using Torvono.Housing;
using Torvono.Loot;
using Torvono.Mounts;
using Torvono.Net;
using Torvono.Player;
using Torvono.Puzzles;
using Torvono.Story;
using Torvono.Trade;
using Unity.Netcode;
using UnityEngine;

namespace Torvono.Game
{
    /// <summary>
    /// Creates the scene Unity would have loaded, from World's own data: the ground from the
    /// coast, the player, the camera, the HUD and the managers, what stands in each town, the
    /// camps and bosses, and chapter 1's places. Primitives stand in for the models.
    /// Everything is made under one inactive root and woken together, as a loaded scene is, so
    /// each part is wired before its Awake.
    /// </summary>
    public static class SceneBuilder
    {
        /// <summary>The sea floor's slope away from the shore, and the land's inland.</summary>
        const float SeaSlope = 0.5f, LandSlope = 0.02f, HillTop = 20f;
        /// <summary>
        /// One unit under the lowest sea-floor height that Height returns, so even the deepest
        /// point maps to a heightmap value above zero.
        /// </summary>
        const float TerrainBase = -World.SeaDepth - 1f;

        /// <summary>
        /// Both are set by Build and MakeTerrain before anything is placed; the helpers below read
        /// them without checks.
        /// </summary>
        static Transform _root;
        static Terrain _terrain;
        /// <summary>
        /// One URP Lit material per colour: later calls to Paint with an equal Color get the same
        /// instance.
        /// </summary>
        static readonly Dictionary<Color, Material> Paints = new Dictionary<Color, Material>();

        static readonly Color Sand = new Color(0.86f, 0.72f, 0.5f), Mud = new Color(0.72f, 0.58f, 0.42f),
            Wood = new Color(0.45f, 0.3f, 0.18f), Skin = new Color(0.8f, 0.62f, 0.45f), Thobe = new Color(0.95f, 0.95f, 0.92f),
            Danger = new Color(0.9f, 0.15f, 0.1f), Gold = new Color(1f, 0.8f, 0.3f), Sea = new Color(0.2f, 0.55f, 0.8f);

        /// <summary>
        /// Unity calls this once before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Build()
        {
            // The terrain is made first and outside the root, so it is live at once and OnGround
            // can sample it while the rest is placed.
            MakeTerrain();
            var root = new GameObject("Scene");
            root.SetActive(false);
            _root = root.transform;

            // The camera comes before the player because MakePlayer hands its transform to the
            // controller; the follow target can only be set once the player exists.
            var camera = Empty("Main Camera", Vector3.zero).AddComponent<Camera>();
            var follow = camera.gameObject.AddComponent<ThirdPersonCamera>();
            ThirdPersonController player = MakePlayer(camera.transform);
            follow.target = player.transform;
            Managers(player);
            foreach (string town in World.TownOrder) MakeTown(town);
            MakeHome();
            MakeNature();
            foreach (var plot in World.HousePlots)
            {
                // Town plots get their town's price: both token counts are scaled and rounded, so
                // a rent of 10 with a factor of 1.5 becomes 15.
                var made = MakePlot(plot.Name, "قسيمة " + plot.Number, plot.Town, plot.Position);
                made.isTownPlot = true;
                float factor = World.PlotPriceFactor(plot.Town);
                made.rentTokens = Mathf.RoundToInt(made.rentTokens * factor);
                made.buyTokens = Mathf.RoundToInt(made.buyTokens * factor);
            }
            // Each camp gets three monsters of its kind and level, 5 units from its centre at 0,
            // 120 and 240 degrees.
            foreach (var camp in World.Camps)
                for (int i = 0; i < 3; i++)
                    MakeEnemy(camp.Kind, camp.Level, camp.Centre + Ring(i, 3, 5f));
            foreach (var boss in World.Bosses)
            {
                // Kind % 3 folds any boss kind into the three bodies MakeEnemy draws, and size 2.2
                // makes bosses larger than camp monsters; the 1500 health replaces whatever the
                // Health held before.
                EnemyAI ai = MakeEnemy(boss.Kind % 3, boss.Level, boss.Position, 2.2f, boss.Name, boss.Arabic);
                ai.GetComponent<Health>().maxHealth = 1500f;
                ai.gameObject.AddComponent<WorldBoss>().town = boss.Town;
            }
            MakeChapterOne(player);
            root.SetActive(true);
        }

        // -- Ground ------------------------------------------------------------

        /// <summary>The height World's coast gives a point: the sea floor sinks to SeaDepth below
        /// the shore, the land rises gently inland.</summary>
        public static float Height(float x, float z)
        {
            float wet = World.WaterDistance(x, z);
            // WaterDistance is positive over water and negative on land. At sea the floor drops
            // 0.5 per unit from the shore and stops at -SeaDepth; on land it climbs 0.02 per unit,
            // so 100 units inland is WaterLevel + 2 and the HillTop cap of 20 is reached 1000
            // units in.
            return wet > 0f ? Mathf.Max(-World.SeaDepth, World.WaterLevel - wet * SeaSlope)
                            : World.WaterLevel + Mathf.Min(-wet * LandSlope, HillTop);
        }

        static void MakeTerrain()
        {
            // Unity heightmaps take a power of two plus one samples per side; 1025 is 1024 + 1.
            const int resolution = 1025;
            // The terrain's vertical size runs from TerrainBase up to the highest land Height can
            // give, plus 1, so every height divided by it stays between 0 and 1 as SetHeights
            // requires.
            float top = HillTop + World.WaterLevel - TerrainBase + 1f;
            var heights = new float[resolution, resolution];
            for (int row = 0; row < resolution; row++)
                for (int col = 0; col < resolution; col++)
                {
                    // Columns step along x and rows along z, from -Half to -Half + Size in 1024
                    // equal steps, matching the [row, col] order SetHeights reads.
                    float x = -World.Half + col * World.Size / (resolution - 1);
                    float z = -World.Half + row * World.Size / (resolution - 1);
                    heights[row, col] = (Height(x, z) - TerrainBase) / top;
                }
            var data = new TerrainData { heightmapResolution = resolution, size = new Vector3(World.Size, top, World.Size) };
            data.SetHeights(0, 0, heights);
            GameObject ground = Terrain.CreateTerrainGameObject(data);
            // With the corner at (-Half, TerrainBase, -Half), a stored fraction h comes back as
            // TerrainBase + h * top, which is Height(x, z) again.
            ground.transform.position = new Vector3(-World.Half, TerrainBase, -World.Half);
            _terrain = ground.GetComponent<Terrain>();
        }

        /// <summary>The point on the ground (or the sea floor) under x, z.</summary>
        static Vector3 OnGround(Vector3 at) =>
            new Vector3(at.x, _terrain.SampleHeight(at) + _terrain.transform.position.y, at.z);

        static Vector3 Ring(int i, int count, float radius)
        {
            // Evenly spaced points on a flat circle, starting on +x: Ring(1, 3, 5) is at 120
            // degrees, about (-2.5, 0, 4.33).
            float angle = i * Mathf.PI * 2f / count;
            return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        // -- Parts -------------------------------------------------------------

        static Material Paint(Color color)
        {
            if (!Paints.TryGetValue(color, out Material material))
                Paints[color] = material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = color };
            return material;
        }

        static GameObject Empty(string name, Vector3 at, Transform parent = null)
        {
            var go = new GameObject(name);
            // Parenting without keeping world position and then setting the world position makes
            // at a world point, whatever the parent.
            go.transform.SetParent(parent != null ? parent : _root, false);
            go.transform.position = at;
            return go;
        }

        /// <summary>A primitive placed in its parent's space; only solid ones keep a collider.</summary>
        static GameObject Part(string name, PrimitiveType shape, Transform parent, Vector3 local, Vector3 size, Color color, bool solid = false)
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = Paint(color);
            // DestroyImmediate removes the collider right away, so nothing built later in this
            // pass finds it.
            if (!solid) Object.DestroyImmediate(go.GetComponent<Collider>());
            return go;
        }

        /// <summary>A block standing on the ground that the player can climb onto.</summary>
        static GameObject Block(string name, Vector3 at, Vector3 size, Color color, Transform parent = null)
        {
            GameObject go = Part(name, PrimitiveType.Cube, parent != null ? parent : _root, Vector3.zero, size, color, true);
            // Unity's cube is centred on its position, so raising it half its height puts its base
            // on at: a 2-tall block gets its centre 1 above.
            go.transform.position = at + Vector3.up * size.y / 2f;
            return go;
        }

        /// <summary>A trigger volume for the player to walk into.</summary>
        static T Zone<T>(string name, Vector3 at, Vector3 size) where T : MonoBehaviour
        {
            GameObject go = Empty(name, at);
            go.transform.localScale = size;
            T zone = go.AddComponent<T>();
            go.GetComponent<Collider>().isTrigger = true;
            return zone;
        }

        /// <summary>The humanoid figure: limbs that HumanoidRig poses and the parts CharacterLook
        /// dresses. The root stands at the feet.</summary>
        static HumanoidRig Humanoid(string name, Transform parent, Color cloth)
        {
            GameObject model = Empty(name, Vector3.zero, parent);
            // The player is placed 1.1 and the villagers and NPCs 1 above the ground, so dropping
            // the model by 1 puts its feet near the ground.
            model.transform.localPosition = Vector3.down;
            Transform body = model.transform;
            // Each limb is a pivot at hip or shoulder with a capsule under it. The capsule, scaled
            // to length on y and centred length below, spans from the pivot down 2 × length, so
            // turning the pivot swings the whole limb.
            foreach (var (limb, x, y, length) in new[] { ("LegL", -0.14f, 0.9f, 0.45f), ("LegR", 0.14f, 0.9f, 0.45f), ("ArmL", -0.36f, 1.55f, 0.35f), ("ArmR", 0.36f, 1.55f, 0.35f) })
            {
                Transform pivot = Empty(limb, Vector3.zero, body).transform;
                pivot.localPosition = new Vector3(x, y, 0f);
                Part(limb + " Part", PrimitiveType.Capsule, pivot, new Vector3(0f, -length, 0f), new Vector3(0.17f, length, 0.17f), limb.StartsWith("Leg") ? cloth : Skin);
            }
            Part("Body", PrimitiveType.Cylinder, body, new Vector3(0f, 1.25f, 0f), new Vector3(0.55f, 0.45f, 0.35f), cloth);
            Transform head = Part("Head", PrimitiveType.Sphere, body, new Vector3(0f, 1.85f, 0f), Vector3.one * 0.36f, Skin).transform;
            // Every figure gets all the hair, headwear and cloak parts at once; which of them show
            // is not set here.
            Part("Eyes", PrimitiveType.Cube, head, new Vector3(0f, 0.05f, 0.45f), new Vector3(0.6f, 0.12f, 0.1f), Color.black);
            Part("Hair", PrimitiveType.Sphere, head, new Vector3(0f, 0.2f, -0.05f), new Vector3(1.05f, 0.75f, 1.05f), Color.black);
            Part("Beard", PrimitiveType.Cube, head, new Vector3(0f, -0.35f, 0.3f), new Vector3(0.7f, 0.35f, 0.4f), Color.black);
            Part("Ghutra", PrimitiveType.Cube, head, new Vector3(0f, 0.25f, -0.1f), new Vector3(1.2f, 0.7f, 1.2f), Thobe);
            Part("Shayla", PrimitiveType.Sphere, head, new Vector3(0f, 0.1f, -0.1f), new Vector3(1.2f, 1.2f, 1.2f), Color.black);
            Part("Bisht", PrimitiveType.Cube, body, new Vector3(0f, 1.2f, -0.18f), new Vector3(0.7f, 1f, 0.08f), Color.black);
            Part("Abaya", PrimitiveType.Cube, body, new Vector3(0f, 1f, -0.2f), new Vector3(0.7f, 1.5f, 0.1f), Color.black);
            return model.AddComponent<HumanoidRig>();
        }

        /// <summary>A horse or camel model in its coat, with its legs for HorseRig and the
        /// "Cargo" rack that shows while crates ride along.</summary>
        static GameObject Mount(Horse horse, Transform parent)
        {
            // Camels use 1.35 times every position and size below, so they keep a horse's layout,
            // only bigger.
            float size = horse.IsCamel ? 1.35f : 1f;
            GameObject go = Empty(horse.Name, Vector3.zero, parent);
            go.transform.localPosition = Vector3.down;
            Transform t = go.transform;
            Part("Body", PrimitiveType.Cube, t, new Vector3(0f, 1.3f, 0f) * size, new Vector3(0.6f, 0.6f, 1.6f) * size, horse.Coat);
            if (horse.IsCamel) Part("Hump", PrimitiveType.Sphere, t, new Vector3(0f, 1.75f, 0f) * size, new Vector3(0.5f, 0.4f, 0.6f) * size, horse.Coat);
            var rig = go.AddComponent<HorseRig>();
            // Same hanging-limb layout as Humanoid's limbs, scaled by size.
            Transform Pivot(string name, Vector3 at, Vector3 part, Vector3 scale)
            {
                Transform pivot = Empty(name, Vector3.zero, t).transform;
                pivot.localPosition = at * size;
                Part(name + " Part", PrimitiveType.Cube, pivot, part * size, scale * size, horse.Coat);
                return pivot;
            }
            rig.legFL = Pivot("LegFL", new Vector3(-0.2f, 1f, 0.6f), new Vector3(0f, -0.5f, 0f), new Vector3(0.15f, 1f, 0.15f));
            rig.legFR = Pivot("LegFR", new Vector3(0.2f, 1f, 0.6f), new Vector3(0f, -0.5f, 0f), new Vector3(0.15f, 1f, 0.15f));
            rig.legBL = Pivot("LegBL", new Vector3(-0.2f, 1f, -0.6f), new Vector3(0f, -0.5f, 0f), new Vector3(0.15f, 1f, 0.15f));
            rig.legBR = Pivot("LegBR", new Vector3(0.2f, 1f, -0.6f), new Vector3(0f, -0.5f, 0f), new Vector3(0.15f, 1f, 0.15f));
            rig.neck = Pivot("Neck", new Vector3(0f, 1.5f, 0.75f), new Vector3(0f, 0.35f, 0.15f), new Vector3(0.25f, 0.8f, 0.3f));
            rig.tail = Pivot("Tail", new Vector3(0f, 1.5f, -0.8f), new Vector3(0f, -0.3f, 0f), new Vector3(0.08f, 0.6f, 0.08f));
            GameObject cargo = Part("Cargo", PrimitiveType.Cube, t, new Vector3(0f, 1.75f, -0.5f) * size, new Vector3(0.8f, 0.35f, 0.5f) * size, Wood);
            cargo.SetActive(false);
            return go;
        }

        // -- The player, the camera's target ----------------------------------

        static ThirdPersonController MakePlayer(Transform camera)
        {
            // The player starts at the home town's waypoint, 1.1 above the ground.
            GameObject go = Empty("Torvono", OnGround(World.WaypointNamed(World.Town.Name).Position) + Vector3.up * 1.1f);
            var controller = go.AddComponent<ThirdPersonController>();
            controller.cameraTransform = camera;
            var health = go.AddComponent<Health>();
            health.team = Team.Player;
            health.regenPerSecond = 2f;
            go.AddComponent<Buffs>();
            go.AddComponent<PlayerStats>();
            go.AddComponent<Inventory>();
            go.AddComponent<Equipment>();
            go.AddComponent<PlayerCombat>();
            go.AddComponent<PlayerInteractor>();
            go.AddComponent<Breath>();
            HumanoidRig rig = Humanoid("Model", go.transform, Thobe);
            rig.gameObject.AddComponent<CharacterLook>();
            go.AddComponent<Gatherer>().rig = rig;
            var rider = go.AddComponent<Rider>();
            rider.model = rig.transform;
            // One mount model per Horses.All entry, at the same index, all built under the player.
            rider.horseModels = new GameObject[Horses.All.Length];
            for (int i = 0; i < Horses.All.Length; i++) rider.horseModels[i] = Mount(Horses.All[i], go.transform);
            return controller;
        }

        static void Managers(ThirdPersonController player)
        {
            GameObject game = Empty("Game", Vector3.zero);
            game.AddComponent<SaveSystem>();
            game.AddComponent<DialogueRunner>();
            // The class picker gets the player's PlayerCombat directly, since it lives on another
            // object.
            game.AddComponent<ClassSelect>().combat = player.GetComponent<PlayerCombat>();
            game.AddComponent<CharacterCreator>();
            game.AddComponent<Explorer>();
            game.AddComponent<Updater>();
            game.AddComponent<WorldMapView>();
            game.AddComponent<PlayerAccount>();
            game.AddComponent<MusicDirector>();
            game.AddComponent<EnvironmentRefresh>();

            // Four pooled fields of each type and four 32-point combo rings.
            var vfx = game.AddComponent<CombatVfx>();
            vfx.seaFields = Fields(FieldType.Sea, Sea);
            vfx.sunFields = Fields(FieldType.Sun, Gold);
            vfx.rings = new LineRenderer[4];
            for (int i = 0; i < vfx.rings.Length; i++)
            {
                var line = Empty("Combo Ring", Vector3.zero).AddComponent<LineRenderer>();
                line.positionCount = 32;
                vfx.rings[i] = line;
            }
            vfx.seaRing = Paint(Sea);
            vfx.sunRing = Paint(Gold);
            // Paint caches by colour, so sunRing and goldRing are the same material instance.
            vfx.goldRing = Paint(Gold);

            var hud = Empty("HUD", Vector3.zero).AddComponent<PrototypeHUD>();
            hud.player = player;
            hud.arabicFont = new Font("Arabic");

            game.AddComponent<NetBootstrap>().playerPrefab = MakeOnlinePlayer();
        }

        static ComboField[] Fields(FieldType type, Color color)
        {
            var pool = new ComboField[4];
            for (int i = 0; i < pool.Length; i++)
            {
                // The field discs hang under the root and start inactive; each is a cylinder
                // without a collider.
                GameObject disc = Part(type + " Field", PrimitiveType.Cylinder, _root, Vector3.zero, Vector3.one, color);
                pool[i] = disc.AddComponent<ComboField>();
                pool[i].type = type;
                disc.SetActive(false);
            }
            return pool;
        }

        /// <summary>The avatar other players see: a body in each class's outfit, its weapons and
        /// a mount for each entry of Horses.All. A template, never itself in the world.</summary>
        static GameObject MakeOnlinePlayer()
        {
            var prefab = new GameObject("Online Player");
            // The prefab is not under _root, so switching it off here keeps it inactive when the
            // root wakes.
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>();
            var net = prefab.AddComponent<NetPlayer>();
            net.avatar = Empty("Avatar", Vector3.zero, prefab.transform);
            net.rig = Humanoid("Model", net.avatar.transform, Thobe);
            net.model = net.rig.transform;
            net.model.gameObject.AddComponent<CharacterLook>();
            // Find looks at direct children, so hand is the ArmR pivot that Humanoid made; the
            // weapons below hang from it and swing with the arm.
            Transform body = net.model, hand = net.model.Find("ArmR");
            // The three class outfits share one shape and spot and differ only in colour.
            net.diverOutfit = Part("Diver Outfit", PrimitiveType.Cylinder, body, new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 0.1f, 0.4f), Sea);
            net.nahhamOutfit = Part("Nahham Outfit", PrimitiveType.Cylinder, body, new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 0.1f, 0.4f), Gold);
            net.nokhathaOutfit = Part("Nokhatha Outfit", PrimitiveType.Cylinder, body, new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 0.1f, 0.4f), Wood);
            net.dagger = Part("Dagger", PrimitiveType.Cube, hand, new Vector3(0f, -0.7f, 0.2f), new Vector3(0.05f, 0.05f, 0.4f), Color.gray);
            net.drum = Part("Drum", PrimitiveType.Cylinder, hand, new Vector3(0f, -0.6f, 0.2f), new Vector3(0.35f, 0.12f, 0.35f), Wood);
            net.anchor = Part("Anchor", PrimitiveType.Cube, hand, new Vector3(0f, -0.9f, 0.2f), new Vector3(0.12f, 0.7f, 0.12f), Color.gray);
            net.horses = new GameObject[Horses.All.Length];
            for (int i = 0; i < net.horses.Length; i++)
            {
                net.horses[i] = Mount(Horses.All[i], net.avatar.transform);
                net.horses[i].SetActive(false);
            }
            return prefab;
        }

        // -- Towns --------------------------------------------------------------

        static void MakeTown(string town)
        {
            // The home town uses a fixed centre at (0, 0, -46) and its own Arabic name; every
            // other town takes both from its waypoint.
            Vector3 centre = town == World.Town.Name ? new Vector3(0f, 0f, -46f) : World.WaypointNamed(town).Position;
            string arabic = town == World.Town.Name ? World.Town.Arabic : World.WaypointNamed(town).Arabic;
            // Spot turns an offset from the centre into a point on the ground.
            Vector3 Spot(Vector3 offset) => OnGround(centre + offset);

            GameObject post = Block(town + " Trading Post", Spot(new Vector3(-8f, 0f, -4f)), new Vector3(3f, 1f, 1.5f), Wood);
            post.AddComponent<TradingPost>().townName = town;
            var stone = Block(town + " Waystone", Spot(new Vector3(-4f, 0f, -12f)), new Vector3(0.8f, 2f, 0.8f), Sea).AddComponent<Waystone>();
            stone.townName = town;
            stone.townArabic = arabic;
            Vector3 stable = town == World.Town.Name ? World.QiblaStable : StableSpot(centre);
            Block(town + " Stable", OnGround(stable), new Vector3(4f, 2.5f, 3f), Wood).AddComponent<Stable>().townName = town;
            for (int i = 0; i < 3; i++)
            {
                // Three villagers 10 units out at 120-degree steps, raised 1 to make up for
                // Humanoid's drop; each gets the town centre and a radius of 14.
                GameObject walker = Empty(town + " Villager " + (i + 1), Spot(Ring(i, 3, 10f)) + Vector3.up);
                Humanoid("Model", walker.transform, i == 1 ? Mud : Thobe);
                var villager = walker.AddComponent<Villager>();
                villager.centre = centre;
                villager.radius = 14f;
            }
            // The stations and the old town houses exist only in the home town.
            if (town != World.Town.Name) return;

            var stations = new[] { Station.Blacksmith, Station.Carpenter, Station.Cook };
            // Blacksmith, carpenter and cook stand in a row at x offsets 10, 14 and 18, 8 units
            // toward -z from the centre.
            for (int i = 0; i < stations.Length; i++)
                Block(stations[i].ToString(), Spot(new Vector3(10f + i * 4f, 0f, -8f)), new Vector3(2f, 1f, 1f), Wood)
                    .AddComponent<CraftingStation>().station = stations[i];

            // The old town inside the wall, that the map draws house by house.
            GameObject houses = Empty("Old Town Houses", Vector3.zero);
            for (int i = 0; i < 12; i++)
            {
                // Twelve spots 30 degrees apart on a 44-unit ring around the world origin, not
                // around centre; the two near x = 0 (i = 3 and 9) are skipped, leaving ten houses.
                Vector3 at = Ring(i, 12, 44f);
                if (Mathf.Abs(at.x) < 12f) continue;   // the lanes north and south stay open
                Block("House " + (i + 1), OnGround(at), new Vector3(7f, 3.5f, 7f), Mud, houses.transform);
            }
        }

        /// <summary>A village's stable: StableDistance from its centre, on the first side that is dry land.</summary>
        static Vector3 StableSpot(Vector3 centre)
        {
            // Tries eight directions 45 degrees apart, starting on +x, and takes the first spot at
            // least 10 units inland and inside World.InKuwait; with none, the stable stands at the
            // centre.
            for (int i = 0; i < 8; i++)
            {
                Vector3 at = centre + Ring(i, 8, World.StableDistance);
                if (World.WaterDistance(at.x, at.z) < -10f && World.InKuwait(at)) return at;
            }
            return centre;
        }

        /// <summary>A plot with its house root, the boards of its locked gate, its building site,
        /// its storage chest, its rest zone and its sign.</summary>
        static HomePlot MakePlot(string name, string arabic, string town, Vector3 at, bool sign = true)
        {
            GameObject go = Empty(name, OnGround(at));
            var plot = go.AddComponent<HomePlot>();
            plot.plotName = name;
            plot.plotArabicName = arabic;
            plot.town = town;
            plot.clay = Paint(Mud);
            plot.coral = Paint(new Color(0.9f, 0.85f, 0.75f));
            plot.wood = Paint(Wood);
            plot.door = Paint(new Color(0.35f, 0.2f, 0.1f));
            plot.gold = Paint(Gold);
            plot.lantern = Paint(new Color(1f, 0.9f, 0.6f));
            plot.houseRoot = Empty("House", go.transform.position, go.transform).transform;
            plot.lockedGate = Part("Locked Gate", PrimitiveType.Cube, go.transform, Vector3.zero, new Vector3(3f, 2.4f, 0.2f), Wood);
            // The site and chest are Blocks under the plot: the site 3 along +x and 3 along -z,
            // the chest on the plot's centre.
            plot.site = Block("Building Site", go.transform.position + new Vector3(3f, 0f, -3f), new Vector3(1f, 0.6f, 1f), Wood, go.transform).AddComponent<ConstructionSite>();
            plot.site.plot = plot;
            plot.chest = Block("Mabeet Chest", go.transform.position, new Vector3(1.2f, 0.8f, 0.8f), Wood, go.transform).AddComponent<StorageChest>();
            plot.chest.plot = plot;
            // Zone always parents to the root, so the rest zone is moved under the plot
            // afterwards, keeping its world position and 6 × 3 × 6 size.
            plot.restZone = Zone<RestZone>("Rest Zone", go.transform.position, new Vector3(6f, 3f, 6f));
            plot.restZone.transform.SetParent(go.transform, true);
            plot.restZone.plot = plot;
            // Only MakeHome passes false; its own plot is served by Ustad Hamad instead of a sign.
            if (sign)
            {
                var builder = Block(name + " Sign", go.transform.position + new Vector3(-3f, 0f, World.PlotHalf), new Vector3(0.2f, 1.6f, 1f), Wood, go.transform)
                    .AddComponent<MasterBuilder>();
                builder.plot = plot;
                builder.isSign = true;
                builder.displayName = name;
            }
            return plot;
        }

        /// <summary>Your own plot at "Your Home" with its master builder, and the farm plot beside
        /// it with a pen of each animal.</summary>
        static void MakeHome()
        {
            Vector3 home = World.WaypointNamed("Your Home").Position;
            // The player's own plot sits 20 units toward -z from the home waypoint and has no
            // sign.
            HomePlot plot = MakePlot("Your Plot", "أرضك", World.Town.Name, home + new Vector3(0f, 0f, -20f), false);
            GameObject hamad = Empty("Ustad Hamad", OnGround(home + new Vector3(4f, 0f, -4f)) + Vector3.up);
            Humanoid("Model", hamad.transform, Mud);
            hamad.AddComponent<MasterBuilder>().plot = plot;

            HomePlot farm = MakePlot("Your Farm", "مزرعتك", World.Town.Name, new Vector3(-96f, 0f, -72f));
            farm.isFarm = true;
            var kinds = (AnimalKind[])System.Enum.GetValues(typeof(AnimalKind));
            for (int i = 0; i < kinds.Length; i++)
            {
                // Pens take corners 8 units out: even indexes on -x, odd on +x, the first two on
                // -z and later ones on +z.
                GameObject pen = Empty(kinds[i] + " Pen", OnGround(farm.transform.position + new Vector3(i % 2 == 0 ? -8f : 8f, 0f, i < 2 ? -8f : 8f)));
                Part("Fence", PrimitiveType.Cube, pen.transform, Vector3.up * 0.4f, new Vector3(8f, 0.8f, 0.1f), Wood);
                var animals = pen.AddComponent<AnimalPen>();
                animals.kind = kinds[i];
                animals.farm = farm;
                // Chickens get the pale Thobe colour, other animals Mud.
                animals.bodyMaterial = Paint(kinds[i] == AnimalKind.Chicken ? Thobe : Mud);
                animals.darkMaterial = Paint(Wood);
            }
        }

        // -- Nature, loot, enemies ---------------------------------------------

        /// <summary>Round every town a node of each kind on land and three great rocks and three
        /// great arfaj; pearl beds and oysters on the bay floor off The Shore.</summary>
        static void MakeNature()
        {
            var kinds = new[] { NodeKind.Palm, NodeKind.Sidr, NodeKind.CoralRock, NodeKind.ClayPit, NodeKind.SaltPile, NodeKind.Arfaj };
            // Only the positions of PlotTowns are used; the names are dropped.
            foreach (var (_, centre) in World.PlotTowns())
            {
                // Six kinds 30 units out at 60-degree steps, then six great nodes 70 out
                // alternating CoralRock and Arfaj; Dry pulls any wet spot inland.
                for (int i = 0; i < kinds.Length; i++) MakeNode(kinds[i], Dry(centre + Ring(i, kinds.Length, 30f)));
                for (int i = 0; i < 6; i++) MakeNode(i % 2 == 0 ? NodeKind.CoralRock : NodeKind.Arfaj, Dry(centre + Ring(i, 6, 70f)), true);
            }
            Vector3 shore = World.WaypointNamed("The Shore").Position;
            // Pearl beds at x offsets -12, 0 and 12, 26 units along +z from The Shore; Dry is not
            // used, so they stay on the bay floor.
            for (int i = 0; i < 3; i++) MakeNode(NodeKind.PearlBed, shore + new Vector3(i * 12f - 12f, 0f, 26f));
            MakeOyster("Oyster", shore + new Vector3(6f, 0f, 24f), OysterRarity.Common);
            MakeOyster("Blue Oyster", shore + new Vector3(-6f, 0f, 30f), OysterRarity.Blue);
        }

        /// <summary>The spot, or the nearest one toward the world's centre that is dry land.</summary>
        static Vector3 Dry(Vector3 at)
        {
            // Moves 10 units toward the origin at a time, at most 40 times (400 units), until
            // WaterDistance is -6 or less; if still wet after that, the last spot is returned. A
            // spot at the origin cannot move, since its normalized direction is zero.
            for (int i = 0; i < 40 && World.WaterDistance(at.x, at.z) > -6f; i++) at -= at.normalized * 10f;
            return at;
        }

        static GatherNode MakeNode(NodeKind kind, Vector3 at, bool special = false)
        {
            GameObject go = Empty(kind + (special ? " (great)" : ""), OnGround(at));
            var node = go.AddComponent<GatherNode>();
            node.kind = kind;
            node.special = special;
            float size = special ? 2f : 1f;
            // Plants are green, clay Mud, salt Thobe and pearl beds Sea; CoralRock falls to the
            // pale coral colour.
            Color color = kind == NodeKind.Palm || kind == NodeKind.Sidr || kind == NodeKind.Arfaj ? new Color(0.3f, 0.55f, 0.25f)
                : kind == NodeKind.ClayPit ? Mud : kind == NodeKind.SaltPile ? Thobe : kind == NodeKind.PearlBed ? Sea : new Color(0.9f, 0.85f, 0.75f);
            // Unity's cylinder is 2 tall at scale 1, so a normal node's full shape (y scale 1,
            // centre 1 up) stands on the ground; the spent stump is 0.3 tall and starts hidden.
            node.fullVisual = Part("Full", PrimitiveType.Cylinder, go.transform, Vector3.up * size, new Vector3(0.8f, size, 0.8f) * size, color);
            node.depletedVisual = Part("Spent", PrimitiveType.Cylinder, go.transform, Vector3.up * 0.15f, new Vector3(0.8f, 0.15f, 0.8f) * size, Wood);
            node.depletedVisual.SetActive(false);
            return node;
        }

        static OysterChest MakeOyster(string name, Vector3 at, OysterRarity rarity)
        {
            GameObject go = Empty(name, OnGround(at));
            var chest = go.AddComponent<OysterChest>();
            chest.rarity = rarity;
            GameObject shell = Part("Shell", PrimitiveType.Sphere, go.transform, Vector3.up * 0.2f, new Vector3(1f, 0.4f, 0.8f), Thobe);
            // The hinge sits on the back edge, 0.4 toward -z and 0.3 up; the lid is offset +0.4
            // from it, back over the shell's centre, so turning the hinge lifts the lid from
            // behind.
            Transform hinge = Empty("Hinge", go.transform.position + new Vector3(0f, 0.3f, -0.4f), go.transform).transform;
            GameObject lid = Part("Lid", PrimitiveType.Sphere, hinge, new Vector3(0f, 0.05f, 0.4f), new Vector3(1f, 0.3f, 0.8f), Thobe);
            chest.lid = hinge;
            chest.shellRenderers = new[] { shell.GetComponent<Renderer>(), lid.GetComponent<Renderer>() };
            chest.glow = Empty("Glow", go.transform.position + Vector3.up * 0.5f, go.transform).AddComponent<Light>();
            return chest;
        }

        /// <summary>A monster of one of the three kinds (named as their boss is), with its body,
        /// its telegraph disc and what the network needs to share it.</summary>
        static EnemyAI MakeEnemy(int kind, int level, Vector3 at, float size = 1f, string name = null, string arabic = null)
        {
            // Without a name the monster takes the name of Bosses[kind], so kind must index
            // World.Bosses; the body is raised by size so larger ones clear the ground.
            GameObject go = Empty(name ?? World.Bosses[kind].Name, OnGround(at) + Vector3.up * size);
            var ai = go.AddComponent<EnemyAI>();
            ai.displayName = go.name;
            ai.arabicName = arabic ?? World.Bosses[kind].Arabic;
            ai.level = level;
            // Scaling the root scales every part added below it.
            go.transform.localScale = Vector3.one * size;
            Color hide = kind == 0 ? new Color(0.55f, 0.45f, 0.3f) : kind == 1 ? new Color(0.4f, 0.35f, 0.45f) : new Color(0.3f, 0.3f, 0.3f);
            GameObject body = Empty("Body", go.transform.position, go.transform);
            var rig = body.AddComponent<CreatureRig>();
            rig.motion = kind == 2 ? CreatureRig.Motion.Float : CreatureRig.Motion.Walk;
            rig.body = body.transform;
            Part("Torso", PrimitiveType.Capsule, body.transform, Vector3.zero, new Vector3(0.9f, 0.8f, 0.9f), hide);
            Part("Head", PrimitiveType.Sphere, body.transform, new Vector3(0f, 0.9f, 0.3f), Vector3.one * 0.6f, hide);
            rig.legs = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                Transform leg = Empty("Leg", Vector3.zero, body.transform).transform;
                // Even indexes on the left, odd on the right; the first two in front, the last two
                // behind.
                leg.localPosition = new Vector3(i % 2 == 0 ? -0.3f : 0.3f, -0.4f, i < 2 ? 0.3f : -0.3f);
                Part("Leg Part", PrimitiveType.Cube, leg, new Vector3(0f, -0.3f, 0f), new Vector3(0.15f, 0.6f, 0.15f), hide);
                rig.legs[i] = leg;
            }
            // The telegraph disc sits near the feet and ai.telegraphForward ahead, read from the
            // field as it is now, and starts hidden.
            GameObject disc = Part("Telegraph", PrimitiveType.Cylinder, go.transform, new Vector3(0f, -0.95f, ai.telegraphForward), Vector3.one, Danger);
            disc.SetActive(false);
            ai.telegraph = disc.transform;
            go.AddComponent<NetworkObject>();
            go.AddComponent<NetEnemy>();
            return ai;
        }

        // -- Chapter 1 ----------------------------------------------------------

        static void MakeChapterOne(ThirdPersonController player)
        {
            var quest = Empty("Chapter 1", Vector3.zero).AddComponent<QuestManager>();

            GameObject bu = Empty("Nokhatha Bu Saleh", OnGround(new Vector3(4f, 0f, -36f)) + Vector3.up);
            bu.transform.rotation = Quaternion.LookRotation(Vector3.back);
            var npc = bu.AddComponent<Npc>();
            npc.rig = Humanoid("Model", bu.transform, Wood);
            npc.marker = Part("Marker", PrimitiveType.Cube, bu.transform, Vector3.up * 1.6f, Vector3.one * 0.3f, Gold).transform;
            quest.nokhatha = npc;
            // Two reward oysters 1.5 apart beside the NPC, one Blue and one Gold.
            quest.rewardChests = new[]
            {
                MakeOyster("Reward Oyster 1", new Vector3(6f, 0f, -34f), OysterRarity.Blue),
                MakeOyster("Reward Oyster 2", new Vector3(7.5f, 0f, -34f), OysterRarity.Gold),
            };

            quest.dummiesArea = Empty("Training Dummies", OnGround(new Vector3(-14f, 0f, -30f))).transform;
            for (int i = 0; i < 3; i++)
            {
                // Three dummies at x offsets -3, 0 and 3 from the dummies area.
                GameObject dummy = Block("Training Dummy", quest.dummiesArea.position + new Vector3(i * 3f - 3f, 0f, 0f), new Vector3(0.6f, 1.8f, 0.6f), Mud);
                var health = dummy.AddComponent<Health>();
                health.maxHealth = 100000f;
                health.regenPerSecond = 100000f;
                health.regenDelay = 0.5f;
                dummy.AddComponent<TrainingDummy>();
            }

            quest.monsterCamp = Empty("Monster Camp", OnGround(new Vector3(-66f, 0f, -24f))).transform;
            // Five level-1 monsters of kind 0 on a 4-unit ring around the camp.
            for (int i = 0; i < 5; i++) MakeEnemy(0, 1, quest.monsterCamp.position + Ring(i, 5, 4f));

            MakeTower(quest);

            Vector3 sidra = OnGround(new Vector3(-30f, 0f, 66f));
            // A 6-tall trunk from the ground up (cylinder scale 3, centre 3 up), the 1-tall crown
            // from 6 to 7, and sidraTop exactly on the crown at 7.
            Part("Sidra Trunk", PrimitiveType.Cylinder, _root, Vector3.zero, new Vector3(0.8f, 3f, 0.8f), Wood).transform.position = sidra + Vector3.up * 3f;
            Block("Sidra Crown", sidra + Vector3.up * 6f, new Vector3(5f, 1f, 5f), new Color(0.3f, 0.5f, 0.2f));
            quest.sidraTop = Empty("Sidra Top", sidra + Vector3.up * 7f).transform;

            quest.boss = MakeHmarat(new Vector3(45f, 0f, -80f));
            // The quest takes its arena from the boss rather than building its own.
            quest.bossArena = quest.boss.arenaCenter;
        }

        /// <summary>The Shard Tower: a climb of blocks, a sliding and a vanishing step, two
        /// checkpoints and the Torvono chest on top.</summary>
        static void MakeTower(QuestManager quest)
        {
            Vector3 foot = OnGround(new Vector3(24f, 0f, -16f));
            Zone<Checkpoint>("Checkpoint 1", foot + new Vector3(0f, 1f, -6f), new Vector3(2f, 2f, 2f));
            float[] steps = { 1f, 2f, 3f, 4.2f, 5.4f, 6.6f };
            Vector3 last = foot;
            for (int i = 0; i < steps.Length; i++)
            {
                // Six of eight 45-degree spots on a 5-unit ring. Each step's base is steps[i] - 1
                // up and it is 1 tall, so its top is at steps[i]: 1, 2, 3, 4.2, 5.4, 6.6. Step 3
                // slides 1.5 along z and step 5 vanishes.
                last = foot + Ring(i, 8, 5f) + Vector3.up * (steps[i] - 1f);
                GameObject step = Block("Step " + (i + 1), last, new Vector3(2.2f, 1f, 2.2f), Mud);
                if (i == 2) step.AddComponent<MovingPlatform>().offset = new Vector3(0f, 0f, 1.5f);
                if (i == 4) step.AddComponent<DisappearingPlatform>().warningColor = new Color(1f, 0.5f, 0.1f);
            }
            // last is the base of step 6, 5.6 up, so this checkpoint floats at 7.6.
            Zone<Checkpoint>("Checkpoint 2", last + new Vector3(0f, 2f, 0f), new Vector3(2f, 2f, 2f));
            // The tower is 7 tall from the foot; the 1-tall chest zone, centred 0.5 above its top,
            // rests on it.
            Vector3 top = foot + Vector3.up * 7f;
            Block("Tower", foot, new Vector3(3f, 7f, 3f), new Color(0.9f, 0.85f, 0.75f));
            var chest = Zone<TorvonoChest>("Torvono Chest", top + Vector3.up * 0.5f, new Vector3(1.2f, 1f, 1.2f));
            // The lid and pearl are placed in the chest zone's scaled space, so the lid's width of
            // 1 becomes 1.2 in the world.
            chest.lid = Part("Lid", PrimitiveType.Cube, chest.transform, new Vector3(0f, 0.5f, 0f), new Vector3(1f, 0.2f, 1f), Gold).transform;
            chest.pearl = Part("Pearl", PrimitiveType.Sphere, chest.transform, new Vector3(0f, 0.3f, 0f), Vector3.one * 0.3f, Thobe).transform;
            chest.glow = chest.gameObject.AddComponent<Light>();
            quest.towerTop = Empty("Tower Top", top).transform;
        }

        /// <summary>Hmarat Al-Gayla in Al-Safat Square: her arena, her pooled telegraphs (six
        /// circles, the charge lane, the heat-wave ring), her heat light and her reward chest.</summary>
        static HmaratBoss MakeHmarat(Vector3 square)
        {
            Vector3 centre = OnGround(square);
            GameObject go = Empty("Hmarat Al-Gayla", centre + Vector3.up * 1.5f);
            var boss = go.AddComponent<HmaratBoss>();
            go.GetComponent<Health>().maxHealth = 1200f;
            go.GetComponent<CharacterController>().height = 3f;
            boss.arenaCenter = Empty("Al-Safat Square", centre).transform;
            boss.model = Empty("Model", go.transform.position, go.transform).transform;
            Part("Body", PrimitiveType.Cube, boss.model, Vector3.zero, new Vector3(1.2f, 1.4f, 2.6f), new Color(0.5f, 0.25f, 0.15f));
            Part("Head", PrimitiveType.Cube, boss.model, new Vector3(0f, 1f, 1.5f), new Vector3(0.6f, 0.8f, 1f), new Color(0.5f, 0.25f, 0.15f));
            boss.circles = new Transform[6];
            // The circles and lane hang under the root, not under the boss, so they stay where
            // placed when she moves.
            for (int i = 0; i < boss.circles.Length; i++)
                boss.circles[i] = Part("Circle", PrimitiveType.Cylinder, _root, centre, Vector3.one, Danger).transform;
            boss.lane = Part("Lane", PrimitiveType.Cube, _root, centre, Vector3.one, Danger).transform;
            boss.ring = Empty("Heat Ring", centre).AddComponent<LineRenderer>();
            boss.ring.positionCount = 48;
            boss.heatLight = Empty("Heat", centre + Vector3.up * 6f).AddComponent<Light>();
            boss.heatLight.color = Gold;
            // The reward oyster is placed arenaRadius + 3 toward -z from the square, using the
            // radius the boss holds now, and stays hidden.
            boss.rewardChest = MakeOyster("Hmarat's Oyster", square + new Vector3(0f, 0f, -boss.arenaRadius - 3f), OysterRarity.Gold);
            boss.rewardChest.gameObject.SetActive(false);
            return boss;
        }
    }
}
