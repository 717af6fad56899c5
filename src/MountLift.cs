using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    // How far a host piece's geometry bulges out past the hit point along the placement
    // normal, capped per piece kind. The amount is stored on the placed rail piece
    // under drarovio_lift.
    internal static class MountLift
    {
        internal const string Key = "drarovio_lift";
        internal const float MinBulge = 0.01f;

        /// <summary>
        /// Read by the SetCreator postfix. A value of zero or less stores nothing.
        /// </summary>
        internal static float Current;

        // Conveyor pieces are capped at 2 cm, everything else at 3 cm.
        internal static float Cap(string pieceName)
        {
            return pieceName.StartsWith(Conveyor.PieceName) ? 0.02f : 0.03f;
        }

        // Amount the host's geometry sticks out along the normal beyond the hit point,
        // taken from the mesh bounds of every enabled renderer under the host piece.
        internal static float Compute(string pieceName, RaycastHit hit, Vector3 normal)
        {
            if (hit.collider == null)
            {
                return 0f;
            }
            Piece host = hit.collider.GetComponentInParent<Piece>();
            if (host == null)
            {
                return 0f;
            }

            // Hosts from this mod get no lift.
            if (host.gameObject.name.StartsWith("DRAROVIO_"))
            {
                return 0f;
            }

            // Projection of the hit point on the normal. far starts here, so the bulge is never
            // negative.
            float onHost = Vector3.Dot(hit.point, normal);
            float far = onHost;
            foreach (MeshFilter filter in host.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || renderer == null || !renderer.enabled)
                {
                    continue;
                }
                Bounds box = mesh.bounds;
                Matrix4x4 map = filter.transform.localToWorldMatrix;
                // The eight corners of the local mesh bounds, taken to world space. Box corners
                // can reach past the real surface, so the bulge can come out larger than the
                // geometry.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = box.center + new Vector3(
                        (i & 1) == 0 ? -box.extents.x : box.extents.x,
                        (i & 2) == 0 ? -box.extents.y : box.extents.y,
                        (i & 4) == 0 ? -box.extents.z : box.extents.z);
                    far = Mathf.Max(far, Vector3.Dot(map.MultiplyPoint3x4(corner), normal));
                }
            }

            float bulge = far - onHost;
            // A bulge under 1 cm counts as none. Otherwise it is capped: for example, 0.05 on a
            // conveyor gives 0.02.
            return bulge >= MinBulge ? Mathf.Min(bulge, Cap(pieceName)) : 0f;
        }
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class MountLiftStorePatch
    {
        // Once the creator is set, a rail piece this client owns records the current lift.
        private static void Postfix(Piece __instance)
        {
            string name = __instance.name;
            // A zero or negative lift is never written, so the piece keeps no key at all.
            if (MountLift.Current <= 0f
                || !(name.StartsWith(Conveyor.PieceName) || Conveyor.IsJunction(name)))
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner writes the ZDO value.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(MountLift.Key, MountLift.Current);
            }
        }
    }

}
