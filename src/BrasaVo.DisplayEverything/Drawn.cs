using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrasaVo.DisplayEverything
{
    /// <summary>
    /// What it takes to put something up, measured off the thing itself rather than written down per item:
    /// each thing is photographed alone with an orthographic camera, and what the pictures cover is what it
    /// asks for.
    /// </summary>
    internal static class Drawn
    {
        /// <summary>
        /// Side in pixels of the square pictures for reach and faces. One pixel spans 2 * half /
        /// Size world units, about 0.0104 for a half of 1.
        /// </summary>
        const int Size = 192;
        /// <summary>
        /// Side in pixels of the pictures taken while searching for the lowest height, where only
        /// whether anything shows matters.
        /// </summary>
        const int Small = 64;

        /// <summary>The orthographic camera every measurement of an item goes through, reused between them.</summary>
        static Camera _camera;

        /// <summary>
        /// Each film is made once and then reused for every picture of its size.
        /// </summary>
        static Film _big;
        static Film _small;

        /// <summary>The highest layer above the builtin ones that has no name, which is where a thing is put to be photographed alone.</summary>
        static int Layer
        {
            get
            {
                // Searched only once. If no layer is free, the 0 is kept and CanMeasure stays
                // false without searching again.
                if (_layer < 0)
                {
                    _layer = 0;
                    // Layers 0 to 7 are Unity's builtin ones, so only 8 to 31 are tried, highest
                    // first.
                    for (var bit = 31; bit >= 8; bit--)
                    {
                        if (string.IsNullOrEmpty(LayerMask.LayerToName(bit)))
                        {
                            _layer = bit;
                            break;
                        }
                    }
                }
                return _layer;
            }
        }

        /// <summary>Whether there is a device to render with and a free layer to render on.</summary>
        public static bool CanMeasure => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null && Layer > 0;

        /// <summary>What the thing came back reaching, in world units, each way along its own part of itself.</summary>
        public struct Reach
        {
            /// <summary>
            /// Each of these is a (min, max) pair along its direction, not a length.
            /// </summary>
            public Vector2 Out;
            public Vector2 Up;
            public Vector2 Across;

            /// <summary>
            /// Scales both ends about the pivot, which fits only a uniform scale.
            /// </summary>
            public Reach Scaled(float factor) => new Reach { Out = Out * factor, Up = Up * factor, Across = Across * factor };

            /// <summary>The largest of the three extents.</summary>
            public float Biggest =>
                Mathf.Max(Out.y - Out.x, Mathf.Max(Up.y - Up.x, Across.y - Across.x));
        }

        /// <summary>
        /// Reaches are stored as at scale 1, so one measurement serves the same key at any scale.
        /// Reaching 1.0 at scale 2 is kept as 0.5 and comes back as 1.5 at scale 3.
        /// </summary>
        static readonly Dictionary<string, Reach> Known = new();

        /// <summary>Whether a reach has already been measured under this key.</summary>
        public static bool Knows(string key) => key != null && Known.ContainsKey(key);

        /// <summary>How far a thing reaches in each of three directions, measured from what it draws.</summary>
        /// <remarks>
        /// Each extent comes back along its own direction, relative to the thing's position. A thing with
        /// nothing drawn of it at all is not measured.
        /// </remarks>
        public static bool Measure(string key, GameObject thing, Vector3 outward, Vector3 up, Vector3 across, out Reach reach)
        {
            // Only the x scale is read, so the thing is treated as uniformly scaled. At zero scale
            // the cache is neither read nor written.
            var scale = Mathf.Abs(thing.transform.lossyScale.x);
            // A cached answer is returned before CanMeasure is checked, so it works even without a
            // graphics device.
            if (key != null && scale > 0f && Known.TryGetValue(key, out reach))
            {
                reach = reach.Scaled(scale);
                return true;
            }

            reach = default;
            if (!CanMeasure) return false;

            var parts = new List<Renderer>();
            // Grown from its first member rather than from default(Bounds), which would take in the origin.
            var bounds = default(Bounds);

            foreach (var r in thing.GetComponentsInChildren<Renderer>())
            {
                // Disabled renderers draw nothing, and particle effects are switched off for the
                // pictures, so neither belongs in the bounds.
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (parts.Count == 0) bounds = r.bounds;
                else bounds.Encapsulate(r.bounds);
                parts.Add(r);
            }
            if (parts.Count == 0) return false;

            var pivot = thing.transform.position;
            var outs = new Span();
            var ups = new Span();
            var acrosses = new Span();

            // Half-width of each picture: the radius of the sphere around the bounds plus 5%, so
            // the whole thing fits from any direction. Extents (1,1,1) give 1.732 * 1.05 ≈ 1.819.
            // The 0.05 floor keeps a tiny thing from giving a zero-size camera.
            var half = Mathf.Max(bounds.extents.magnitude * 1.05f, 0.05f);
            using (Alone(thing, parts))
            {
                // Each point lies on the plane through the bounds centre, so a view yields only
                // the two directions across its picture, never depth. The side views give out and
                // up, the front and back give across and up, and the view from above gives across
                // and out.
                Photograph(bounds.center, across, up, half, p => { outs.Add(Vector3.Dot(p - pivot, outward)); ups.Add(Vector3.Dot(p - pivot, up)); });
                Photograph(bounds.center, -across, up, half, p => { outs.Add(Vector3.Dot(p - pivot, outward)); ups.Add(Vector3.Dot(p - pivot, up)); });
                Photograph(bounds.center, -outward, up, half, p => { acrosses.Add(Vector3.Dot(p - pivot, across)); ups.Add(Vector3.Dot(p - pivot, up)); });
                Photograph(bounds.center, outward, up, half, p => { acrosses.Add(Vector3.Dot(p - pivot, across)); ups.Add(Vector3.Dot(p - pivot, up)); });
                Photograph(bounds.center, -up, outward, half, p => { acrosses.Add(Vector3.Dot(p - pivot, across)); outs.Add(Vector3.Dot(p - pivot, outward)); });
            }
            // A flat part seen edge-on draws next to nothing, so its thickness is taken from its bounds along
            // the direction it faces.
            foreach (var r in parts)
            {
                var facing = Facing(r);
                if (facing == Vector3.zero) continue;                                // not flat
                // A flat part within about 25 degrees (cos 0.9) of an axis adds its whole box
                // along that axis. One facing between axes adds nothing.
                if (Mathf.Abs(Vector3.Dot(facing, outward)) > 0.9f) Both(outs, r.bounds, pivot, outward);
                else if (Mathf.Abs(Vector3.Dot(facing, up)) > 0.9f) Both(ups, r.bounds, pivot, up);
                else if (Mathf.Abs(Vector3.Dot(facing, across)) > 0.9f) Both(acrosses, r.bounds, pivot, across);
            }

            // Ups can stay empty when only the view from above or flat parts saw anything. The
            // overall bounds then stand in for the height.
            if (!ups.Any) Both(ups, bounds, pivot, up);

            // Nothing drawn means no reach. This result is not cached, so the next call measures
            // again.
            if (!outs.Any || !acrosses.Any) return false;

            // Half a pixel's worth either way, so the answer covers the pixels it was read from.
            var margin = new Vector2(-half / Size, half / Size);
            reach = new Reach { Out = outs.Range + margin, Up = ups.Range + margin, Across = acrosses.Range + margin };

            // Stored divided by the scale, as Known expects.
            if (key != null && scale > 0f) Known[key] = reach.Scaled(1f / scale);
            return true;
        }

        static readonly Dictionary<string, Vector3> KnownFaces = new();

        /// <summary>
        /// The silhouette areas of a thing in its own frame — how much of it there is to see looking along
        /// each of its local axes.
        /// </summary>
        /// <remarks>
        /// Counted rather than bounded: each axis is looked along both ways and the larger count of drawn
        /// pixels is kept.
        /// </remarks>
        public static bool Faces(string key, GameObject thing, Quaternion frame, out Vector3 areas)
        {
            var scale = Mathf.Abs(thing.transform.lossyScale.x);
            // Areas are kept as at scale 1 and returned as they are. Callers get unit-scale areas
            // whatever the thing's scale.
            if (key != null && scale > 0f && KnownFaces.TryGetValue(key, out areas)) return true;

            areas = default;
            // A zero scale would divide by zero below.
            if (!CanMeasure || scale <= 0f) return false;

            var parts = new List<Renderer>();
            var bounds = default(Bounds);
            foreach (var r in thing.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (parts.Count == 0) bounds = r.bounds;
                else bounds.Encapsulate(r.bounds);
                parts.Add(r);
            }
            if (parts.Count == 0) return false;

            var half = Mathf.Max(bounds.extents.magnitude * 1.05f, 0.05f);
            // World length of one pixel's side: half 1 gives 2/192 ≈ 0.0104.
            var each = 2f * half / Size;

            Quaternion axes = thing.transform.rotation * frame;
            var lines = new[] { axes * Vector3.right, axes * Vector3.up, axes * Vector3.forward };
            // Looking along local up, local up cannot serve as the picture's up, so local forward
            // is used there.
            var ups = new[] { axes * Vector3.up, axes * Vector3.forward, axes * Vector3.up };
            var drawn = new int[3];

            // The using covers the whole loop, so the thing is handed back only after all six
            // pictures.
            using (Alone(thing, parts))
                for (var axis = 0; axis < 3; axis++)
                    foreach (var sign in new[] { 1, -1 })
                        drawn[axis] = Mathf.Max(drawn[axis], Outline(bounds.center, lines[axis] * sign, ups[axis], half));

            // Pixel area over scale squared gives areas as at scale 1. Example: 1000 pixels with
            // half 1 and scale 2 give 1000 * 0.0001085 / 4 ≈ 0.027.
            var area = each * each / (scale * scale);
            areas = new Vector3(drawn[0] * area, drawn[1] * area, drawn[2] * area);
            if (key != null) KnownFaces[key] = areas;
            return true;
        }

        static readonly Dictionary<string, float> KnownRest = new();

        /// <summary>The lowest height at which anything of the thing is drawn over the footprint of <paramref name="top"/>.</summary>
        /// <remarks>
        /// A camera looks up from below the thing through the footprint, and the far clip plane is narrowed
        /// until nothing of the thing is drawn any more.
        /// </remarks>
        public static bool LowestOver(string key, GameObject thing, Renderer top, Vector3 outward, out float lowest)
        {
            lowest = 0f;
            var scale = Mathf.Abs(thing.transform.lossyScale.x);
            var position = thing.transform.position;
            // Heights are not rescaled, so the scale rounded to thousandths joins the key. Scale
            // 1.25 under key "a" gives "a|1250".
            var k = key != null && scale > 0f ? $"{key}|{Mathf.RoundToInt(scale * 1000f)}" : null;

            if (k != null && KnownRest.TryGetValue(k, out var known))
            {
                // NaN records that nothing was drawn over the footprint, so that outcome is cached
                // too.
                if (float.IsNaN(known)) return false;
                // Stored relative to the thing's own height, so moving the thing up or down reuses
                // it.
                lowest = position.y + known;
                return true;
            }

            // Failing here, before any picture is taken, is not cached.
            if (!CanMeasure || !Footprint(top, outward, out var mid, out var halfOut, out var halfAcross)) return false;

            var parts = new List<Renderer>();
            var bottom = float.MaxValue;
            var peak = float.MinValue;
            foreach (var r in thing.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                parts.Add(r);
                bottom = Mathf.Min(bottom, r.bounds.min.y);
                peak = Mathf.Max(peak, r.bounds.max.y);
            }
            if (parts.Count == 0) return false;

            var shown = false;
            using (Alone(thing, parts))
            {
                var cam = CameraFor();
                // Half a unit under the lowest bounds, so the whole thing is in front of the
                // camera.
                var below = bottom - 0.5f;

                bool Shows(float frameTop)
                {
                    // Looking straight up, the far plane cuts off everything above frameTop. The
                    // 0.02 floor keeps it beyond the 0.01 near plane.
                    cam.farClipPlane = Mathf.Max(frameTop - below, 0.02f);
                    Shoot(Films(ref _small, Small), out var black, out var white);
                    for (var i = 0; i < black.Length; i++) if (IsDrawn(black[i], white[i])) return true;
                    return false;
                }

                // The orthographic size is the half-height, which runs along outward here. The
                // aspect widens the picture to cover halfAcross.
                cam.orthographicSize = halfOut;
                cam.aspect = halfAcross / halfOut;
                cam.nearClipPlane = 0.01f;
                cam.transform.position = new Vector3(mid.x, below, mid.z);
                // Looks straight up with outward at the top of the picture, lining the picture up
                // with the footprint.
                cam.transform.rotation = Quaternion.LookRotation(Vector3.up, outward);

                // Nothing shown with the whole height in range means no part of the thing is over
                // the footprint.
                shown = Shows(peak + 0.001f);
                if (shown)
                {
                    var lo = bottom - 0.001f;
                    var hi = peak + 0.001f;
                    // Something shows with hi as the top and nothing with lo. Halving to within
                    // 0.002 takes about log2(span / 0.002) rounds of two renders each; a 1 m span
                    // takes 9.
                    while (hi - lo > 0.002f)
                    {
                        var m = (lo + hi) / 2f;
                        if (Shows(m)) hi = m; else lo = m;
                    }
                    // hi rather than the midpoint, so the answer never falls below the first drawn
                    // height.
                    lowest = hi;
                }
            }

            if (k != null) KnownRest[k] = shown ? lowest - position.y : float.NaN;
            return shown;
        }

        /// <summary>
        /// Where a renderer sits on the ground: the midpoint of its corners along <paramref name="outward"/>
        /// and across it, and how far they go each way.
        /// </summary>
        static bool Footprint(Renderer r, Vector3 outward, out Vector3 mid, out float halfOut, out float halfAcross)
        {
            mid = default;
            halfOut = halfAcross = 0f;
            // Across is horizontal and at right angles to outward. Only x and z of mid are used
            // for the camera.
            var across = Vector3.Cross(Vector3.up, outward).normalized;
            var outs = new Span();
            var acrosses = new Span();
            foreach (var c in Corners(r))
            {
                outs.Add(Vector3.Dot(c, outward));
                acrosses.Add(Vector3.Dot(c, across));
            }
            if (!outs.Any) return false;
            mid = outward * ((outs.Range.x + outs.Range.y) / 2f) + across * ((acrosses.Range.x + acrosses.Range.y) / 2f);

            // The 0.005 floor keeps a zero-width footprint from giving a zero camera size or an
            // infinite aspect.
            halfOut = Mathf.Max((outs.Range.y - outs.Range.x) / 2f, 0.005f);
            halfAcross = Mathf.Max((acrosses.Range.y - acrosses.Range.x) / 2f, 0.005f);
            return true;
        }

        /// <summary>
        /// How many pixels of the silhouette are drawn seen along a direction, counting each row from its
        /// first drawn pixel to its last.
        /// </summary>
        static int Outline(Vector3 centre, Vector3 look, Vector3 up, float half)
        {
            Aim(centre, look, up, half);
            Shoot(Films(ref _big, Size), out var black, out var white);

            var widest = 0;
            for (var row = 0; row < Size; row++)
            {
                var first = -1;
                var last = -1;
                for (var col = 0; col < Size; col++)
                    if (IsDrawn(black[row * Size + col], white[row * Size + col]))
                    {
                        if (first < 0) first = col;
                        last = col;
                    }
                // Gaps inside a row are counted, so this is the outline's area, not the drawn
                // pixels'.
                if (first >= 0) widest += last - first + 1;
            }
            return widest;
        }

        /// <summary>An orthographic camera looking along <paramref name="look"/> with <paramref name="up"/> up, <paramref name="half"/> each way from <paramref name="centre"/>.</summary>
        static void Aim(Vector3 centre, Vector3 look, Vector3 up, float half)
        {
            var cam = CameraFor();
            cam.orthographicSize = half;
            cam.aspect = 1f;
            cam.nearClipPlane = 0.01f;
            // The camera sits half + 1 behind the centre and the far plane lies half + 1 beyond
            // it, so everything within half of the centre lies between the clip planes.
            cam.farClipPlane = half * 2f + 2f;
            cam.transform.position = centre - look * (half + 1f);
            cam.transform.rotation = Quaternion.LookRotation(look, up);
        }

        /// <summary>
        /// Hands every drawn pixel seen looking along <paramref name="look"/> to <paramref name="drawn"/> as
        /// the world point at the middle of that pixel on the camera's plane.
        /// </summary>
        static void Photograph(Vector3 centre, Vector3 look, Vector3 up, float half, System.Action<Vector3> drawn)
        {
            var cam = CameraFor();
            Aim(centre, look, up, half);
            Shoot(Films(ref _big, Size), out var black, out var white);

            var right = cam.transform.right;
            var upward = cam.transform.up;
            for (var row = 0; row < Size; row++)
                for (var col = 0; col < Size; col++)
                    if (IsDrawn(black[row * Size + col], white[row * Size + col]))
                    {
                        // Pixel centres, with row 0 at the bottom of the picture. Col 0 at half 1
                        // gives -0.9948.
                        var across = ((col + 0.5f) / Size * 2f - 1f) * half;
                        var high = ((row + 0.5f) / Size * 2f - 1f) * half;
                        drawn(centre + right * across + upward * high);
                    }
        }

        /// <summary>
        /// The eight bounding corners of a renderer in world space: of its mesh's own bounds where it has a
        /// mesh, of the renderer's bounds where it does not.
        /// </summary>
        internal static IEnumerable<Vector3> Corners(Renderer r)
        {
            // For a rotated part, the mesh's own bounds carried through its transform give a
            // tighter box than the world-aligned renderer bounds.
            var mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null)
            {
                var b = r.bounds;
                for (var i = 0; i < 8; i++) yield return b.center + Vector3.Scale(b.extents, Sign(i));
                yield break;
            }
            var m = mesh.bounds;
            for (var i = 0; i < 8; i++) yield return r.transform.TransformPoint(m.center + Vector3.Scale(m.extents, Sign(i)));
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick -1 or +1 on x, y and z, so 0 to 7 give every corner; 5 gives
        /// (1, -1, 1).
        /// </summary>
        static Vector3 Sign(int i) => new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

        /// <summary>Adds both ends of a box along a direction, relative to the pivot.</summary>
        static void Both(Span span, Bounds b, Vector3 pivot, Vector3 way)
        {
            // The box is world-aligned, so its half-width along a direction is the sum of |d|
            // times extents. Direction (0.6, 0.8, 0) on extents (1,1,1) gives 1.4.
            span.Add(Vector3.Dot(b.center - pivot, way) - HalfAlong(b, way));
            span.Add(Vector3.Dot(b.center - pivot, way) + HalfAlong(b, way));
        }

        /// <summary>The direction a flat mesh faces in world space, or zero where it is not flat.</summary>
        static Vector3 Facing(Renderer r)
        {
            var mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return Vector3.zero;

            var size = Vector3.Scale(mesh.bounds.size, r.transform.lossyScale);
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            var longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // The thinnest local axis is the candidate facing, with ties going to x, then y.
            var thin = size.x <= size.y && size.x <= size.z ? Vector3.right : size.y <= size.z ? Vector3.up : Vector3.forward;
            var thickness = Vector3.Dot(size, thin);
            // Flat means thinner than 2% of the longest side, so 1 × 1 × 0.01 is flat. The negated
            // comparisons also turn away NaN sizes.
            if (!(longest > 0f) || !(thickness < longest * 0.02f)) return Vector3.zero;
            return r.transform.TransformDirection(thin).normalized;
        }

        /// <summary>How far a box reaches from its centre along a direction.</summary>
        static float HalfAlong(Bounds b, Vector3 d) =>
            Mathf.Abs(d.x) * b.extents.x + Mathf.Abs(d.y) * b.extents.y + Mathf.Abs(d.z) * b.extents.z;

        /// <summary>A pixel counts as drawn where it is not the background in either picture.</summary>
        static bool IsDrawn(Color32 onBlack, Color32 onWhite) =>
            onBlack.r + onBlack.g + onBlack.b > 24 || onWhite.r + onWhite.g + onWhite.b < 741;

        static int _layer = -1;

        /// <summary>
        /// Puts the thing's drawn parts on a layer of their own for the camera and switches its effects off,
        /// and hands it back exactly as it was when disposed.
        /// </summary>
        static System.IDisposable Alone(GameObject thing, List<Renderer> parts)
        {
            var effects = new List<Renderer>();
            foreach (var r in thing.GetComponentsInChildren<Renderer>())
                if (r is ParticleSystemRenderer && r.enabled)
                {
                    // Only effects that were on are listed, so only those are switched back on.
                    effects.Add(r);
                    r.enabled = false;             // the effect itself, switched off at the renderer
                }
            var layers = new List<(GameObject Thing, int Was)>();
            foreach (var r in parts)
            {
                layers.Add((r.gameObject, r.gameObject.layer));
                r.gameObject.layer = Layer;
            }
            // Nothing but this thing is seen, so the camera's clear colour is what every picture is measured
            // against: the black and white pictures differing at a pixel is what counts as drawn.
            CameraFor().cullingMask = 1 << Layer;
            return new Undo(() =>
            {
                // Anything destroyed while alone is skipped.
                foreach (var (t, was) in layers) if (t != null) t.layer = was;
                foreach (var r in effects) if (r != null) r.enabled = true;
            });
        }

        sealed class Undo : System.IDisposable
        {
            System.Action _undo;
            public Undo(System.Action undo) => _undo = undo;
            /// <summary>
            /// Clears the action, so a second Dispose does nothing.
            /// </summary>
            public void Dispose() { _undo?.Invoke(); _undo = null; }
        }

        sealed class Span
        {
            /// <summary>
            /// Starts with min above max, so Any is false until the first Add and Range means
            /// nothing before it.
            /// </summary>
            float _min = float.MaxValue;
            float _max = float.MinValue;

            public void Add(float v)
            {
                if (v < _min) _min = v;
                if (v > _max) _max = v;
            }

            public bool Any => _min <= _max;

            public Vector2 Range => new(_min, _max);
        }

        sealed class Film
        {
            public RenderTexture Target;
            public Texture2D Black;
            public Texture2D White;
            public int Size;
        }

        static Camera CameraFor()
        {
            if (_camera == null)
            {
                var go = new GameObject("BrasaVo_DisplayEverything_Measure");
                Object.DontDestroyOnLoad(go);
                // Hidden, never saved and kept across scene loads. The null check above makes a
                // new one if it is destroyed anyway.
                go.hideFlags = HideFlags.HideAndDontSave;
                _camera = go.AddComponent<Camera>();
                // Disabled so it renders only on the explicit Render calls.
                _camera.enabled = false;
                _camera.orthographic = true;
                _camera.clearFlags = CameraClearFlags.SolidColor;
                // With HDR and MSAA off, pixels read back as plain 8-bit colours.
                _camera.allowHDR = false;
                _camera.allowMSAA = false;
            }
            return _camera;
        }

        static Film Films(ref Film film, int size)
        {
            // The size is used only here, so each slot must always be asked for at one size: _big
            // with Size, _small with Small.
            if (film == null)
            {
                film = new Film
                {
                    Size = size,
                    Target = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32),
                    Black = new Texture2D(size, size, TextureFormat.RGBA32, false),
                    White = new Texture2D(size, size, TextureFormat.RGBA32, false),
                };
            }
            return film;
        }

        /// <summary>Renders the current view against black and then against white and hands back both sets of pixels.</summary>
        static void Shoot(Film film, out NativeArray<Color32> black, out NativeArray<Color32> white)
        {
            var cam = CameraFor();
            cam.targetTexture = film.Target;
            var previous = RenderTexture.active;
            // ReadPixels reads from the active render texture, so the target is made active and
            // the previous one restored after.
            RenderTexture.active = film.Target;

            cam.backgroundColor = Color.black;
            cam.Render();
            film.Black.ReadPixels(new Rect(0, 0, film.Size, film.Size), 0, 0, false);

            cam.backgroundColor = Color.white;
            cam.Render();
            film.White.ReadPixels(new Rect(0, 0, film.Size, film.Size), 0, 0, false);

            RenderTexture.active = previous;
            cam.targetTexture = null;

            // These arrays are the textures' own pixel memory, so the next Shoot on the same film
            // overwrites them. Each caller finishes reading before taking another picture.
            black = film.Black.GetPixelData<Color32>(0);
            white = film.White.GetPixelData<Color32>(0);
        }
    }
}
