/*
 * Keeps a villager wandering near centre: Start randomises its speed by ±20% and picks a first
 * target, Update walks it there level with the ground, and after a random 1.5–6 s pause Pick
 * chooses the next target.
 */
using UnityEngine;
using Torvono.Core;

namespace Torvono.Game
{
    /// <summary>
    /// Simple ambient villager AI - wanders around a point, "working". Pure visual life.
    /// </summary>
    public class Villager : MonoBehaviour
    {
        public float radius = 12f;
        public float speed = 1.3f;
        public Vector3 centre;

        private Vector3 _target;
        private float _wait;
        private Terrain _terrain;

        void Start()
        {
            _terrain = Terrain.activeTerrain;
            speed *= Random.Range(0.8f, 1.2f);
            Pick();
        }

        void Pick()
        {
            var d = Random.insideUnitCircle * radius;
            // Offsets shorter than 4 are pushed out to length 4, e.g. (1, 1) becomes about (2.83,
            // 2.83); a near-zero offset falls back to +x.
            if (d.magnitude < 4f) d = (d.sqrMagnitude > 0.01f ? d.normalized : Vector2.right) * 4f; // meander, not orbit
            _target = centre + new Vector3(d.x, 0, d.y);
            _wait = Random.Range(1.5f, 6f);
        }

        void Update()
        {
            var p = transform.position;
            var step = _target - p; step.y = 0;
            // Within 0.3 units counts as arrived, so the pause counts down instead of moving.
            if (step.magnitude < 0.3f)
            {
                _wait -= Time.deltaTime;
                if (_wait <= 0f) Pick();
                return;
            }
            p += step.normalized * speed * Time.deltaTime;
            // Height follows the terrain, while step keeps y at zero so the turn stays level.
            if (_terrain != null) p.y = _terrain.SampleHeight(p) + _terrain.transform.position.y;
            transform.position = p;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(step), 5f * Time.deltaTime);
        }
    }
}
