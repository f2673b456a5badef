/*
 * Runs a three-state cycle from Update. NotifyStood moves a Solid platform into Warning, where it
 * flashes for delayBeforeVanish seconds. It then disables every child renderer and collider for
 * hiddenTime seconds and returns to Solid with its original colour. Colours are applied through a
 * MaterialPropertyBlock, so the shared material is never edited.
 */
using UnityEngine;

namespace Torvono.Puzzles
{
    /// A floor tile that flickers, then vanishes, then comes back.
    public class DisappearingPlatform : MonoBehaviour
    {
        public float delayBeforeVanish = 1f;
        public float hiddenTime = 2.5f;
        public Color warningColor = Color.white;

        private Renderer[] _renderers;
        private Collider[] _colliders;
        private MaterialPropertyBlock _block;
        private Color _baseColor = Color.white;

        private enum State { Solid, Warning, Hidden }
        private State _state;
        private float _timer;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private void Awake()
        {
            _renderers = GetComponentsInChildren<Renderer>();
            _colliders = GetComponentsInChildren<Collider>();
            _block = new MaterialPropertyBlock();
            // The base colour is read from the first renderer's shared material only when that
            // material exposes _BaseColor; otherwise it stays white.
            if (_renderers.Length > 0 && _renderers[0].sharedMaterial != null &&
                _renderers[0].sharedMaterial.HasProperty(BaseColorId))
            {
                _baseColor = _renderers[0].sharedMaterial.GetColor(BaseColorId);
            }
        }

        public void NotifyStood()
        {
            // Calls during Warning or Hidden are ignored, so standing on it again does not restart
            // the countdown.
            if (_state != State.Solid) return;
            _state = State.Warning;
            _timer = delayBeforeVanish;
        }

        private void Update()
        {
            switch (_state)
            {
                case State.Warning:
                    _timer -= Time.deltaTime;
                    // flash by lerping toward the warning colour
                    float lerp = Mathf.PingPong(Time.time * 8f, 1f);
                    // PingPong over Time.time * 8 sweeps the blend from 0 to 1 and back every
                    // quarter second; for example, at Time.time 0.0625 it is 0.5.
                    SetColor(Color.Lerp(_baseColor, warningColor, lerp));
                    if (_timer <= 0f)
                    {
                        SetVisible(false);
                        _state = State.Hidden;
                        _timer = hiddenTime;
                    }
                    break;

                case State.Hidden:
                    _timer -= Time.deltaTime;
                    if (_timer <= 0f)
                    {
                        // The colour is reset before reappearing because the last Warning frame
                        // left a partly blended tint in each renderer's block.
                        SetColor(_baseColor);
                        SetVisible(true);
                        _state = State.Solid;
                    }
                    break;
            }
        }

        private void SetVisible(bool visible)
        {
            foreach (var r in _renderers) r.enabled = visible;
            foreach (var c in _colliders) c.enabled = visible;
        }

        private void SetColor(Color color)
        {
            foreach (var r in _renderers)
            {
                // Each renderer's existing block is fetched first so its other overrides survive;
                // only _BaseColor is replaced.
                r.GetPropertyBlock(_block);
                _block.SetColor(BaseColorId, color);
                r.SetPropertyBlock(_block);
            }
        }
    }
}
