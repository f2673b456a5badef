// Test harness: each test runs in a world of its own, as a fresh start of the game would: its own
// copies of the engine and the game (a new AssemblyLoadContext, so no static state carries over)
// and its own data folder for saves and settings.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Threading;
using Torvono.Core;
using Torvono.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvono.Tests
{
    public abstract class GameTest
    {
        /// <summary>An update address on this machine where nothing answers, for starts without
        /// -batchmode: no run may ask the fixed address the game names.</summary>
        protected const string NoUpdates = "http://127.0.0.1:9/version.json";

        /// <summary>Outside a world: runs the calling test again inside a fresh one and returns
        /// true, so the caller returns. Inside the world: false, and the test goes on.</summary>
        protected bool Fresh([CallerMemberName] string test = "") => Fresh(test, NewDataFolder());

        protected bool Fresh(string test, string dataFolder)
        {
            if (AssemblyLoadContext.GetLoadContext(GetType().Assembly) != AssemblyLoadContext.Default) return false;
            RunInWorld(test, dataFolder);
            return true;
        }

        /// <summary>Runs a method of this class in a fresh world with the given data folder.</summary>
        protected void RunInWorld(string method, string dataFolder)
        {
            var world = new Isolation();
            Environment.SetEnvironmentVariable("TORVONO_DATA_DIR", dataFolder);
            try
            {
                Type type = world.LoadFromAssemblyPath(GetType().Assembly.Location).GetType(GetType().FullName);
                MethodInfo body = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                body.Invoke(Activator.CreateInstance(type), null);
                // A script that threw is a broken job even when the test's own checks held.
                var errors = (System.Collections.Generic.List<string>)world.Assemblies.First(a => a.GetName().Name == "UnityEngine")
                    .GetType("UnityEngine.EngineLoop").GetField("Errors").GetValue(null);
                Assert.Empty(errors);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                world.Unload();
            }
        }

        protected static string NewDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "torvono-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Starts the game as play/ does, with these arguments on its command line (the
        /// game reads them from there); with -batchmode the opening screens stay shut.</summary>
        protected static void Start(params string[] arguments)
        {
            var line = new string[arguments.Length + 1];
            line[0] = "play";
            arguments.CopyTo(line, 1);
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, line);
            EngineLoop.Boot(arguments, typeof(World).Assembly);
            Wait(0.1f);
        }

        protected static void Wait(float seconds) => EngineLoop.Run(seconds);

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step(0.02f);
        }

        protected static void Press(Key key)
        {
            EngineLoop.Tap(key);
            Frames(2);
        }

        protected static void Hold(Key key, float seconds)
        {
            EngineLoop.Press(key);
            Wait(seconds);
            EngineLoop.Release(key);
            Frames(1);
        }

        protected static void Click(string text, int nth = 1)
        {
            Assert.True(EngineLoop.Click(text, nth), "no button: " + text + "\n" + EngineLoop.ScreenText());
            Frames(2);
        }

        /// <summary>Runs frames until the condition holds, for at most 30 s of real time (servers
        /// and the music renderer answer on other threads), then asserts it.</summary>
        protected static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 30)
            {
                Frames(1);
                Thread.Sleep(5);
            }
            Assert.True(done(), Screen);
        }

        protected static string Screen => EngineLoop.ScreenText();

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        /// <summary>The first T in the world that answers to which.</summary>
        protected static T At<T>(Func<T, bool> which) where T : UnityEngine.Object =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(which);

        /// <summary>The player the scene builder made.</summary>
        protected static ThirdPersonController Player => Find<ThirdPersonController>();

        /// <summary>Setup: puts the player that high above the ground at x, z (the walk there is
        /// not the job under test) and lets two frames pass.</summary>
        protected static ThirdPersonController WarpTo(Vector3 at, float above = 1.1f)
        {
            Terrain ground = Terrain.activeTerrain;
            at.y = ground.SampleHeight(at) + ground.transform.position.y + above;
            Player.Warp(at);
            Frames(2);
            return Player;
        }

        private sealed class Isolation : AssemblyLoadContext
        {
            public Isolation() : base(isCollectible: true)
            {
            }

            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name == "UnityEngine" || name.Name == "Torvono" || name.Name == typeof(GameTest).Assembly.GetName().Name)
                    return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
                return null;
            }
        }
    }
}
