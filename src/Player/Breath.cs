using UnityEngine;
using Torvono.Combat;

namespace Torvono.Player
{
    /// <summary>
    /// The diver's breath: it runs down while the head is under water and comes back above it.
    /// Once it is gone the player drowns, losing health every second until they surface.
    /// </summary>
    public class Breath : MonoBehaviour
    {
        public float maxSeconds = 30f;
        [Tooltip("Seconds of breath won back per second above water.")]
        public float refillRate = 10f;
        [Tooltip("Health lost each second with no breath left.")]
        public float drownDamage = 10f;

        ThirdPersonController _controller;
        Health _health;
        float _nextHurt;

        /// <summary>True while the breath is held (the head is under water).</summary>
        public bool Holding => _controller != null && _controller.IsUnderwater;
        /// <summary>Seconds of breath left.</summary>
        public float Remaining { get; private set; }
        public float Fraction => Remaining / maxSeconds;

        void Awake()
        {
            _controller = GetComponent<ThirdPersonController>();
            _health = GetComponent<Health>();
            Remaining = maxSeconds;
        }

        void Update()
        {
            if (!Holding)
            {
                Remaining = Mathf.Min(maxSeconds, Remaining + refillRate * Time.deltaTime);
                return;
            }
            Remaining = Mathf.Max(0f, Remaining - Time.deltaTime);
            // The first hurt comes as the breath runs out, then one each second after.
            if (Remaining <= 0f && Time.time >= _nextHurt && _health != null)
            {
                _nextHurt = Time.time + 1f;
                _health.Drain(drownDamage);
            }
        }
    }
}
