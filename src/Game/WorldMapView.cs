using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Torvono.Account;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Enemies;
using Torvono.Gathering;
using Torvono.Mounts;
using Torvono.Player;
using Torvono.Story;
using Torvono.Trade;

namespace Torvono.Game
{
    /// <summary>
    /// Torvono's whole world, rendered once into one seamless map - from it the player travels
    /// to any town already visited.
    /// </summary>
    public class WorldMapView : MonoBehaviour
    {
        public static WorldMapView Instance { get; private set; }
        /// <summary>
        /// Frame numbers, not flags: comparing against Time.frameCount lets one input press act
        /// once even when Open and Close run in the same frame.
        /// </summary>
        static int _openedFrame = -1; // the Open() whose click opened the map
        static int _closedFrame = -1; // the Close() whose click closed it - so a click can't snap it back open
        public static bool IsOpen { get; private set; }

        private string _shotPath;

        // The map repainted from coloured terrain data - the whole Gulf, seamless (no framed paintings).
        public Texture2D Picture { get; private set; }

        /// <summary>The pixels being painted and the side length of the square map.</summary>
        private struct Canvas
        {
            public int size;
            public Color[] pixels;
        }

        void Awake()
        {
            Instance = this;

            // -torvonoMapShot <path>: walk through the screens, capture each beside the path and quit -
            // used to render screenshots for reviews. Turns automatic saving off.
            string[] args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end because the flag needs a following path argument.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-torvonoMapShot") { _shotPath = args[i + 1]; SaveSystem.AutomaticOff = true; }
        }

        void Start()
        {
            // The terrain exists by now, so the world is the terrain itself - coasts, sands,
            // both bays. Linear output on Metal with a linear colour space so the colours
            // sRGB-encode correctly.
            if (!Application.isBatchMode)
                Picture = Draw(2048, SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Metal
                                     && QualitySettings.activeColorSpace == ColorSpace.Linear);
            // Started even in batch mode, where no Picture is drawn; the capture walk does not
            // depend on the texture.
            if (_shotPath != null) StartCoroutine(MapShot());
        }

