/*
 * Records a respawn point on any entering object that has a ThirdPersonController, together with
 * that controller's current rotation. On the first such entry only, it tints the flag through a
 * property block and shows a HUD message.
 */
using Torvono.Game;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Puzzles
{
    [RequireComponent(typeof(Collider))]
    public class Checkpoint : MonoBehaviour
    {
        public Renderer flag;
        public Transform spawnPoint;
        public Color activeColor = new Color(0.25f, 0.95f, 0.75f);

        private bool _active;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private void OnTriggerEnter(Collider other)
        {
            var controller = other.GetComponent<ThirdPersonController>();
            if (controller == null) return;

            // Without a spawnPoint, this falls back to one unit above the checkpoint's own
            // position.
            Vector3 spawn = spawnPoint != null ? spawnPoint.position : transform.position + Vector3.up;
            controller.SetCheckpoint(spawn, controller.transform.rotation);

            // The spawn is re-sent on every entry, but the flag tint and message happen only once
            // per checkpoint.
            if (_active) return;
            _active = true;
            if (flag != null)
            {
                var block = new MaterialPropertyBlock();
                flag.GetPropertyBlock(block);
                block.SetColor(BaseColorId, activeColor);
                block.SetColor(EmissionColorId, activeColor * 2f);
                flag.SetPropertyBlock(block);
            }

            PrototypeHUD.Show("Checkpoint saved", 2.5f);
        }
    }
}
