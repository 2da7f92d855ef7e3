/*
 * Registers the assigned NavMesh data with the navigation system while this component is enabled,
 * and removes that registration when it is disabled.
 */
using UnityEngine;
using UnityEngine.AI;

namespace ZenteTro
{
    [DefaultExecutionOrder(-9500)]
    public sealed class CourtyardDogNavigation : MonoBehaviour
    {
        public NavMeshData data;
        private NavMeshDataInstance instance;

        private void OnEnable()
        {
            if (data != null) instance = NavMesh.AddNavMeshData(data);
        }

        private void OnDisable()
        {
            if (instance.valid) instance.Remove();
        }
    }
}