        // -torvonoMapShot: walk through the screens, capture each beside the path and quit.
        System.Collections.IEnumerator MapShot()
        {
            // Every step below is gated on its screen or component existing; missing ones are
            // skipped, and the run always ends with Application.Quit.
            yield return new WaitForSeconds(2f); // let the scene settle

            var account = PlayerAccount.Instance;
            if (account != null && CloudConfig.Ready)
            {
                account.Open(PlayerAccount.Screen.Welcome);
                yield return new WaitForSeconds(1f);
                // Capture names are built by replacing ".png" in the given path, so the path
                // should end in .png or every capture overwrites the same file.
                ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_login.png"));
                yield return new WaitForSeconds(1.5f);
                account.Open(PlayerAccount.Screen.SignUp);
                account.FormEmail = "player@example.com";
                yield return new WaitForSeconds(1f);
                ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_signup.png"));
                yield return new WaitForSeconds(1.5f);
                account.PlayWithoutAccount();
                yield return new WaitForSeconds(0.5f);
            }

            var creator = CharacterCreator.Instance;
            if (creator != null && CharacterCreator.IsOpen)
            {
                creator.DraftName = "Bu Saleh";
                yield return new WaitForSeconds(1f);
                ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_creator.png"));
                yield return new WaitForSeconds(1.5f);
                creator.Draft.female = true;
                creator.RandomLook();
                creator.RandomName();
                yield return new WaitForSeconds(1f);
                ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_creator_woman.png"));
                yield return new WaitForSeconds(1.5f);
                creator.Done();
                yield return new WaitForSeconds(0.5f);
            }
            // Choosing a class here clears that screen before the map opens; otherwise it could
            // still be showing over the map.
            if (ClassSelect.Instance != null && ClassSelect.Instance.IsOpen)
                ClassSelect.Instance.Choose(PlayerClass.Diver);
            yield return new WaitForSeconds(1f);

            // Open returns early if the map was closed this frame or the player is dead, so the
            // main capture may then show no map.
            Open();
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot(_shotPath);
            yield return new WaitForSeconds(1.5f);

            // zoomed in, hovering over the eastern shore
            if (PrototypeHUD.Instance != null)
            {
                PrototypeHUD.Instance.ZoomMapTo(4f, new Vector2(10f, -40f));
                yield return new WaitForSeconds(0.5f);
                ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_zoom.png"));
                yield return new WaitForSeconds(1.5f);
                PrototypeHUD.Instance.ZoomMapTo(1f, Vector2.zero);
            }

            Close();

            // the bag, with some materials
            var player = PlayerStats.Instance;
            var inv = player != null ? player.GetComponent<Inventory>() : null;
            if (inv != null)
            {
                inv.Add(Item.PalmWood, 240);
                inv.Add(Item.CoralStone, 130);
                inv.Add(Item.Clay, 60);
                inv.Add(Item.Dates, 12);
                inv.Add(Item.Pearl, 2);
                player.AddRupees(1250);
                if (PrototypeHUD.Instance != null) PrototypeHUD.Instance.BagOpen = true;
                yield return new WaitForSeconds(1f);
                ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_bag.png"));
                yield return new WaitForSeconds(1.5f);
                if (PrototypeHUD.Instance != null) PrototypeHUD.Instance.BagOpen = false;

                var post = Object.FindFirstObjectByType<TradingPost>();
                if (post != null)
                {
                    post.Interact(player.gameObject);
                    yield return new WaitForSeconds(1f);
                    ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_trade.png"));
                    yield return new WaitForSeconds(1.5f);
                    TradingPost.Selling = false;          // the buy side
                    yield return new WaitForSeconds(0.5f);
                    ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_trade_buy.png"));
                    yield return new WaitForSeconds(1.5f);
                    TradingPost.Close();
                }
                // mounts: level up and fund the player, then visit the stable
                for (int i = 0; i < 500 && player.Level < 30; i++) player.AddXp(1000);
                player.AddRupees(20000);
                var stable = Object.FindFirstObjectByType<Stable>();
                var rider = player.GetComponent<Rider>();
                if (stable != null && rider != null)
                {
                    rider.Acquire("mahra");
                    stable.Interact(player.gameObject);
                    yield return new WaitForSeconds(1f);
                    ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_stable.png"));
                    yield return new WaitForSeconds(1.5f);
                    Stable.Close();

                    // ride just off the Qibla stable
                    yield return new WaitForSeconds(0.3f);
                    var feet = player.GetComponent<ThirdPersonController>();
                    // Dropped 1.1 units above the sampled ground so the warp lands on, not inside,
                    // the terrain.
                    Vector3 spot = World.QiblaStable + new Vector3(-16f, 0f, 14f);
                    var ground = Terrain.activeTerrain;
                    if (ground != null) spot.y = ground.SampleHeight(spot) + ground.transform.position.y + 1.1f;
                    feet.Warp(spot);
                    rider.Mount();
                    yield return new WaitForSeconds(2f);
                    ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_riding.png"));
                    yield return new WaitForSeconds(1.5f);
                    rider.Dismount();

                    rider.Acquire("qaood");
                    // The camel is mounted with cargo on board, which also makes TravelTo refuse
                    // teleports from then on.
                    TradeGoods.Buy(player.gameObject, "Al-Qibla", 4); // goods for the camel to carry
                    rider.Mount();
                    yield return new WaitForSeconds(2f);
                    ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_camel.png"));
                    yield return new WaitForSeconds(1.5f);
                    var bazaar = Object.FindFirstObjectByType<TradingPost>();
                    if (bazaar != null)
                    {
                        bazaar.Interact(player.gameObject);
                        TradingPost.Goods = true;
                        yield return new WaitForSeconds(1f);
                        ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_goods.png"));
                        yield return new WaitForSeconds(1.5f);
                        TradingPost.Close();
                    }
                    rider.Dismount();
                }

                // a world boss in the east: respawn just south of it
                WorldBoss east = WorldBoss.All.Find(b => b.town == "Sharq");
                var walker = player.GetComponent<ThirdPersonController>();
                if (east != null && walker != null)
                {
                    Vector3 spot = east.transform.position + new Vector3(0f, 0f, -24f);
                    var ground = Terrain.activeTerrain;
                    if (ground != null) spot.y = ground.SampleHeight(spot) + ground.transform.position.y + 1.1f;
                    walker.SetCheckpoint(spot, Quaternion.LookRotation(Vector3.forward));
                    walker.Respawn(false);
                    yield return new WaitForSeconds(3f);
                    ScreenCapture.CaptureScreenshot(_shotPath.Replace(".png", "_boss.png"));
                    yield return new WaitForSeconds(1.5f);
                }
            }

            Application.Quit();
        }

