// Stand-in for Unity's cameras, lights and graphics settings (no Unity here), written from the game's calls; nothing is drawn.
namespace UnityEngine.Rendering
{
    /// <summary>The graphics API in use; Null when there is none, as here.</summary>
    public enum GraphicsDeviceType
    {
        Null = 4,
        Metal = 16
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    /// <summary>A view into the scene: a perspective projection onto the screen.</summary>
    public class Camera : Behaviour
    {
        /// <summary>The vertical field of view, in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Live<Camera>())
                    if (camera.enabled) return camera;
                return null;
            }
        }

        /// <summary>A world point on the screen: x and y in pixels from the bottom-left, z its
        /// distance in front of the camera (negative behind it).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float w = Screen.width, h = Screen.height;
            float scale = 1f / (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) / local.z;
            float x = local.x * scale * h / w, y = local.y * scale;
            return new Vector3((x + 1f) * 0.5f * w, (y + 1f) * 0.5f * h, local.z);
        }
    }

    /// <summary>A light's settings; nothing is lit.</summary>
    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;
    }

    /// <summary>How colours are blended: this project renders in linear space.</summary>
    public enum ColorSpace
    {
        Linear = 1
    }

    /// <summary>The quality levels (Unity's default six) and display settings.</summary>
    public static class QualitySettings
    {
        private static int _level = 3;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() => _level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index >= 0 && index < names.Length) _level = index;
        }
    }

    /// <summary>The machine's graphics: there is no device here.</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    /// <summary>Global illumination; with nothing rendered there is nothing to update.</summary>
    public static class DynamicGI
    {
        public static void UpdateEnvironment()
        {
        }
    }
}
