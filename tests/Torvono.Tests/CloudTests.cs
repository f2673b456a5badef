using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torvono.Account;
using Torvono.Game;
using Torvono.Player;
using UnityEngine;
using Xunit;

namespace Torvono.Tests
{
    /// <summary>Sign-in and cloud saves against stubs/CloudStandIn, and updates from a local
    /// manifest, through the game's own screens (non-batch starts, as only they use the disk).</summary>
    public class CloudTests : GameTest
    {
        const string Email = "ann@example.com", Password = "pearls2024";

        /// <summary>One account in three starts: on one computer, on another (only the upload at
        /// quitting carries the rupees there), then on the first again (its data folder kept).</summary>
        [Fact]
        public void SignUpSaveLoadedElsewhereAndLoginRemembered()
        {
            using var cloud = new Cloud();
            string home = NewDataFolder();
            RunInWorld(nameof(SignUpThenQuit), home);
            RunInWorld(nameof(LogInOnAnotherComputer), NewDataFolder());
            RunInWorld(nameof(StartsLoggedIn), home);
        }

        [Fact]
        public void UpdateFoundAndDownloaded()
        {
            if (Fresh()) return;
            var files = new Dictionary<string, string>
            {
                ["/version.json"] = "{\"version\":\"9.1.0\",\"notes\":\"New boats.\",\"mac\":\"Torvono-9.1.0.zip\",\"windows\":\"Torvono-9.1.0-win.zip\"}",
                ["/Torvono-9.1.0.zip"] = "the new build",
            };
            using var server = Serve(files, out string url);
            Start("-torvonoUpdateUrl", url + "version.json");
            Updater updater = Updater.Instance;
            Until(() => updater.Downloaded);
            Assert.Equal(Updater.State.Available, updater.Current);
            Assert.Contains("New update 9.1.0", Screen);
            // Not Windows here, so the "mac" entry is the one fetched.
            Assert.Equal("the new build", File.ReadAllText(Path.Combine(Application.temporaryCachePath, "TorvonoUpdate.zip")));

            // A file named by a full plain-HTTP address on another server is not fetched.
            files["/version.json"] = "{\"version\":\"9.2.0\",\"mac\":\"http://updates.example/Torvono-9.2.0.zip\"}";
            updater.StartCoroutine(updater.Check());
            Until(() => updater.Current == Updater.State.Failed);
            Assert.Equal("9.2.0", updater.Latest.version);
            Assert.Null(updater.DownloadUrl());
        }

        /// <summary>Signs up, confirms with the code the stand-in printed, earns 77 rupees and quits,
        /// which uploads the save before the game closes.</summary>
        void SignUpThenQuit()
        {
            StartWithCloud();
            Until(() => PlayerAccount.Instance.Current == PlayerAccount.Screen.Welcome);
            Click("Create an account");
            Fill(Email, Password, Password);
            Click("Create account");
            Until(() => PlayerAccount.Instance.Current == PlayerAccount.Screen.Confirm);
            Fill(Code(Email));
            Click("Confirm");
            Until(() => PlayerAccount.Instance.LoggedIn && PlayerAccount.Settled);
            Find<PlayerStats>().AddRupees(77);
            Application.Quit();
            Until(() => EngineLoop.HasQuit);
        }

        /// <summary>Another data folder: a wrong password is refused, the right one loads the save.</summary>
        void LogInOnAnotherComputer()
        {
            StartWithCloud();
            Until(() => PlayerAccount.Instance.Current == PlayerAccount.Screen.Welcome);
            Click("Log in");
            Fill(Email, "wrong2024");
            Click("Log in");
            Until(() => PlayerAccount.Instance.MessageIsError);
            Assert.Contains("Wrong email or password.", Screen);
            Fill(Email, Password);
            Click("Log in");
            Until(() => PlayerAccount.Instance.LoggedIn && PlayerAccount.Settled);
            Assert.Equal(77, Find<PlayerStats>().Rupees);
            Assert.Contains("Your progress was loaded from your account.", Screen);
        }

        /// <summary>The same data folder: logged in again from the remembered login, no screen.</summary>
        void StartsLoggedIn()
        {
            StartWithCloud();
            Until(() => PlayerAccount.Settled);
            Assert.True(PlayerAccount.Instance.LoggedIn);
            Assert.Equal(Email, PlayerAccount.Instance.Email);
            Assert.Equal(PlayerAccount.Screen.None, PlayerAccount.Instance.Current);
        }

        static void StartWithCloud() =>
            Start("-torvonoCloudUrl", (string)AppDomain.CurrentDomain.GetData(Cloud.UrlKey), "-torvonoUpdateUrl", NoUpdates);

        /// <summary>Types each text into the fields 1, 2, ... in turn.</summary>
        static void Fill(params string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                Assert.True(EngineLoop.Type(i + 1, texts[i]), Screen);
                Frames(1);
            }
        }

        /// <summary>The last code the stand-in printed for that address.</summary>
        static string Code(string email)
        {
            var lines = (List<string>)AppDomain.CurrentDomain.GetData(Cloud.LinesKey);
            string code = null;
            Until(() =>
            {
                lock (lines) code = lines.LastOrDefault(l => l != null && l.StartsWith("code for " + email + ": "))?.Split(' ')[3];
                return code != null;
            });
            return code;
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Serves these paths' texts on 127.0.0.1 until disposed.</summary>
        static HttpListener Serve(Dictionary<string, string> files, out string url)
        {
            var server = new HttpListener();
            server.Prefixes.Add(url = "http://127.0.0.1:" + FreePort() + "/");
            server.Start();
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        HttpListenerContext c = server.GetContext();
                        bool found = files.TryGetValue(c.Request.Url.AbsolutePath, out string text);
                        c.Response.StatusCode = found ? 200 : 404;
                        if (found) c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
                        c.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // Disposed: the test is over.
                }
            }) { IsBackground = true }.Start();
            return server;
        }

        /// <summary>stubs/CloudStandIn as its own process on a free port for one test, its dll next
        /// to the tests' own (a project reference copies it there). Its address and printed lines
        /// reach the test's worlds through the process's data, as each world has its own copy of
        /// this class.</summary>
        sealed class Cloud : IDisposable
        {
            public const string UrlKey = "torvono-cloud-url", LinesKey = "torvono-cloud-lines";
            readonly Process _process;

            public Cloud()
            {
                int port = FreePort();
                var lines = new List<string>();
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CloudStandIn.dll"));
                start.ArgumentList.Add(port.ToString());
                _process = Process.Start(start);
                _process.OutputDataReceived += (_, e) => { lock (lines) lines.Add(e.Data); };
                _process.BeginOutputReadLine();
                if (!SpinWait.SpinUntil(() => { lock (lines) return lines.Count > 0; }, 10000) || lines[0]?.StartsWith("cloud stand-in listening") != true)
                {
                    Dispose();
                    Assert.Fail("the cloud stand-in didn't start: " + string.Join("\n", lines));
                }
                AppDomain.CurrentDomain.SetData(UrlKey, "http://127.0.0.1:" + port);
                AppDomain.CurrentDomain.SetData(LinesKey, lines);
            }

            public void Dispose()
            {
                _process.Kill();
                _process.Dispose();
            }
        }
    }
}
