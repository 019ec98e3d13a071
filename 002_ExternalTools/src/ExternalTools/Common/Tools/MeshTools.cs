using UnityEngine;

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Render some methods for getting bounds
    /// This code can be added like Generic Code
    /// </summary>
    public static class MeshTools {
        /// <summary>
        /// GetBounds in world space from Renderer component
        /// </summary>
        /// <param name="parent">The GameObject with renderer in hierarchy</param>
        /// <param name="bounds">Bound found in hierarchy</param>
        /// <param name="includeInactive">True if searching with disable gameObject</param>
        /// <returns>True if bounds can be found else false</returns>
        public static bool GetRendererWorldBounds(GameObject parent, out Bounds bounds,  bool includeInactive = false) {
            Renderer[] meshRenderers;
            meshRenderers = parent.GetComponentsInChildren<Renderer>(includeInactive);

            // No renderer gives a zero-size bounds at the origin and false.
            if (meshRenderers.Length == 0) {
                bounds = new Bounds();
                return false;
            }

            // Seeding from the first renderer keeps the world origin out of the box, which
            // starting from new Bounds() would pull in.
            bounds = meshRenderers[0].bounds;
            for (int i = 1; i < meshRenderers.Length; ++i) {
                bounds.Encapsulate(meshRenderers[i].bounds);
            }
            return true;
        }

        /// <summary>
        /// Return local bound of all meshRenderer
        /// </summary>
        /// <param name="parent">GameObject to fid mesh renderer</param>
        /// <param name="bounds">Dimension of mesh renderer in parent</param>
        /// <param name="includeInactive">Parameter for searching disable gameObject</param>
        /// <returns>If bounds are found</returns>
        /// <seealso cref="GetRendererWorldBounds(GameObject, out Bounds, bool)"/>
        public static bool GetMeshRendererLocalBounds(GameObject parent, out Bounds bounds, bool includeInactive = false) {
            MeshRenderer[] meshRenderers;
            meshRenderers = parent.GetComponentsInChildren<MeshRenderer>(includeInactive);

            if (meshRenderers.Length == 0) {
                bounds = new Bounds();
                return false;
            }

            (Vector3, Quaternion) store = (parent.transform.position, parent.transform.rotation);
            // With the root at the origin and unrotated, the world bounds read as bounds relative
            // to the parent. Scale is not reset, so it still applies.
            parent.transform.position = Vector3.zero;
            parent.transform.rotation = Quaternion.identity;

            bounds = meshRenderers[0].bounds;
            for (int i = 1; i < meshRenderers.Length; ++i) {
                bounds.Encapsulate(meshRenderers[i].bounds);
            }

            // Restores the saved pose so the call leaves the hierarchy where it was.
            parent.transform.position = store.Item1;
            parent.transform.rotation = store.Item2;

            return true;
        }
    }
}