        private static void Stamp(float wx, float wz, float radius, Color color, ref Canvas canvas)
        {
            // World x and z span -2100 to 2100, 4200 units in all; at size 2048, world 0 maps to
            // pixel 1024 and one pixel is about 2.05 units.
            int cx = Mathf.RoundToInt((wx + World.Half) / World.Size * canvas.size);
            int cy = Mathf.RoundToInt((wz + World.Half) / World.Size * canvas.size);
            // At least one pixel, so small features such as 2-unit walls still show at low
            // resolution.
            int r = Mathf.Max(1, Mathf.RoundToInt(radius / World.Size * canvas.size));
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    int px = cx + dx, py = cy + dy;
                    // Parts of a stamp that fall off the canvas are dropped, so edge features are
                    // clipped rather than wrapped.
                    if (px < 0 || py < 0 || px >= canvas.size || py >= canvas.size) continue;
                    if (dx * dx + dy * dy <= r * r) canvas.pixels[py * canvas.size + px] = color;
                }
        }

        /// <summary>
        /// Paints the world the way Torvono is thought of: the armed zones and one country. Land and
        /// sea are one tone apiece (water outlined); each zone shows as a flat tint until its realm
        /// is armed; Kuwait stands out in full colour against the dimmed Gulf, with just its own
        /// zone borders drawn through. Every road, wall, settlement and palm grove is painted
        /// top-down at its footprint.
        /// </summary>
        public static Texture2D Draw(int size) => Draw(size, false);
        public static Texture2D Draw(int size, bool toLinear)
        {
            var canvas = new Canvas { size = size, pixels = new Color[size * size] };
            var pixels = canvas.pixels;
            var terrain = Terrain.activeTerrain;
            var td = terrain != null ? terrain.terrainData : null;
            float baseY = terrain != null ? terrain.transform.position.y : 0f;

            // Mostly overhead, but angled - the relief casts real shade, the way a painted map does.
            Vector3 sun = new Vector3(-0.5f, 0.75f, 0.45f).normalized;
            var deep = new Color(0.07f, 0.28f, 0.40f);   // open water
            var shoal = new Color(0.20f, 0.62f, 0.66f);  // the shallows, by the reefs
            var sand = new Color(0.86f, 0.72f, 0.50f);   // the flats
            var hill = new Color(0.66f, 0.47f, 0.33f);   // the dry hills inland

            var zoneAt = new int[size * size];
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    // Samples each pixel at its centre; v rises with row, so row 0 is the southern
                    // edge (z = -2100).
                    float u = (col + 0.5f) / size, v = (row + 0.5f) / size;
                    float wx = -World.Half + u * World.Size;
                    float wz = -World.Half + v * World.Size;
                    float h = td != null ? td.GetInterpolatedHeight(u, v) + baseY : 0f;
                    float shore = World.WaterDistance(wx, wz);

                    Color c;
                    if (shore > 0f)                       // the Gulf - reef shelf to open water
                    {
                        // With terrain, depth from 0 to 12 below sea fades shallows to deep water;
                        // without it, distance from shore (0 to 110 units) stands in for depth.
                        float t = td != null ? Mathf.InverseLerp(0f, -12f, h) : Mathf.InverseLerp(0f, 110f, shore);
                        c = Color.Lerp(shoal, deep, t);
                    }
                    else                                  // the land - flats grading up to dry hills
                    {
                        // Land height 4 to 22 grades sand to hill; below 4 stays pure sand.
                        c = Color.Lerp(sand, hill, Mathf.InverseLerp(4f, 22f, h));
                        if (td != null)
                        {
                            float lit = Mathf.Clamp01(Vector3.Dot(td.GetInterpolatedNormal(u, v), sun));
                            // Relief shading scales land colour from 0.72 in shadow up to 1.12 in
                            // full light.
                            c *= Mathf.Lerp(0.72f, 1.12f, lit);   // daylight off the relief
                        }
                    }

                    // remember which armed zone a pixel belongs to (for its outline)
                    var where = new Vector3(wx, 0f, wz);
                    string zone = World.ZoneAt(where).Name;
                    int idx = 0;
                    // The last zone with a matching name wins, and an unmatched name falls back to
                    // index 0.
                    for (int i = 0; i < World.Zones.Length; i++) if (World.Zones[i].Name == zone) idx = i;
                    zoneAt[row * size + col] = idx;

                    // The zones - three-quarters greyscale and faint: a wash of each realm,
                    // never its eye-burning full-saturation tint. Kuwait keeps its colours.
                    if (!World.InKuwait(where))
                    {
                        float gray = c.grayscale;
                        c = Color.Lerp(c, new Color(gray, gray, gray), 0.75f) * 0.6f;
                        // Diagonal stripe hatching off Kuwait: band width is size/128 pixels (at
                        // least 2), darkening every fourth band; at 2048 that is 16-pixel bands.
                        if (((col + row) / Mathf.Max(2, size / 128)) % 4 == 0) c *= 0.8f;
                    }

                    pixels[row * size + col] = c;
                }

