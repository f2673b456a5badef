// Rules the first commit's code rests on: the world's zones, borders, house plots and first-map
// positions, Arabic shaping, version order, the synthesised music and the kept settings.
using System;
using System.Linq;
using Torvono.Audio;
using Torvono.Core;
using Torvono.Game;
using UnityEngine;
using Xunit;

namespace Torvono.Tests
{
    public class WorldRulesTests : GameTest
    {
        [Fact]
        public void ZoneAtTakesBorderThenWaterThenBatinThenRegions()
        {
            // Gulf water beyond the square is still beyond the border.
            Assert.True(World.IsWater(2150f, 0f));
            Assert.Equal(World.Border.Name, World.ZoneAt(new Vector3(2150f, 0f, 0f)).Name);
            // The bay's round western cap reaches into the Batin strip: water wins.
            Assert.True(-1300f < World.WestBorderX(460f) + World.BatinWidth);
            Assert.Equal(World.Bay.Name, World.ZoneAt(new Vector3(-1300f, 0f, 460f)).Name);
            // Bay only between its ends (give or take 2) and west of the shore plus 20; else Gulf.
            Assert.Equal(World.Bay.Name, World.ZoneAt(new Vector3(1060f, 0f, 85f)).Name);
            Assert.Equal(World.Gulf.Name, World.ZoneAt(new Vector3(1060f, 0f, 83f)).Name);
            Assert.Equal(World.Gulf.Name, World.ZoneAt(new Vector3(1200f, 0f, 460f)).Name);
            // The Batin strip comes before the north split.
            Assert.Equal(World.Batin.Name, World.ZoneAt(new Vector3(-1700f, 0f, 1000f)).Name);
            Assert.Equal(World.JalAzZor.Name, World.ZoneAt(new Vector3(-500f, 0f, 1200f)).Name);
            Assert.Equal(World.Sabiya.Name, World.ZoneAt(new Vector3(300f, 0f, 1200f)).Name);
            Assert.Equal(World.Town.Name, World.ZoneAt(new Vector3(805f, 0f, -300f)).Name);
            Assert.Equal(World.Burgan.Name, World.ZoneAt(new Vector3(806f, 0f, -300f)).Name);
            Assert.Equal(World.Jahra.Name, World.ZoneAt(new Vector3(-900f, 0f, -300f)).Name);
            Assert.Equal(World.Burgan.Name, World.ZoneAt(new Vector3(0f, 0f, -900f)).Name);
            // An island is cut out of the sea: land, with water just off its shore.
            Assert.False(World.IsWater(1645f, 665f));
            Assert.True(World.IsWater(1645f, 665f + 91f + 20f));
            Assert.False(World.ZoneAt(new Vector3(1645f, 0f, 665f)).IsSea);
        }

        [Fact]
        public void BordersCountTheLineAsOutsideAndBackInsideStepsEastOrNorth()
        {
            Assert.False(World.InKuwait(new Vector3(-1974f, 0f, 0f)));
            Assert.True(World.InKuwait(new Vector3(-1973f, 0f, 0f)));
            Assert.False(World.InKuwait(new Vector3(-960f, 0f, -975f)));
            Assert.True(World.InKuwait(new Vector3(-960f, 0f, -974f)));
            Assert.False(World.InKuwait(new Vector3(0f, 0f, 2100f)));
            Assert.True(World.InKuwait(new Vector3(0f, 0f, 2099.5f)));

            Assert.Equal(new Vector3(-1973f, 2f, 0f), World.BackInside(new Vector3(-2000f, 2f, 0f)));
            Assert.Equal(new Vector3(-960f, 0f, -974f), World.BackInside(new Vector3(-960f, 0f, -990f)));
            Assert.Equal(new Vector3(2099f, 0f, 0f), World.BackInside(new Vector3(3000f, 0f, 0f)));
        }

