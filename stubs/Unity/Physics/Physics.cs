// Stand-in for Unity's physics queries (no Unity here), written from the game's calls: sphere casts and overlaps.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Whether a query sees trigger colliders; Ignore leaves them out, anything else
    /// sees them (Unity's default).</summary>
    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    /// <summary>What a cast hit.</summary>
    public struct RaycastHit
    {
        internal Collider Collider;
        internal Vector3 Point;
        internal Vector3 Normal;
        internal float Distance;

        public Collider collider => Collider;
    }

    /// <summary>Queries against every enabled collider on an active object, the terrain included.
    /// There are no layers here: the layer mask is taken and ignored.</summary>
    public static class Physics
    {
        /// <summary>The nearest collider a sphere meets moving from origin along direction.
        /// Colliders the sphere starts inside are skipped, as Unity does.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return false;
            bool found = false;
            float best = maxDistance;
            foreach (Collider c in Collider.Near(origin + dir * (maxDistance / 2f), maxDistance / 2f + radius))
            {
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (!c.Cast(origin, radius, dir, best, out float distance, out Vector3 point, out Vector3 normal)) continue;
                if (found && distance >= best) continue;
                found = true;
                best = distance;
                hitInfo = new RaycastHit { Collider = c, Point = point, Normal = normal, Distance = distance };
            }
            return found;
        }

        /// <summary>The colliders touching a sphere, written into results (as many as fit); returns
        /// how many were written.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            List<Collider> colliders = Collider.Near(position, radius);
            for (int i = 0; i < colliders.Count && count < results.Length; i++)
            {
                Collider c = colliders[i];
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.Overlaps(position, radius)) results[count++] = c;
            }
            return count;
        }
    }
}
