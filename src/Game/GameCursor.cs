/*
 * Builds a gold mouse cursor with a dark outline from a seven-point polygon and installs it once
 * after the first scene loads, except in batch mode. Install picks a pixel size from the screen
 * height, and Make rasterizes the polygon at that size. Make uses 4×4 samples per pixel and tests
 * each sample with Inside, an even-odd crossing test, and DistanceToEdge, the nearest distance to
 * any polygon side. The polygon is defined in a 32-unit space, so every size maps to the same
 * shape.
 */
using UnityEngine;

namespace Torvono.Game
{
    /// <summary>
    /// Mouse cursor rasterized from a vector polygon with supersampled,
    /// outlined edges, scaled to the screen resolution.
    /// </summary>
    public static class GameCursor
    {
        private static readonly Color Gold = new Color(0.98f, 0.80f, 0.32f, 1f);
        private static readonly Color Edge = new Color(0.08f, 0.06f, 0.04f, 1f);
        private static readonly Vector2[] Shape =
        {
            new Vector2(2.0f, 1.0f), new Vector2(2.0f, 24.0f), new Vector2(8.0f, 18.5f),
            new Vector2(12.5f, 28.0f), new Vector2(16.5f, 26.2f), new Vector2(12.2f, 17.0f),
            new Vector2(20.0f, 17.0f)
        };

        /// <summary>
        /// Example: a height of 1440 gives 1440/1080*32/8 ≈ 5.33, which rounds to 5, and ×8 gives
        /// 40 px; the result is a multiple of 8 from 32 to 64.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Application.isBatchMode) return;
            int sizePx = Mathf.Clamp(Mathf.RoundToInt(Screen.currentResolution.height / 1080f * 32f / 8f) * 8, 32, 64);
            // The hotspot is the polygon's first vertex (2,1) in 32-unit space, scaled to the
            // texture, for example (4,2) at 64 px.
            Cursor.SetCursor(Make(sizePx), new Vector2(2f, 1f) * (sizePx / 32f), CursorMode.Auto);
        }

        public static Texture2D Make(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, name = "Torvono Cursor" };
            // Size of one texture pixel in shape units, so the sample points below land in the
            // polygon's 32-unit space.
            float d = 32f / size;
            const float stroke = 1.6f, partialPass = 1f / 16f;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int fullPasses = 0, edgePasses = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    var p = new Vector2((x + (sx + 0.5f) / 4f) * d, (y + (sy + 0.5f) / 4f) * d);
                    bool inside = Inside(p);
                    float distance = DistanceToEdge(p);
                    // Samples inside the polygon and more than stroke from its sides are fill;
                    // samples within stroke of a side count as outline, whether inside or outside.
                    if (inside && distance > stroke) fullPasses++;
                    else if (inside || distance <= stroke) edgePasses++;
                }

                var color = Color.clear;
                if (fullPasses + edgePasses > 0)
                {
                    // Alpha follows the share of covered samples.
                    color = Color.Lerp(Edge, Gold, (float)fullPasses / (fullPasses + edgePasses));
                    // Sixteen samples per pixel, so full coverage gives alpha 1. Example: 12 fill
                    // and 4 outline samples give a 0.75 blend toward gold at alpha 1, while 4
                    // outline samples alone give the edge colour at alpha 0.25.
                    color.a = (fullPasses + edgePasses) * partialPass;
                }
                // SetPixels fills the texture from its bottom row up, so rows are flipped and the
                // shape's y axis points down the screen.
                pixels[(size - 1 - y) * size + x] = color;
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private static bool Inside(Vector2 p)
        {
            bool result = false;
            for (int i = 0, j = Shape.Length - 1; i < Shape.Length; j = i++)
            {
                // The y-straddle test runs first, so the division is reached only for sides that
                // are not horizontal.
                if ((Shape[i].y > p.y) != (Shape[j].y > p.y) &&
                    p.x < (Shape[j].x - Shape[i].x) * (p.y - Shape[i].y) / (Shape[j].y - Shape[i].y) + Shape[i].x)
                    result = !result;
            }
            return result;
        }

        private static float DistanceToEdge(Vector2 p)
        {
            float result = float.MaxValue;
            for (int i = 0, j = Shape.Length - 1; i < Shape.Length; j = i++)
            {
                var a = Shape[j];
                var segment = Shape[i] - a;
                // Projects p onto the side and clamps the projection to the segment, so points
                // past an end measure to the nearest corner.
                float amount = Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude);
                result = Mathf.Min(result, Vector2.Distance(p, a + segment * amount));
            }
            return result;
        }
    }
}