        [Fact]
        public void HousePlotsAreLaidOnClearGroundRoundEachTown()
        {
            var plots = World.HousePlots;
            Assert.Same(plots, World.HousePlots);
            var towns = World.PlotTowns().ToList();
            Assert.Equal(World.Town.Name, towns[0].name);
            Assert.Equal(6, towns.Count);
            foreach (var (town, centre) in towns)
            {
                var own = plots.Where(p => p.Town == town).ToList();
                Assert.True(own.Count > 0 && own.Count <= World.PlotsPerTown, town + " has " + own.Count);
                Assert.Equal(Enumerable.Range(1, own.Count), own.Select(p => p.Number));
                float first = town == World.Town.Name ? 120f : 88f;
                foreach (var plot in own)
                {
                    float ring = Vector2.Distance(new Vector2(plot.Position.x, plot.Position.z), new Vector2(centre.x, centre.z));
                    Assert.InRange(ring, first - 0.01f, 400f);
                }
            }
            Assert.Equal(World.PlotsPerTown, plots.Count(p => p.Town == World.Town.Name));

            (Vector2 at, float radius)[] keepOut =
            {
                (new Vector2(0, 0), 95), (new Vector2(-96, -72), 55), (new Vector2(-40, -86), 38),
                (new Vector2(42, -80), 40), (new Vector2(World.QiblaStable.x, World.QiblaStable.z), 26),
                (new Vector2(World.JaberBridgeX, 40), 30),
            };
            for (int i = 0; i < plots.Count; i++)
            {
                var plot = plots[i];
                var p = new Vector2(plot.Position.x, plot.Position.z);
                string at = plot.Name + " at " + p;
                Assert.True(World.WaterDistance(p.x, p.y) <= -16f, at + ": water");
                Assert.False(p.x < 30f && p.y > 857f && p.y < 923f, at + ": crossing");
                Assert.False(p.y > 857f && Mathf.Abs(p.x) < 32f, at + ": crossing");
                Assert.True(World.InKuwait(plot.Position), at + ": outside");
                Assert.True(Mathf.Min(p.x - World.WestBorderX(p.y), p.y - World.SouthBorderZ(p.x),
                    World.Half - Mathf.Abs(p.x), World.Half - Mathf.Abs(p.y)) >= 14f, at + ": edge");
                foreach (var (from, to) in World.Roads)
                {
                    var ab = to - from;
                    float t = Mathf.Clamp01(Vector2.Dot(p - from, ab) / ab.sqrMagnitude);
                    Assert.True(Vector2.Distance(p, from + ab * t) >= 14f, at + ": road");
                }
                Assert.All(World.Camps, c => Assert.True(Vector2.Distance(p, new Vector2(c.Centre.x, c.Centre.z)) >= 48f, at + ": camp"));
                Assert.All(towns.Where(t => t.name != plot.Town), t => Assert.True(Vector2.Distance(p, new Vector2(t.position.x, t.position.z)) >= 80f, at + ": town"));
                if (plot.Town == World.Town.Name)
                    Assert.All(keepOut, k => Assert.True(Vector2.Distance(p, k.at) >= k.radius, at + ": kept out"));
                for (int j = 0; j < i; j++)
                    Assert.True(Vector3.Distance(plot.Position, plots[j].Position) >= 2 * World.PlotHalf + 5, at + ": too near " + plots[j].Name);
            }

            Assert.True(World.IsSafe(plots[0].Position + new Vector3(14f, 0f, -14f)));
            Assert.False(World.IsSafe(Vector3.zero));
        }

        [Fact]
        public void FromFirstMapKeepsTheCentreCarriesVillagesAndStretchesTheRest()
        {
            Assert.Equal(new Vector3(100f, 2f, 50f), World.FromFirstMap(new Vector3(100f, 2f, 50f)));
            // Near Sharq's first-map place: the same offset round Sharq's new place; 120 counts.
            Assert.Equal(new Vector3(130f, 3f, 1965f), World.FromFirstMap(new Vector3(170f, 3f, 460f)));
            Assert.Equal(new Vector3(120f, 0f, 1835f), World.FromFirstMap(new Vector3(160f, 0f, 330f)));
            Assert.Equal(new Vector3(-700f, 1f, -1050f), World.FromFirstMap(new Vector3(-200f, 1f, -300f)));
            // Stretched into the sea or beyond the border: Al-Qibla.
            Assert.Equal(new Vector3(0f, 1.2f, -46f), World.FromFirstMap(new Vector3(300f, 1f, 300f)));
            Assert.Equal(new Vector3(0f, 1.2f, -46f), World.FromFirstMap(new Vector3(-590f, 1f, 0f)));
        }
    }

