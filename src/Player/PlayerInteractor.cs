using UnityEngine;
using Torvono.Core;
using Torvono.Story;

namespace Torvono.Player
{
    /// <summary>
    /// Finds the thing the player can use right now - the nearest interactable within its own
    /// radius that is available - for the HUD's "[F]" prompt, and uses it when interact is pressed.
    /// </summary>
    public class PlayerInteractor : MonoBehaviour
    {
        /// <summary>The nearest usable interactable in range, or null.</summary>
        public Interactable Current { get; private set; }

        void Update()
        {
            Current = null;
            float best = float.MaxValue;
            foreach (var item in Interactable.All)
            {
                float d = Vector3.Distance(transform.position, item.transform.position);
                if (d <= item.radius && d < best && item.CanInteract)
                {
                    best = d;
                    Current = item;
                }
            }

            if (Current != null && TorvonoInput.InteractPressed)
                Current.Interact(gameObject);
        }
    }
}
