using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.DisplayEverything
{
    // Stretches a pedestal's top part upward, and puts it back as it was.
    internal static class Pedestals
    {
        /// <summary>
        /// Per stand instance ID: each stretched part's local scale and position from before its
        /// first stretch.
        /// </summary>
        static readonly Dictionary<int, List<(Transform t, Vector3 scale, Vector3 pos)>> Raised = new();

        /// Stretch the pedestal's top UPWARD by `by`. The bottom stays where the game
        /// put it; the top rises.
        public static void Raise(Transform stand, Renderer top, float by)
        {
            var scaled = top.transform;
            var box = top.bounds;
            // A flat top would make the factor below divide by zero.
            if (box.size.y <= 0) return;

            // Scales the local axis nearest world up; under 0.99, about 8 degrees of tilt, nothing
            // changes.
            int upAxis = 0;
            float mostAligned = -1f;
            Vector3[] localAxes = { scaled.right, scaled.up, scaled.forward };
            for (int i = 0; i < localAxes.Length; i++)
            {
                float aligned = Mathf.Abs(Vector3.Dot(localAxes[i], Vector3.up));
                if (aligned > mostAligned) { mostAligned = aligned; upAxis = i; }
            }
            if (mostAligned < 0.99f) return; // leaning or canted. Never guess.

            // A 0.2 top raised by 0.3: (0.2 + 0.3) / 0.2 = 2.5.
            float factor = (box.size.y + by) / box.size.y;
            int key = stand.GetInstanceID();
            // Gone stands, those whose parts are all destroyed, are swept only when a new stand is
            // first raised.
            if (!Raised.TryGetValue(key, out var restore))
            {
                // Forget the stands that have gone.
                foreach (var gone in Raised
                             .Where(e => e.Value.TrueForAll(x => x.t == null))
                             .Select(e => e.Key)
                             .ToList()) Raised.Remove(gone);
                Raised[key] = restore = new();
            }

            foreach (var r in stand.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name != top.name ||
                    r.transform.parent == null || scaled.parent == null ||
                    r.transform.parent.name != scaled.parent.name) continue;
                var part = r.transform;
                // Recorded once, so PutBack returns to the original size even after several
                // Raises.
                if (!restore.Exists(x => x.t == part)) restore.Add((part, part.localScale, part.localPosition));
                var s = part.localScale;
                s[upAxis] *= factor;
                part.localScale = s;
            }

            // Scaling about the pivot moves the bottom; shift the parts so the bottom
            // lines up with where it was.
            float gap = top.bounds.min.y - box.min.y;
            if (Mathf.Abs(gap) > 0.00001f)
                foreach (var (t, _, _) in restore) if (t != null) t.position -= Vector3.up * gap;
        }

        public static void PutBack(Transform stand)
        {
            if (!Raised.TryGetValue(stand.GetInstanceID(), out var restore)) return;
            foreach (var (t, scale, pos) in restore)
            {
                if (t == null) continue;
                t.localScale = scale;
                t.localPosition = pos;
            }
            Raised.Remove(stand.GetInstanceID());
        }
    }
}
