using UnityEngine;

namespace RalroNix
{
    // Destroys the mesh it holds together with its GameObject.
    internal class ArrowMeshOwner : MonoBehaviour
    {
        internal Mesh Mesh;

        private void OnDestroy()
        {
            if (Mesh != null)
            {
                // A runtime-created Mesh is not destroyed with its GameObject, so it is freed
                // here.
                UnityEngine.Object.Destroy(Mesh);
            }
        }
    }
}