            // zone borders - where the pixel's zone changes between land and sea
            int outline = Mathf.Max(1, size / 512);
            // Each pixel is compared with the pixel outline steps right and outline steps up, so
            // the last outline rows and columns are never tested.
            for (int row = 0; row < size - outline; row++)
                for (int col = 0; col < size - outline; col++)
                {
                    int a = zoneAt[row * size + col], b = zoneAt[row * size + col + outline], c = zoneAt[(row + outline) * size + col];
                    if (a == b && a == c) continue;
                    if (World.Zones[a].IsSea) continue;  // the wash's ragged edge is enough off Kuwait
                    // Any edge touching the Border zone is drawn in the fixed dark red, even
                    // against the sea.
                    bool armed = World.Zones[a].Name == World.Border.Name
                              || World.Zones[b].Name == World.Border.Name
                              || World.Zones[c].Name == World.Border.Name;
                    if (!armed && (World.Zones[b].IsSea || World.Zones[c].IsSea)) continue;
                    pixels[row * size + col] = armed
                        ? new Color(0.55f, 0.12f, 0.10f)
                        : Color.Lerp(World.Zones[a].Tint, Color.black, 0.35f);
                }

            // the roads, worn into the ground
            Color road = new Color(0.62f, 0.50f, 0.36f);
            foreach (var (a, b) in World.Roads)
            {
                // One stamp about every 2 world units along the road, matching the roughly 2-unit
                // pixel at size 2048 so the line has no gaps.
                int steps = Mathf.CeilToInt(Vector2.Distance(a, b) / 2f);
                for (int i = 0; i <= steps; i++)
                {
                    Vector2 s = Vector2.Lerp(a, b, i / (float)steps);
                    // Skips any sample with a non-negative water distance, so roads break where
                    // they cross water or the shoreline.
                    if (World.WaterDistance(s.x, s.y) >= 0f) continue;   // the sea claims no road
                    Stamp(s.x, s.y, 2.5f, road, ref canvas);
                }
            }

            // the stairway, up the cliff to the hilltop citadel
            Color stone = new Color(0.90f, 0.86f, 0.78f);
            // A fixed vertical run of 4-unit stamps at x = 70, from z = 52 to 869, every 2 units.
            for (float y = 52f; y <= 869f; y += 2f) Stamp(70f, y, 4f, stone, ref canvas);

            // each village, with a ring of palms around it
            Color wall = new Color(0.55f, 0.45f, 0.35f);
            Color palm = new Color(0.50f, 0.36f, 0.24f);
            foreach (var wp in World.Waypoints)
            {
                if (!wp.IsVillage) continue;
                Stamp(wp.Position.x, wp.Position.z, 15f, wall, ref canvas);
                for (int k = 0; k < 10; k++)
                {
                    // Ten palms evenly spaced, 36 degrees apart, on a 26-unit ring.
                    float ang = k * Mathf.PI * 2 / 10;
                    Stamp(wp.Position.x + Mathf.Cos(ang) * 26f, wp.Position.z + Mathf.Sin(ang) * 26f,
                          4f, palm, ref canvas);
                }
            }

            // the town - every house at its spot
            var village = GameObject.Find("Old Town Houses");
            // Only children whose names begin with "House" are drawn; each footprint is 0.45 of
            // its larger horizontal scale.
            if (village != null)
                foreach (Transform house in village.transform)
                    if (house.name.StartsWith("House"))
                        Stamp(house.position.x, house.position.z,
                              Mathf.Max(house.localScale.x, house.localScale.z) * 0.45f, palm, ref canvas);

            // a ring of walls around the centre
            Color hall = new Color(0.45f, 0.36f, 0.26f);
            // A stamp every 2 degrees, 180 in all, on a 56-unit circle around the world origin.
            for (int deg = 0; deg < 360; deg += 2)
                Stamp(Mathf.Cos(deg * Mathf.Deg2Rad) * 56f, Mathf.Sin(deg * Mathf.Deg2Rad) * 56f,
                      2f, hall, ref canvas);
            // Converting here lets the sRGB texture format re-encode on upload; converting twice,
            // or skipping it where needed, shifts every colour.
            if (toLinear)
                for (int i = 0; i < pixels.Length; i++) pixels[i] = pixels[i].linear;

