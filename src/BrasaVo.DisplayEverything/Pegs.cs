using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.DisplayEverything
{
    // Pegs are the stand's own renderers that stick out as far as the attach point. The
    // largest renderer is the stand's body and never counts as a peg. The displayed model
    // sits under the attach point and is never touched here.
    internal static class Pegs
    {
        /// Show or hide the stand's pegs. Never the displayed model.
        public static void Set(ItemStand stand, bool drawn)
        {
            var hook = stand.GetAttach(null);
            if (hook == null) return;

            foreach (var r in Of(stand.transform, hook, OutOf(stand, hook)))
            {
                if (r.enabled != drawn) r.enabled = drawn;
            }
        }

        /// Which way the pegs stick out: world up when the stand is flat, otherwise
        /// out of the stand towards the attach point.
        public static Vector3 OutOf(ItemStand stand, Transform hook)
        {
            return Stands.IsFlat(stand)
                ? Vector3.up
                : DisplayModels.OutOfStand(stand.transform, hook, null);
        }

        public static List<Renderer> Of(Transform stand, Transform hook, Vector3 outward)
        {
            float hookOut = Vector3.Dot(hook.position, outward);
            var all = new List<(Renderer r, float max, float vol)>();

            foreach (var r in stand.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (DisplayModels.UnderAttach(r.transform, stand)) continue; // our own model

                var mesh = r is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;

                // Furthest point out, over the corners of the mesh's bounding box.
                var b = mesh.bounds;
                // Start below any dot product so the first corner always sets the maximum.
                float sticks = float.MinValue;
                var lo = Vector3.positiveInfinity;
                var hi = Vector3.negativeInfinity;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 gives the corner (+1,
                // -1, +1).
                for (int i = 0; i < 8; i++)
                {
                    var p = r.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3(
                            (i & 1) == 0 ? -1 : 1,
                            (i & 2) == 0 ? -1 : 1,
                            (i & 4) == 0 ? -1 : 1)));
                    sticks = Mathf.Max(sticks, Vector3.Dot(p, outward));
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }

                var size = hi - lo;
                // This is the volume of the world-axis box around the eight corners, so a rotated
                // part can measure larger than its mesh.
                all.Add((r, sticks, size.x * size.y * size.z));
            }

            // A peg reaches out as far as the hook and is smaller than the biggest part.
            float biggest = all.Count > 0 ? all.Max(p => p.vol) : 0;
            // The 0.02 slack lets parts ending just short of the hook still count. Strict < drops
            // every part tied for biggest, so a stand with one renderer has no pegs.
            return all
                .Where(p => p.max >= hookOut - 0.02f && p.vol < biggest)
                .Select(p => p.r)
                .ToList();
        }

    }
}