    public class ArabicTextRulesTests : GameTest
    {
        [Fact]
        public void ShapeJoinsLettersByTheirFormsAndReversesThem()
        {
            // Initial, medial, final, shown right to left.
            Assert.Equal("\uFE90\uFE92\uFE91", ArabicText.Shape("ببب"));
            // Dal has no initial form: it never joins forward, so a letter after it stands alone.
            Assert.Equal("\uFE8F\uFEA9", ArabicText.Shape("دب"));
            Assert.Equal("\uFEAA\uFE91", ArabicText.Shape("بد"));
            // Lam-alef is one glyph: isolated, or final after a joining letter.
            Assert.Equal("\uFEFB", ArabicText.Shape("لا"));
            Assert.Equal("\uFEFC\uFE91", ArabicText.Shape("بلا"));
            // A mark stays after its letter and does not break the join.
            Assert.Equal("\uFE90\uFE91\u064E", ArabicText.Shape("بَب"));
        }

        [Fact]
        public void ShapeKeepsLatinAndNumbersLeftToRight()
        {
            Assert.Equal("abc \uFE8F", ArabicText.Shape("ب abc"));
            // An English phrase keeps its words in order.
            Assert.Equal("ab cd \uFE8F", ArabicText.Shape("ب ab cd"));
            Assert.Equal("12:30 \uFE8F", ArabicText.Shape("ب 12:30"));
            // A comma between digits stays; elsewhere it is the Arabic comma. ? becomes ؟, quotes go.
            Assert.Equal("3,5 \uFE8F", ArabicText.Shape("ب 3,5"));
            Assert.Equal("\uFE8F \u060C\uFE8F", ArabicText.Shape("ب, ب"));
            Assert.Equal("\u061F\uFE8F", ArabicText.Shape("\"ب?\""));
            Assert.True(ArabicText.ContainsArabic("Level ب"));
            Assert.False(ArabicText.ContainsArabic("\uFE8F"));
            Assert.False(ArabicText.ContainsArabic(null));
        }

        [Fact]
        public void WrapMeasuresShapedLines()
        {
            // Shaped, "لا لا" is three glyphs wide, so it fits a width of 3.
            Assert.Equal(new[] { "\uFEFB \uFEFB" }, ArabicText.Wrap("لا لا", s => s.Length, 3f));
            Assert.Equal(new[] { "\uFE90\uFE91", "\uFE90\uFE92\uFE92\uFE92\uFE91", "\uFE8F" },
                ArabicText.Wrap("بب ببببب ب", s => s.Length, 3f));
            Assert.Empty(ArabicText.Wrap("", s => s.Length, 3f));
        }
    }

    public class VersionRulesTests : GameTest
    {
        [Fact]
        public void CompareOrdersFieldByFieldAsNumbers()
        {
            Assert.Equal(1, TorvonoVersion.Compare("3.10.0", "3.9.9"));
            Assert.Equal(-1, TorvonoVersion.Compare("3.2.0", "3.2.1"));
            Assert.Equal(1, TorvonoVersion.Compare("3.2.1", "3.2"));
            Assert.Equal(0, TorvonoVersion.Compare("3.2", "3.2.0"));
            Assert.Equal(0, TorvonoVersion.Compare(" 3.2.0 ", TorvonoVersion.Current));
            Assert.Equal(0, TorvonoVersion.Compare("3.x", "3.0"));
            Assert.Equal(0, TorvonoVersion.Compare("3.1 0", "3"));
            Assert.Equal(0, TorvonoVersion.Compare(null, "0.0"));
            Assert.Equal(-1, TorvonoVersion.Compare(null, "0.1"));
            // Every place the manifest is read from is reached over HTTPS.
            Assert.All(TorvonoVersion.UpdateManifestUrls, url => Assert.StartsWith("https://", url));
        }
    }

