// The start: does the Unity player's part for the game on the stand-in engine (stubs/Unity).
// It boots the game, runs its frames at real time until the game quits, and plays the commands
// it reads, one a line, from standard input or the file after --input. The end of input quits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// A reader thread pushes each input line into a BlockingCollection while Main steps the engine on
/// the main thread, about sixty times a second, with the real seconds since the previous step.
/// After each step it runs any due key or button releases. Then, unless a wait or a frame target
/// set by Play is still running, it takes one queued line and plays it.
/// </summary>
static class Program
{
    const float FrameSeconds = 1f / 60f;

    static int Main(string[] args)
    {
        var game = new List<string>();
        string inputFile = null;
        for (int i = 0; i < args.Length; i++)
        {
            // Only the word after --input is taken as the file; a trailing --input with nothing
            // after it goes to the game with the other arguments.
            if (args[i] == "--input" && i + 1 < args.Length) inputFile = args[++i];
            else game.Add(args[i]);
        }

        var commands = new BlockingCollection<string>();
        // ReadLine may block, so reading stays off the frame loop. CompleteAdding at end of input
        // is what later makes IsCompleted true, and IsBackground keeps a still-blocked reader from
        // holding the process open.
        var reader = new Thread(() =>
        {
            TextReader input = inputFile != null ? File.OpenText(inputFile) : Console.In;
            for (string line; (line = input.ReadLine()) != null;) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        EngineLoop.Boot(game.ToArray(), typeof(Torvono.Core.World).Assembly);
        var clock = Stopwatch.StartNew();
        // Each Step gets the real seconds since the previous one; the first gets almost zero.
        double last = 0;
        // busyUntil is a realtimeSinceStartup deadline set by wait, and busyFrame a
        // Time.frameCount target set by the input commands; a new command starts only when both
        // are passed.
        float busyUntil = 0f;
        int busyFrame = 0;
        var releases = new List<(float at, Action release)>();
        while (!EngineLoop.HasQuit)
        {
            double now = clock.Elapsed.TotalSeconds;
            EngineLoop.Step((float)(now - last));
            last = now;

            // Due releases are gathered first and run, then removed in a second pass, so the list
            // is not changed while it is walked.
            foreach (var due in releases.FindAll(r => r.at <= UnityEngine.Time.realtimeSinceStartup)) due.release();
            releases.RemoveAll(r => r.at <= UnityEngine.Time.realtimeSinceStartup);
            bool busy = UnityEngine.Time.realtimeSinceStartup < busyUntil || UnityEngine.Time.frameCount < busyFrame;
            // At most one command starts per frame. Once the queue is empty and completed and
            // nothing is busy, the game is told to quit, so a final wait still runs out first.
            if (!busy && commands.TryTake(out string line))
            {
                try
                {
                    Play(line.Trim(), ref busyUntil, ref busyFrame, releases);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    // A bad number, an unknown key name or a missing word is reported and that
                    // line skipped; the run goes on.
                    Console.WriteLine($"? {line}  ({e.Message})");
                }
            }
            else if (!busy && commands.IsCompleted) Application.Quit();

            // Sleeps off the rest of the 1/60 s; a frame that ran long skips the sleep and the
            // next Step gets a larger delta.
            double spare = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
        }
        return 0;
    }

    /// <summary>Starts one command. A held key or button goes up by itself later while the next
    /// commands run; wait, and the commands that need a frame, set when the next may start.</summary>
    static void Play(string line, ref float busyUntil, ref int busyFrame, List<(float, Action)> releases)
    {
        // At most three words, the third keeping the rest of the line: "type 2 hello world" gives
        // type, 2 and "hello world".
        string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        int frame = UnityEngine.Time.frameCount;
        switch (words[0].ToLowerInvariant())
        {
            case "press":
                EngineLoop.Tap(Enum.Parse<Key>(words[1], true));
                busyFrame = frame + 2;
                break;
            case "hold":
                Key key = Enum.Parse<Key>(words[1], true);
                EngineLoop.Press(key);
                // "hold W 0.5" presses W now and queues its release half a real second later,
                // while later commands may already run.
                releases.Add((now + Number(words[2]), () => EngineLoop.Release(key)));
                busyFrame = frame + 1;
                break;
            case "mouse":
                int button = words[1].ToLowerInvariant() == "right" ? 1 : 0;
                EngineLoop.MouseButton(button, true);
                releases.Add((now + Number(words[2]), () => EngineLoop.MouseButton(button, false)));
                busyFrame = frame + 1;
                break;
            case "look":
                EngineLoop.MoveMouse(Number(words[1]), Number(words[2]));
                busyFrame = frame + 1;
                break;
            case "scroll":
                EngineLoop.Scroll(Number(words[1]));
                busyFrame = frame + 1;
                break;
            case "click":
                string text = line.Substring(line.IndexOf(' ') + 1).Trim();
                int nth = 1;
                // A leading count of plain digits picks the nth match: "click 2 Save" asks for the
                // second Save, while "click Save" keeps the whole rest of the line with nth 1.
                if (words.Length > 2 && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                    (nth, text) = (n, words[2]);
                if (!EngineLoop.Click(text, nth)) Console.WriteLine($"no button: {text}");
                busyFrame = frame + 2;
                break;
            case "type":
                if (!EngineLoop.Type(int.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 ? words[2] : ""))
                    Console.WriteLine($"no field: {words[1]}");
                busyFrame = frame + 1;
                break;
            case "slide":
                if (!EngineLoop.Slide(int.Parse(words[1], CultureInfo.InvariantCulture), Number(words[2])))
                    Console.WriteLine($"no slider: {words[1]}");
                busyFrame = frame + 1;
                break;
            case "wait":
                busyUntil = now + Number(words[1]);
                break;
            case "screen":
                Console.WriteLine(EngineLoop.ScreenText());
                Console.Out.Flush();
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine($"? {line}");
                break;
        }
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
