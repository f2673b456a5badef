using UnityEngine;

namespace Torvono.Game
{
    /// <summary>Asks the engine to refresh its ambient environment lighting
    /// when the scene starts.</summary>
    public class EnvironmentRefresh : MonoBehaviour
    {
        /// <summary>
        /// Runs once, when this component starts in the scene.
        /// </summary>
        private void Start() => DynamicGI.UpdateEnvironment();
    }
}
