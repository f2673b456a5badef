// Stand-in for Unity's terrain (no Unity here), written from the game's and the world builder's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Heights on a square grid of heightmapResolution points, each 0..1 of size.y; the
    /// grid spans size.x along x and size.z along z.</summary>
    public sealed class TerrainData : Object
    {
        private int _resolution = 33;
        private float[,] _heights = new float[33, 33];

        public TerrainData()
        {
        }

        /// <summary>Points along each side; setting it clears the heights.</summary>
        public int heightmapResolution
        {
            get => _resolution;
            set
            {
                _resolution = Math.Max(2, value);
                _heights = new float[_resolution, _resolution];
            }
        }

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

        /// <summary>Writes heights (0..1) with its first index along z and its second along x,
        /// starting at grid point (xBase, yBase).</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int z = 0; z < heights.GetLength(0); z++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    _heights[yBase + z, xBase + x] = Mathf.Clamp01(heights[z, x]);
        }

        /// <summary>The height (0..size.y) at normalized coordinates, bilinear between grid points.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int last = _resolution - 1;
            float gx = Mathf.Clamp01(x) * last, gz = Mathf.Clamp01(y) * last;
            int ix = Math.Min((int)gx, last - 1), iz = Math.Min((int)gz, last - 1);
            float tx = gx - ix, tz = gz - iz;
            float near = _heights[iz, ix] + (_heights[iz, ix + 1] - _heights[iz, ix]) * tx;
            float far = _heights[iz + 1, ix] + (_heights[iz + 1, ix + 1] - _heights[iz + 1, ix]) * tx;
            return (near + (far - near) * tz) * size.y;
        }

        /// <summary>The surface's unit normal at normalized coordinates, from the slope across one
        /// grid step each way.</summary>
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float step = 1f / (_resolution - 1);
            float x0 = Mathf.Clamp01(x - step), x1 = Mathf.Clamp01(x + step);
            float z0 = Mathf.Clamp01(y - step), z1 = Mathf.Clamp01(y + step);
            float slopeX = x1 > x0 ? (GetInterpolatedHeight(x1, y) - GetInterpolatedHeight(x0, y)) / ((x1 - x0) * size.x) : 0f;
            float slopeZ = z1 > z0 ? (GetInterpolatedHeight(x, z1) - GetInterpolatedHeight(x, z0)) / ((z1 - z0) * size.z) : 0f;
            return new Vector3(-slopeX, 1f, -slopeZ).normalized;
        }
    }

    /// <summary>The ground: a TerrainData placed at the transform's position (terrains are never
    /// turned or scaled).</summary>
    public sealed class Terrain : Behaviour
    {
        private static readonly List<Terrain> Created = new List<Terrain>();

        public Terrain()
        {
            Created.Add(this);
        }

        public TerrainData terrainData { get; internal set; }

        /// <summary>The last terrain made that is still on an active object.</summary>
        public static Terrain activeTerrain
        {
            get
            {
                for (int i = Created.Count - 1; i >= 0; i--)
                {
                    Terrain t = Created[i];
                    if (t.IsDestroyed) Created.RemoveAt(i);
                    else if (t.gameObject != null && t.gameObject.ActiveInHierarchy) return t;
                }
                return null;
            }
        }

        /// <summary>A game object named Terrain with this terrain and its collider.</summary>
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>();
            return go;
        }

        internal override void ResetForCopy(GameObject owner)
        {
            base.ResetForCopy(owner);
            Created.Add(this);
        }

        /// <summary>The ground height under a world position, relative to the terrain's own y;
        /// positions off the terrain read its nearest edge.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 origin = transform.position;
            Vector3 size = terrainData.size;
            return terrainData.GetInterpolatedHeight((worldPosition.x - origin.x) / size.x, (worldPosition.z - origin.z) / size.z);
        }
    }

    /// <summary>The terrain's collider. Its distance is measured to the tangent plane under a
    /// point (exact on even ground, close on slopes); off the terrain, to the nearest edge.</summary>
    internal sealed class TerrainCollider : Collider
    {
        internal override float Distance(Vector3 point, out Vector3 nearest)
        {
            nearest = point;
            Terrain terrain = GetComponent<Terrain>();
            if (terrain == null || terrain.terrainData == null) return float.PositiveInfinity;
            TerrainData data = terrain.terrainData;
            Vector3 origin = terrain.transform.position, size = data.size;
            float u = (point.x - origin.x) / size.x, v = (point.z - origin.z) / size.z;
            float cu = Mathf.Clamp01(u), cv = Mathf.Clamp01(v);
            float h = origin.y + data.GetInterpolatedHeight(cu, cv);
            Vector3 n = data.GetInterpolatedNormal(cu, cv);
            float gap = Mathf.Max(0f, (point.y - h) * n.y);
            if (u == cu && v == cv)
            {
                nearest = point - n * gap;
                return gap;
            }
            nearest = new Vector3(origin.x + cu * size.x, h, origin.z + cv * size.z);
            float dx = (u - cu) * size.x, dz = (v - cv) * size.z;
            return Mathf.Sqrt(dx * dx + dz * dz + gap * gap);
        }

        internal override float Reach(out Vector3 centre)
        {
            centre = transform.position;
            return float.PositiveInfinity;
        }

        /// <summary>The lowest a sphere's centre can be over (x, z) without sinking into any of
        /// these terrains; minus infinity off them all.</summary>
        internal static float Rest(List<Collider> colliders, float x, float z, float radius)
        {
            float rest = float.NegativeInfinity;
            foreach (Collider c in colliders)
            {
                if (!(c is TerrainCollider)) continue;
                Terrain terrain = c.GetComponent<Terrain>();
                if (terrain == null || terrain.terrainData == null) continue;
                TerrainData data = terrain.terrainData;
                Vector3 origin = terrain.transform.position, size = data.size;
                float u = (x - origin.x) / size.x, v = (z - origin.z) / size.z;
                if (u < 0f || u > 1f || v < 0f || v > 1f) continue;
                float on = origin.y + data.GetInterpolatedHeight(u, v) + radius / data.GetInterpolatedNormal(u, v).y;
                rest = Mathf.Max(rest, on);
            }
            return rest;
        }
    }
}
