/*
 * The first trigger entry by an object with a ThirdPersonController latches _opened, completes the
 * puzzle on the HUD when an instance exists, and raises the static Opened event. Update then
 * drives _openT from 0 to 1 over openSeconds. Its eased value sets the lid angle, the glow
 * intensity from 3 to 25, and a 0.6-unit pearl lift on top of a constant bob.
 */
using System;
using Torvono.Game;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Puzzles
{
    /// The end goal: a treasure chest. Walking into it opens the lid, the Torvono's Pearl
    /// rises and spins, the glow swells, and the level is complete.
    [RequireComponent(typeof(Collider))]
    public class TorvonoChest : MonoBehaviour
    {
        public static event Action Opened;

        public Transform lid;
        public Transform pearl;
        public Light glow;
        public float openAngle = 75f;
        public float openSeconds = 1.4f;

        private bool _opened;
        private float _openT;
        private Vector3 _pearlStart;

        private void Start()
        {
            if (pearl != null) _pearlStart = pearl.localPosition;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_opened || other.GetComponent<ThirdPersonController>() == null) return;
            _opened = true;
            if (PrototypeHUD.Instance != null) PrototypeHUD.Instance.CompletePuzzle();
            Opened?.Invoke();
        }

        private void Update()
        {
            if (pearl != null)
            {
                float rise = _opened ? 0.6f * Ease(_openT) : 0f;
                pearl.localPosition = _pearlStart + Vector3.up * (rise + Mathf.Sin(Time.time * 2f) * 0.05f);
                pearl.Rotate(0f, 40f * Time.deltaTime, 0f);
            }

            // Once _openT reaches 1, the lid and glow are no longer written, but the pearl block
            // above still runs every frame.
            if (!_opened || _openT >= 1f) return;
            _openT = Mathf.MoveTowards(_openT, 1f, Time.deltaTime / openSeconds);
            float t = Ease(_openT);
            if (lid != null) lid.localRotation = Quaternion.Euler(openAngle * t, 0f, 0f);
            if (glow != null) glow.intensity = Mathf.Lerp(3f, 25f, t);
        }

        /// <summary>
        /// Cubic ease-out that moves fast at first and slows near the end; for example, Ease(0.5) =
        /// 1 - 0.125 = 0.875.
        /// </summary>
        private static float Ease(float t) => 1f - Mathf.Pow(1f - t, 3f);
    }
}
