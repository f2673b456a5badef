// Stand-in for Unity's IMGUI screen, cursor and screenshots (no Unity here), written from the game's calls; a screenshot is the GUI's text.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed }

    public enum CursorLockMode { None, Locked, Confined }

    public enum CursorMode { Auto }

    /// <summary>A screen size.</summary>
    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }
    }

    /// <summary>The game's screen: 1600x900 on a 1600x900 display unless SetResolution changes it.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1600;

        public static int height { get; private set; } = 900;

        /// <summary>The display's own size.</summary>
        public static Resolution currentResolution => new Resolution { width = 1600, height = 900 };

        /// <summary>The sizes the display offers.</summary>
        public static Resolution[] resolutions => new[] { new Resolution { width = 1280, height = 720 }, currentResolution };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    /// <summary>The mouse cursor: locked or free; there is nothing to draw it on.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }

    /// <summary>Screenshots: at the end of the frame the GUI it drew is written, as text, to the file.</summary>
    public static class ScreenCapture
    {
        internal static readonly List<string> Pending = new List<string>();

        public static void CaptureScreenshot(string filename) => Pending.Add(filename);
    }
}
