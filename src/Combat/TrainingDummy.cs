/*
 * Has no behaviour of its own. It only caches the Health that RequireComponent puts on the same
 * object.
 */
using UnityEngine;

namespace Torvono.Combat
{
    /// <summary>
    /// Something to hit.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public class TrainingDummy : MonoBehaviour
    {
        public Health Health { get; private set; }

        void Awake()
        {
            Health = GetComponent<Health>();
        }
    }
}