    public class MusicRulesTests : GameTest
    {
        [Fact]
        public void TracksRenderWholeLoudLoops()
        {
            // 32 beats at each track's tempo, 32,000 samples a second.
            var lengths = new[] { (Track.Town, 853333), (Track.Outside, 768000), (Track.Boss, 445217) };
            foreach (var (track, length) in lengths)
            {
                float[] samples = MusicSynth.Render(track);
                Assert.Equal(length, samples.Length);
                float peak = samples.Max(Mathf.Abs);
                // The loudest sample is scaled to 0.9 and then softly saturated.
                Assert.InRange(peak, 0.6f, 0.9f);
                double rms = Math.Sqrt(samples.Average(v => (double)v * v));
                Assert.True(rms > 0.05, track + " rms " + rms);
                // No quarter of the loop is silent.
                for (int q = 0; q < 4; q++)
                    Assert.True(samples.Skip(q * length / 4).Take(length / 4).Max(Mathf.Abs) > 0.1f, track + " quarter " + q);
            }
            // Any other value is the boss track, and rendering is repeatable.
            Assert.Equal(MusicSynth.Render(Track.Boss), MusicSynth.Render((Track)7));
            // A track not prepared yet is rendered for its clip: a mono loop, built once.
            AudioClip clip = MusicSynth.Clip(Track.Boss);
            Assert.Equal(32 * 60f / 138f, clip.length, 3);
            Assert.Same(clip, MusicSynth.Clip(Track.Boss));
        }
    }

    public class SettingsRulesTests : GameTest
    {
        [Fact]
        public void SettingsSavedAreLoadedAndAppliedAtTheNextStart()
        {
            string folder = NewDataFolder();
            RunInWorld(nameof(ChangeAndSave), folder);
            RunInWorld(nameof(StartAgain), folder);
        }

        void ChangeAndSave()
        {
            Start("-batchmode");
            Assert.Equal(0.35f, GameSettings.MusicVolume);
            GameSettings.MasterVolume = 0.5f;
            GameSettings.MusicVolume = 0.2f;
            GameSettings.Display = DisplayMode.Window;
            GameSettings.Width = 1280;
            GameSettings.Height = 720;
            GameSettings.Quality = 1;
            GameSettings.VSync = false;
            GameSettings.FpsCap = 60;
            GameSettings.CenterUi = false;
            GameSettings.FieldOfView = 75f;
            GameSettings.Controls = ControlMode.KeyboardMouse;
            GameSettings.CameraSpeed = 2f;
            GameSettings.InvertCamera = true;
            GameSettings.Mouse = MouseStyle.ActionCamera;
            GameSettings.Save();
        }

        void StartAgain()
        {
            Start("-batchmode");
            Assert.Equal(0.5f, GameSettings.MasterVolume);
            Assert.Equal(0.2f, GameSettings.MusicVolume);
            Assert.Equal(DisplayMode.Window, GameSettings.Display);
            Assert.Equal((1280, 720), (GameSettings.Width, GameSettings.Height));
            Assert.Equal(1, GameSettings.Quality);
            Assert.False(GameSettings.VSync);
            Assert.Equal(60, GameSettings.FpsCap);
            Assert.False(GameSettings.CenterUi);
            Assert.Equal(75f, GameSettings.FieldOfView);
            Assert.Equal(ControlMode.KeyboardMouse, GameSettings.Controls);
            Assert.Equal(2f, GameSettings.CameraSpeed);
            Assert.True(GameSettings.InvertCamera);
            Assert.Equal(MouseStyle.ActionCamera, GameSettings.Mouse);
            // And applied: the listener's volume, the input choices, quality, vsync and frame cap.
            Assert.Equal(0.5f, AudioListener.volume);
            Assert.False(TorvonoInput.ControllerEnabled);
            Assert.False(TorvonoInput.ClassicMouse);
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.Equal(75f, Camera.main.fieldOfView);
        }
    }
}
