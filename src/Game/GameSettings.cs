/*
 * Keeps the player's options in static fields, stores them in PlayerPrefs under one key prefix,
 * and pushes them into the engine. After the first scene loads, the options are read and applied.
 * The menu can then edit the fields, call ApplySoundAndControls or ApplyDisplay, and call Save to
 * store them. The apply methods clamp the fields in place, so a Save that follows stores the
 * clamped values. ResolutionChoices and ToUnity supply the menu's resolution list and translate
 * the display mode into the engine's enum.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Game
{
    /// <summary>Durable settings applied immediately from the in-game menu.</summary>
    public static class GameSettings
    {
        private const string Prefix = "Torvono.Options.";
        public static float MasterVolume = 1f;
        public static float MusicVolume = 0.35f;
        public static DisplayMode Display = DisplayMode.FullScreen;
        /// <summary>
        /// Zero means no resolution has been chosen yet; Load replaces it with the current screen
        /// resolution.
        /// </summary>
        public static int Width = 0, Height = 0;
        /// <summary>
        /// -1 leaves the engine's quality level as it is, because ApplyDisplay applies only indices
        /// inside QualitySettings.names.
        /// </summary>
        public static int Quality = -1;
        public static bool VSync = true;
        /// <summary>
        /// Frame cap options; 0 means no cap, and ApplyDisplay turns it into a targetFrameRate of
        /// -1.
        /// </summary>
        public static readonly int[] FpsChoices = { 0, 30, 60, 120, 144 };
        public static int FpsCap = 0;
        public static bool CenterUi = true;
        public static float FieldOfView = 60f;
        public static ControlMode Controls = ControlMode.Automatic;
        public static float CameraSpeed = 1f;
        public static bool InvertCamera = false;
        public static MouseStyle Mouse = MouseStyle.Gw2;
        /// <summary>
        /// Lets ApplyAll load the stored values first if nothing has loaded them yet.
        /// </summary>
        private static bool _loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void LoadOnStart() { Load(); ApplyAll(); }

        public static void Load()
        {
            MasterVolume = PlayerPrefs.GetFloat(Prefix + "Master", 1f);
            MusicVolume = PlayerPrefs.GetFloat(Prefix + "Music", 0.35f);
            // A missing key gives 0, which is FullScreen, the field default.
            Display = (DisplayMode)PlayerPrefs.GetInt(Prefix + "Display", 0);
            Width = PlayerPrefs.GetInt(Prefix + "Width", 0);
            Height = PlayerPrefs.GetInt(Prefix + "Height", 0);
            // With no stored quality, the default is the engine's current level, so the first
            // apply keeps that level.
            Quality = PlayerPrefs.GetInt(Prefix + "Quality", QualitySettings.GetQualityLevel());
            // Bools are stored as 1 and 0, and any other stored number reads back as false.
            VSync = PlayerPrefs.GetInt(Prefix + "VSync", 1) == 1;
            FpsCap = PlayerPrefs.GetInt(Prefix + "Fps", 0);
            CenterUi = PlayerPrefs.GetInt(Prefix + "CenterUi", 1) == 1;
            FieldOfView = PlayerPrefs.GetFloat(Prefix + "Fov", 60f);
            Controls = (ControlMode)PlayerPrefs.GetInt(Prefix + "Controls", 0);
            CameraSpeed = PlayerPrefs.GetFloat(Prefix + "CameraSpeed", 1f);
            InvertCamera = PlayerPrefs.GetInt(Prefix + "Invert", 0) == 1;
            // A missing key gives 0, which is Gw2, the field default.
            Mouse = (MouseStyle)PlayerPrefs.GetInt(Prefix + "MouseStyle", 0);
            if (Width <= 0 || Height <= 0) { Width = Screen.currentResolution.width; Height = Screen.currentResolution.height; }
            _loaded = true;
        }
        public static void Save()
        {
            PlayerPrefs.SetFloat(Prefix + "Master", MasterVolume);
            PlayerPrefs.SetFloat(Prefix + "Music", MusicVolume);
            PlayerPrefs.SetInt(Prefix + "Display", (int)Display);
            PlayerPrefs.SetInt(Prefix + "Width", Width);
            PlayerPrefs.SetInt(Prefix + "Height", Height);
            PlayerPrefs.SetInt(Prefix + "Quality", Quality);
            PlayerPrefs.SetInt(Prefix + "VSync", VSync ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "Fps", FpsCap);
            PlayerPrefs.SetInt(Prefix + "CenterUi", CenterUi ? 1 : 0);
            PlayerPrefs.SetFloat(Prefix + "Fov", FieldOfView);
            PlayerPrefs.SetInt(Prefix + "Controls", (int)Controls);
            PlayerPrefs.SetFloat(Prefix + "CameraSpeed", CameraSpeed);
            PlayerPrefs.SetInt(Prefix + "Invert", InvertCamera ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "MouseStyle", (int)Mouse);
            // Writes the values to storage now, instead of waiting for a normal shutdown.
            PlayerPrefs.Save();
        }

        public static void ApplyAll() { if (!_loaded) Load(); ApplySoundAndControls(); ApplyDisplay(); }
        public static void ApplySoundAndControls()
        {
            MasterVolume = Mathf.Clamp01(MasterVolume); MusicVolume = Mathf.Clamp01(MusicVolume);
            // The ranges here and below are also the limits on values read back from storage,
            // whatever Load returned.
            CameraSpeed = Mathf.Clamp(CameraSpeed, 0.25f, 3f);
            AudioListener.volume = MasterVolume;
            // Automatic and Controller both leave the controller enabled.
            Torvono.Core.TorvonoInput.ControllerEnabled = Controls != ControlMode.KeyboardMouse;
            Torvono.Core.TorvonoInput.ClassicMouse = Mouse == MouseStyle.Gw2;
            FieldOfView = Mathf.Clamp(FieldOfView, 40f, 100f);
            // Applies only when a camera tagged MainCamera exists; cameras created later do not
            // get this value from here.
            if (Camera.main != null) Camera.main.fieldOfView = FieldOfView;
        }
        public static void ApplyDisplay()
        {
            if (Quality >= 0 && Quality < QualitySettings.names.Length) QualitySettings.SetQualityLevel(Quality, true);
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            Application.targetFrameRate = FpsCap > 0 ? FpsCap : -1;
            // Quality, vsync and the frame cap above still apply in the editor and batch mode;
            // only the resolution change is skipped.
            if (Application.isEditor || Application.isBatchMode) return;
            Width = Mathf.Clamp(Width, 640, 7680); Height = Mathf.Clamp(Height, 360, 4320);
            int outputWidth = Width, outputHeight = Height;
            if (Display == DisplayMode.Window)
            {
                // Shrink the window so it fits inside the current screen.
                var max = Screen.currentResolution;
                // Example: a 1920×1080 window on a 1920×1080 screen gives min(1, 1728/1920 = 0.9,
                // 918/1080 = 0.85) = 0.85, so 1632×918; Width and Height keep the unscaled values.
                float fit = Mathf.Min(1f, max.width * 0.90f / outputWidth, max.height * 0.85f / outputHeight);
                outputWidth = Mathf.RoundToInt(outputWidth * fit);
                outputHeight = Mathf.RoundToInt(outputHeight * fit);
            }
            Screen.SetResolution(outputWidth, outputHeight, ToUnity(Display));
        }
        /// <summary>
        /// Zero or negative height returns false instead of dividing by it.
        /// </summary>
        public static bool IsVeryWide(float width, float height) => height > 0 && width / height > 2f;
        public static FullScreenMode ToUnity(DisplayMode mode)
        {
            return mode switch
            {
                DisplayMode.Window => FullScreenMode.Windowed,
                DisplayMode.ExclusiveFullScreen => Application.platform == RuntimePlatform.WindowsPlayer ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow,
                _ => FullScreenMode.FullScreenWindow
            };
        }
        public static List<Vector2Int> ResolutionChoices()
        {
            var choices = new List<Vector2Int>();
            // Presets are allowed up to the screen size, but never below 1280×720, so 1280×720 is
            // always allowed.
            int maxW = Mathf.Max(Screen.currentResolution.width, 1280), maxH = Mathf.Max(Screen.currentResolution.height, 720);
            foreach (var r in Screen.resolutions) { var v = new Vector2Int(r.width, r.height); if (!choices.Contains(v)) choices.Add(v); }
            // Example: on a 1920×1080 screen, 1280×720, 1600×900 and 1920×1080 can be added, while
            // 2560×1440 and 3840×2160 are over the limit.
            foreach (var v in new[] { new Vector2Int(1280,720), new Vector2Int(1600,900), new Vector2Int(1920,1080), new Vector2Int(2560,1440), new Vector2Int(3840,2160) })
                if (v.x <= maxW && v.y <= maxH && !choices.Contains(v)) choices.Add(v);
            // Adds the saved resolution even if the screen does not list it, so the menu can still
            // show the current choice.
            var current = new Vector2Int(Width, Height); if (Width > 0 && !choices.Contains(current)) choices.Add(current);
            // Sorts by width, then by height for equal widths.
            choices.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            return choices;
        }
    }
}
