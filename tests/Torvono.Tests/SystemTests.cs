/*
 * Three tests that each start the game fresh and drive it through its menus and keys. The music
 * test puts a silent WAV in the data folder's Music subfolder before starting, expects it as the
 * town track, then warps outside and expects the Outside track. The map-shot test starts a tour
 * that writes a set of files next to a given PNG path, then checks each file's text and that no
 * save file appears. The hosting test starts as host, checks the spawned players and enemies, then
 * stops hosting from the O menu.
 */
using System;
using System.IO;
using Torvono.Audio;
using Torvono.Net;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>The music, the screenshot tour and hosting a game, each from a start of its own.</summary>
    public class SystemTests : GameTest
    {

        /// <summary>
        /// Read from the environment on every access, so each test sees the folder set for its own
        /// run.
        /// </summary>
        static string DataFolder => Environment.GetEnvironmentVariable("TORVONO_DATA_DIR");

        [Fact]
        public void TownTrackPlaysInTownAndAWavTakesItsPlace()
        {
            if (Fresh()) return;
            Directory.CreateDirectory(Path.Combine(DataFolder, "Music"));
            // Written before Start so that it is in place when the town track first plays.
            WriteWav(Path.Combine(DataFolder, "Music", "town.wav"), 8000, 1.5f);
            Start("-torvonoUpdateUrl", NoUpdates);
            var music = MusicDirector.Instance;
            Until(() => music.Playing != null);
            Assert.Equal(Track.Town, music.Playing);
            Assert.Equal("town.wav", music.ActiveSource.clip.name);
            Assert.True(music.ActiveSource.isPlaying);

            WarpTo(new Vector3(-40f, 0f, -66f));
            Until(() => music.Playing == Track.Outside);
            Assert.Equal(Track.Outside, music.Playing);
            Assert.NotEqual("town.wav", music.ActiveSource.clip.name);
        }

        [Fact]
        public void MapShotTourWritesItsShotsAndQuits()
        {
            if (Fresh()) return;
            string shot = Path.Combine(DataFolder, "shots", "map.png");
            Directory.CreateDirectory(Path.GetDirectoryName(shot));
            Start("-torvonoUpdateUrl", NoUpdates, "-torvonoMapShot", shot);
            Wait(60f);
            Assert.True(EngineLoop.HasQuit);
            foreach (var (name, text) in new[]
            {
                ("_login", "Play without an account"), ("_creator", "field 1: Bu Saleh"), ("", "Map of Kuwait"),
                ("_zoom", "zoom x4.0"), ("_bag", "1,250 rupees"), ("_trade", "Trading Post  -  Al-Qibla"),
                ("_stable", "Stable  -  Al-Qibla"), ("_goods", "Spices from Al-Qibla  x4"), ("_boss", "town boss"),
            })
            {
                // The suffix goes before the extension: "_zoom" turns map.png into map_zoom.png,
                // and "" keeps map.png itself.
                string file = shot.Replace(".png", name + ".png");
                Assert.True(File.Exists(file), "no " + file);
                Assert.Contains(text, File.ReadAllText(file));
            }
            Assert.False(File.Exists(Path.Combine(DataFolder, "torvono_save.json")));
        }

        [Fact]
        public void HostingSpawnsThePlayersAndLeavingGoesOffline()
        {
            if (Fresh()) return;
            Start("-batchmode", "-torvonoHost");
            // One of five player slots is filled, by the host itself.
            Assert.Equal("Hosting  ·  1/5 players", NetSession.Instance.Status);
            Assert.True(NetPlayer.Local != null && NetPlayer.Local.IsSpawned && NetPlayer.Local.IsOwner);
            var enemies = UnityEngine.Object.FindObjectsByType<NetEnemy>(FindObjectsSortMode.None);
            Assert.NotEmpty(enemies);
            Assert.All(enemies, e => Assert.True(e.IsSpawned));

            Press(Key.O);
            Click("Stop hosting");
            Assert.Equal("Offline", NetSession.Instance.Status);
            Assert.False(NetSession.IsOnline);
        }

        static void WriteWav(string path, int rate, float seconds)
        {
            // 16-bit mono uses two bytes per sample: 8000 × 1.5 = 12000 samples, which is 24000
            // bytes.
            int bytes = (int)(rate * seconds) * 2;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray());
            // The RIFF size counts everything after this field: 36 header bytes plus the data,
            // 24036 here.
            w.Write(36 + bytes);
            w.Write("WAVEfmt ".ToCharArray());
            // A fmt chunk of 16 bytes with format 1 (PCM) and one channel.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data".ToCharArray());
            w.Write(bytes);
            // All zero bytes, so the clip plays silence.
            w.Write(new byte[bytes]);
        }
    }
}