            var tex = new Texture2D(size, size, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB,
                                    UnityEngine.Experimental.Rendering.TextureCreationFlags.None)
                      { name = "World Map", wrapMode = TextureWrapMode.Clamp };
            // Painting order matters: later stamps overwrite earlier ones, so towns sit on roads,
            // which sit on the terrain and borders.
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        public static void Open()
        {
            // Blocks reopening in the frame the map was closed, so one press cannot close and
            // reopen it.
            if (IsOpen || Time.frameCount == _closedFrame) return; // close-and-reopen waits for a new click
            // you don't page about the map when you're dead - drowned or fallen
            var health = PlayerStats.Instance != null ? PlayerStats.Instance.GetComponent<Combat.Health>() : null;
            if (health != null && health.IsDead) return;
            IsOpen = true;
            // Update returns early in this frame, so the press that opened the map does not also
            // close it.
            _openedFrame = Time.frameCount;   // swallow the click that opened it
            // The "map" block key must be the same string Close releases, or input stays blocked.
            TorvonoInput.Block("map", true);
        }

        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            _closedFrame = Time.frameCount;   // swallow the click that closed it
            TorvonoInput.Block("map", false);
        }

        void Update()
        {
            if (IsOpen)
            {
                // the click that opened the map reads as a dismissal on the very next frame
                if (Time.frameCount == _openedFrame) return;
                if (TorvonoInput.MapPressed || TorvonoInput.EscapePressed || TorvonoInput.MenuClosePressed)
                { Close(); return; }
            }
            else if (TorvonoInput.MapPressed && !TorvonoInput.GameplayBlocked)
                Open();
        }

        void OnDestroy()
        {
            // Only the current instance closes, so the static open state and the input block are
            // not left set after it is destroyed.
            if (Instance == this) { Instance = null; Close(); }
            if (Picture != null) Destroy(Picture);
        }

        /// <summary>World XZ to a point on the canvas map (centre = spawn).</summary>
        public static Vector2 ToMap(Vector3 world, Rect r)
            => new Vector2(r.x + (world.x + World.Half) / World.Size * r.width,
                           r.y + (1f - (world.z + World.Half) / World.Size) * r.height);

        // --- discovery / travel ---

        public static bool Knows(World.Waypoint wp)
            => Explorer.Instance != null ? Explorer.Instance.Knows(wp.Name) : wp.Known;

        public static int KnownCount
        {
            // Walks every waypoint on each call, so the cost grows with the waypoint count.
            get { int n = 0; foreach (var wp in World.Waypoints) if (Knows(wp)) n++; return n; }
        }

        /// <summary>
        /// Go to a place you've visited. The teleport costs one Torvono token.
        /// </summary>
        public static bool TravelTo(World.Waypoint wp)
        {
            // Every check that can refuse comes before TrySpendTokens, so a refused trip never
            // costs a token.
            if (!Knows(wp)) return false;

            // a caravan travels by land, teleporting cargo isn't a thing - sell it or ride there
            var mount = Torvono.Mounts.Rider.Instance;
            if (mount != null && mount.Cargo.Count > 0)
            {
                PrototypeHUD.Show("A loaded caravan travels by land - sell your crates first, or ride there.", 3f);
                return false;
            }
            var player = PlayerStats.Instance;
            if (player == null) return false;
            // you can't travel the sands when you're face down in them
            var hp = player.GetComponent<Combat.Health>();
            if (hp != null && hp.IsDead) return false;

            var controller = player.GetComponent<ThirdPersonController>();
            if (controller == null) return false;

            // the tokens are the currency - one per teleport
            if (!player.TrySpendTokens(World.TeleportTokens))
            {
                PrototypeHUD.Show($"A teleport costs {World.TeleportTokens} Torvono token. Buy one at any trading post ({World.TokenPrice} rupees),\nget one with every level, or find them on monsters, bosses and at sea.", 4f);
                return false;
            }

            // Lands 3 units south (-z) of the waypoint, facing north.
            Vector3 p = wp.Position + new Vector3(0f, 0f, -3f); // land just outside the town
            var terrain = Terrain.activeTerrain;
            float ground = terrain != null ? terrain.SampleHeight(p) + terrain.transform.position.y : 0f;
            // Clamped at 0 so a waypoint over water or a lowered terrain never puts the player
            // below sea level; 1.2 units of clearance above it.
            p.y = Mathf.Max(ground, 0f) + 1.2f;                 // never below sea level
            controller.SetCheckpoint(p, Quaternion.LookRotation(Vector3.forward));
            controller.Respawn(false);                          // move without announcing a respawn point

            // Closed only on success; a refused trip leaves the map open to pick again.
            Close();
            PrototypeHUD.Show($"Travelled to {wp.Name}  (-{World.TeleportTokens} Torvono token, {player.TorvonoTokens} left)", 2.5f);
            return true;
        }

    }
}
