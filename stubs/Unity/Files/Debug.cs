// Stand-in for Unity's Debug (no Unity here), written from the game's calls: messages to the console.
using System;

namespace UnityEngine
{
    /// <summary>The game's log: messages go to the console; this is never a debug build.</summary>
    public static class Debug
    {
        public static bool isDebugBuild => false;

        public static void Log(object message) => Console.WriteLine(message?.ToString() ?? "Null");

        public static void LogWarning(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");
    }
}
