// Stand-in for Unity's Application (no Unity here): the game's folders, its arguments and quitting.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, WindowsEditor, LinuxPlayer }

    /// <summary>The running game: its platform, folders and quitting.</summary>
    public static class Application
    {
        /// <summary>Asked before quitting; any false keeps the game running.</summary>
        public static event Func<bool> wantsToQuit;

        public static bool isBatchMode => EngineLoop.Arguments.Contains("-batchmode");

        public static bool isEditor => false;

        public static bool isPlaying => !EngineLoop.HasQuit;

        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>The game's data folder beside the program.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Torvono_Data");

        /// <summary>Saves and settings: the folder named by TORVONO_DATA_DIR, else ~/.torvono.</summary>
        public static string persistentDataPath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("TORVONO_DATA_DIR");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torvono");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string folder = Path.Combine(persistentDataPath, "cache");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>There is no browser: the address is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        /// <summary>Quits at the end of this frame unless wantsToQuit says no.</summary>
        public static void Quit()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                    if (!ask()) return;
            EngineLoop.RequestQuit();
        }
    }
}
