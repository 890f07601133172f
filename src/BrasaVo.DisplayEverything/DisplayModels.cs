/*
 * Makes one stripped, inactive copy of each item prefab to show on item stands, then turns, scales
 * and places that copy against the stand it sits on. For builds and caches the copy under a hidden
 * holder, Strip cuts it down to meshes and PlainPlants swaps vegetation shaders for Standard ones.
 * Fit picks a pose with Lying (flat stands) or Hang (wall stands), measures the turned copy,
 * shrinks it to the MaxSize share and then moves it onto the stand's top or out in front of its
 * face. FitOnStand limits measured fits per frame and parks the rest in a queue that FitWaiting
 * drains on later calls. Every cache is static and keyed by item name or fit key, and is kept for
 * the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BrasaVo.DisplayEverything
{
    public static class DisplayModels
    {
        // Largest length a drawing may give a placed thing, as a share of the
        // space it sits in.
        public static BrasaVo.Core.Setting<float> MaxSize;

        /// <summary>
        /// Item name to the "attach" holder that For returned. A destroyed holder fails the truth
        /// test in For and is built again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();

        /// <summary>
        /// Remembers HasModel's answer per item name, false as well as true, so each prefab's
        /// renderers are walked only once.
        /// </summary>
        private static readonly Dictionary<string, bool> Visible = new Dictionary<string, bool>();
        /// <summary>
        /// Inactive parent of every copy, kept across scene loads. Copies start under an inactive
        /// root, so their scripts do not wake before Strip removes them.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Name of the child that IsGroundModel ignores and Strip deletes.
        /// </summary>
        private const string HandCopy = "equipoffset";

        // A lying piece is at most this many times deep in its one short side;
        // one that stands taller than that rests on its base instead.
        private const float LieDown = 2.5f;

        /// <summary>
        /// A piece whose thinnest side is under 0.6 of its middle side lies flat in Lying. The same
        /// number is also the size share used when MaxSize is unset.
        /// </summary>
        private const float FlatShare = .6f;

        /// <summary>
        /// In Lying, one face-area axis must be at least 1.75 times the larger of the other two
        /// before it is forced to point up.
        /// </summary>
        private const float FaceShare = 1.75f;

        /// <summary>
        /// Stays null while the horizontal stand prefab cannot be found, so FlatPose tries again on
        /// a later call.
        /// </summary>
        private static Quaternion? _flatPose;

        private static Shader _standard;

        /// <summary>
        /// A game-stood item on a wall keeps y as up only when its height is at least 0.55 of its
        /// longest side.
        /// </summary>
        private const float StandShare = .55f;

        /// <summary>
        /// Hang turns the other side outward when that side's face area is more than 1.1 times that
        /// of the thinner side.
        /// </summary>
        private const float SideShare = 1.1f;

        /// <summary>
        /// Wall stands get three quarters of the size share that flat stands get.
        /// </summary>
        private const float WallShare = .75f;

        /// <summary>
        /// Gap in world units left between the drawing and the surface it rests on or hangs in
        /// front of.
        /// </summary>
        private const float Lift = .003f;

        // At most two whole composite piece are measured a frame. A too higher number will lag the game
        // when many are placed together in some moment; a too low number will take too many frames 
        // to measure items correctly and therefore display them generally incorrect
        // until scaling and orientation is fixed.
        private const int MeasuredPerFrame = 2;
        /// <summary>
        /// Fits counted in the frame stored in _frame. The -1 start makes the first call reset the
        /// count.
        /// </summary>
        private static int _measured;
        private static int _frame = -1;
        /// <summary>
        /// Fit keys already placed once. These skip the per-frame budget in FitOnStand.
        /// </summary>
        private static readonly HashSet<string> Fitted = new HashSet<string>();
        /// <summary>
        /// Each entry holds a stand, its copy, the item name and the renderers disabled while the
        /// entry waits, to be enabled again when it is dequeued.
        /// </summary>
        private static readonly Queue<(ItemStand, GameObject, string, List<Renderer>)> Waiting =
            new Queue<(ItemStand, GameObject, string, List<Renderer>)>();
        /// <summary>
        /// Vegetation material to its Standard replacement, shared by every copy so each source
        /// material is converted only once.
        /// </summary>
        private static readonly Dictionary<Material, Material> Unswayed = new Dictionary<Material, Material>();

        /// <summary>
        /// The prefab's own display mesh: its attach child.
        /// Null when the item has none.
        /// </summary>
        public static GameObject GameAttach(GameObject item)
        {
            // Find looks only at direct children. Unity's bool test on item also rejects a
            // destroyed object.
            return item ? item.transform.Find("attach")?.gameObject : null;
        }

        /// <summary>
        /// Holders made by For, so IsOurs can tell them apart from the game's own attach objects.
        /// </summary>
        private static readonly HashSet<GameObject> Ours = new HashSet<GameObject>();
        /// <summary>
        /// Item names whose copy was built from the prefab's attach child rather than the whole
        /// prefab. Fit passes this to Hang.
        /// </summary>
        private static readonly HashSet<string> GameStood = new HashSet<string>();

        /// <summary>
        /// True when any renderer on the prefab counts as a ground model. The answer is cached by
        /// name, so later changes to the prefab are not seen.
        /// </summary>
        public static bool HasModel(GameObject item)
        {
            if (!item) return false;
            if (Visible.TryGetValue(item.name, out var seen)) return seen;
            var any = false;
            foreach (var r in item.GetComponentsInChildren<Renderer>(true))
                any |= IsGroundModel(r, item.transform);
            Visible[item.name] = any;
            return any;
        }

        /// <summary>
        /// A renderer counts only if it is enabled, is not particles and has a mesh, and every
        /// transform from it up to (not including) root is activeSelf and not the hand copy. A mesh
        /// under an inactive child therefore returns false.
        /// </summary>
        private static bool IsGroundModel(Renderer r, Transform root)
        {
            if (!r.enabled || r is ParticleSystemRenderer) return false;
            var mesh = r is SkinnedMeshRenderer sm ? sm.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return false;
            for (var t = r.transform; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf || t.name == HandCopy) return false;
            return true;
        }

        /// <summary>
        /// Whether the drawing on a stand is ours to take off it.
        /// </summary>
        public static bool IsOurs(GameObject attach) => attach != null && Ours.Contains(attach);

        /// <summary>
        /// Any item that is not a Customization and has a non-null first icon.
        /// </summary>
        public static bool Carried(ItemDrop.ItemData item) =>
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Customization &&
            item.m_shared.m_icons is { Length: > 0 } &&
            item.m_shared.m_icons[0] != null;

        /// <summary>
        /// The copy of the prefab this mod shows. Inactive roots so nothing in
        /// the scene starts it up.
        /// </summary>
        public static GameObject For(GameObject item)
        {
            if (Made.TryGetValue(item.name, out var cached) && cached)
                return cached;
            if (!_holder)
            {
                _holder = new GameObject("BrasaVo_DisplayModels");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            var attach = new GameObject("attach");
            attach.transform.SetParent(_holder.transform, false);

            // The attach child is copied only when one of its renderers passes IsGroundModel
            // against the whole item; otherwise the whole prefab is copied.
            var ground = GameAttach(item);
            var source = ground != null && ground.GetComponentsInChildren<Renderer>(true)
                .Any(r => IsGroundModel(r, item.transform))
                ? ground
                : item;
            // Set only for the Instantiate call so network views on the copy do not initialise.
            // The finally block clears it even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject copy;
            try
            {
                copy = UnityEngine.Object.Instantiate(source, attach.transform, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // Instantiate adds "(Clone)" to the name; the source name is restored here.
            copy.name = source.name;
            copy.transform.localPosition = Vector3.zero;

            // An attach-sourced copy gets the horizontal stand's attach turn times its own local
            // turn. A whole prefab starts unrotated.
            copy.transform.localRotation = source == ground
                ? FlatPose() * ground.transform.localRotation
                : Quaternion.identity;
            if (source == ground) GameStood.Add(item.name);
            // Strip keeps renderers, so PlainPlants still finds every material it needs to swap.
            Strip(copy);
            PlainPlants(copy);
            Made[item.name] = attach;
            Ours.Add(attach);
            return attach;
        }

        /// <summary>
        /// Turn of the "itemstandh" prefab's attach point, taken relative to that stand's root.
        /// Returns identity without caching when the scene or the prefab is not ready.
        /// </summary>
        private static Quaternion FlatPose()
        {
            if (!_flatPose.HasValue)
            {
                var stand = ZNetScene.instance ? ZNetScene.instance.GetPrefab("itemstandh") : null;
                var itemStand = stand ? stand.GetComponentInChildren<ItemStand>(true) : null;
                var attach = itemStand ? itemStand.GetAttach(null) : null;
                if (attach == null) return Quaternion.identity;
                _flatPose = Quaternion.Inverse(stand.transform.rotation) * attach.rotation;
            }
            return _flatPose.Value;
        }

        /// <summary>
        /// A particle renderer is the pickup glint when any material name starts with
        /// "item_particle", ignoring case.
        /// </summary>
        public static bool IsPickupGlint(ParticleSystemRenderer r)
        {
            foreach (var m in r.sharedMaterials)
                if (m != null && m.name.StartsWith("item_particle", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void PlainPlants(GameObject copy)
        {
            // Searches every loaded shader once for Unity's built-in "Standard". The result is
            // kept in _standard.
            if (!_standard)
                _standard = Resources.FindObjectsOfTypeAll<Shader>()
                    .FirstOrDefault(sh => sh != null && sh.name == "Standard");
            if (!_standard)
            {
                Plugin.Log.LogWarning("No Standard shader loaded; plants on stands keep the game's plant shader");
                return;
            }
            foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
            {
                var materials = r.sharedMaterials;
                var changed = false;
                for (var i = 0; i < materials.Length; i++)
                {
                    var m = materials[i];
                    // Only materials whose shader name contains "Vegetation" are replaced; all
                    // others stay.
                    if (m == null || m.shader == null
                        || m.shader.name.IndexOf("Vegetation", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!Unswayed.TryGetValue(m, out var plain))
                    {
                        plain = new Material(_standard) { name = m.name + "_display" };
                        if (m.HasProperty("_MainTex")) plain.mainTexture = m.mainTexture;
                        if (m.HasProperty("_Color")) plain.color = m.color;
                        if (m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null)
                        {
                            plain.SetTexture("_BumpMap", m.GetTexture("_BumpMap"));
                            plain.EnableKeyword("_NORMALMAP");
                        }
                        // Standard shader settings: _Mode 1 is Cutout, alpha test is keyed on,
                        // queue 2450 is AlphaTest, and _Cull 0 draws both faces. The cutoff comes
                        // from the source, or 0.5 if it has none.
                        plain.SetFloat("_Mode", 1f);
                        plain.SetFloat("_Cutoff", m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : .5f);
                        plain.SetFloat("_Glossiness", .1f);
                        plain.EnableKeyword("_ALPHATEST_ON");
                        plain.renderQueue = 2450;
                        plain.SetInt("_Cull", 0);
                        Unswayed[m] = plain;
                    }
                    materials[i] = plain;
                    changed = true;
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                if (changed) r.sharedMaterials = materials;
            }
        }

        // Strips a copy down to its meshes: behaviours, joints, the hand copy
        // and the pickup glint go; meshes, lights and animators stay.
        private static void Strip(GameObject copy)
        {
            // Behaviours go first and joints next, because a Rigidbody cannot be removed while a
            // joint still needs it. The last sweep then takes the bodies.
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null) UnityEngine.Object.DestroyImmediate(b);
            foreach (var j in copy.GetComponentsInChildren<Joint>(true))
                if (j != null) UnityEngine.Object.DestroyImmediate(j);
            // The copy's root is never deleted, even if it bears the hand-copy name.
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                if (t != null && t != copy.transform && t.name == HandCopy)
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
            foreach (var r in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r == null || !IsPickupGlint(r)) continue;
                // The particle system is destroyed before its renderer. The second null check
                // covers a renderer that went with it.
                var ps = r.GetComponent<ParticleSystem>();
                if (ps != null) UnityEngine.Object.DestroyImmediate(ps);
                if (r != null) UnityEngine.Object.DestroyImmediate(r);
            }
            // Final sweep: everything except transforms, mesh filters, renderers, LOD groups,
            // particle systems, lights and animators is destroyed, colliders and bodies included.
            foreach (var c in copy.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform) && !(c is MeshFilter) && !(c is Renderer) && !(c is LODGroup)
                    && !(c is ParticleSystem) && !(c is Light) && !(c is Animator))
                    UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>
        /// Axis indices 0=x, 1=y, 2=z in the measured frame. Up is the axis turned upward, Along is
        /// the axis laid along the stand, and Flat marks a piece lying on its broad face.
        /// </summary>
        internal struct Pose
        {
            public int Up, Along;
            public bool Flat;
        }

        /// <summary>
        /// Example: size (0.1, 0.5, 1.0) gives flat=x, tall=z and turn=y. 0.1 &lt; 0.6*0.5, so it
        /// lies flat with Up=x, and since z (1.0) is longer than y, Along=z. Size (0.2, 1.0, 0.3)
        /// is not flat; y 1.0 &gt; 2.5*0.3, so Up=x and Along=y, and the piece lies on its side.
        /// </summary>
        internal static Pose Lying(Vector3 size, Vector3? faces, bool fish)
        {
            var dims = new[] { size.x, size.y, size.z };
            var flat = 0;
            var tall = 0;
            for (var a = 1; a < 3; a++)
            {
                if (dims[a] < dims[flat]) flat = a;
                if (dims[a] > dims[tall]) tall = a;
            }
            // When all sides are equal, flat and tall are both x; tall moves to the next axis so
            // turn stays a third, distinct axis.
            if (tall == flat) tall = (flat + 1) % 3;
            var turn = 3 - flat - tall;
            var up = flat;
            var liesFlat = fish || dims[flat] < FlatShare * dims[turn];
            // faces holds a per-axis area. The largest turns up when it beats FaceShare times the
            // others, and a fish always takes it.
            if (faces is Vector3 f)
            {
                var areas = new[] { f.x, f.y, f.z };
                var way = 0;
                for (var a = 1; a < 3; a++)
                    if (areas[a] > areas[way]) way = a;
                if (fish || areas[way] >= FaceShare * Mathf.Max(areas[(way + 1) % 3],
                    areas[(way + 2) % 3]))
                {
                    up = way;
                    liesFlat = true;
                }
            }
            // A flat pose lays the longer of the two remaining sides along the stand.
            return liesFlat
                ? new Pose { Up = up, Along = dims[(up + 1) % 3] >= dims[(up + 2) % 3] ? (up + 1) % 3 : (up + 2) % 3,
                    Flat = true }
                : size.y > LieDown * Mathf.Max(size.x, size.z)
                    ? new Pose { Up = flat, Along = 1 }
                    : new Pose { Up = 1, Along = size.z > size.x ? 2 : 0 };
        }

        /// <summary>
        /// A flat-lying piece shows its Up face outward, with its longer other side up. Otherwise
        /// up is the longest side (or y, for a game-stood piece that is tall enough and does not
        /// face up). Out is the thinner of the two left, unless the other has more than SideShare
        /// its face area. Example: size (0.3, 1.2, 0.1) gives up=y, and z (0.1) is thinner than x,
        /// so out=z.
        /// </summary>
        internal static void Hang(Vector3 size, Vector3? faces, Pose lying, bool gameStood,
            out int outAxis, out int upAxis)
        {
            var dims = new[] { size.x, size.y, size.z };
            var thick = 0;
            for (var a = 1; a < 3; a++)
                if (dims[a] > dims[thick]) thick = a;
            if (lying.Flat)
            {
                var first = (lying.Up + 1) % 3;
                var second = (lying.Up + 2) % 3;
                outAxis = lying.Up;
                upAxis = dims[first] >= dims[second] ? first : second;
                return;
            }
            var axes = faces is Vector3 f
                ? new[] { f.x, f.y, f.z }
                : null;
            var facesUp = faces.HasValue && faces.Value.y >= Mathf.Max(faces.Value.x, faces.Value.z);
            upAxis = gameStood && !facesUp && lying.Up == 1 && dims[1] >= StandShare * dims[thick]
                ? 1
                : thick;
            var ax = (upAxis + 1) % 3;
            var au = (upAxis + 2) % 3;
            var pick = dims[ax] <= dims[au] ? ax : au;
            var other = pick == ax ? au : ax;
            outAxis = pick;
            if (axes != null && axes[other] > SideShare * axes[pick]) outAxis = other;
        }

        /// <summary>
        /// Draws the copy on a stand, scaled to the space it sits in and
        /// turned to read from the front.
        /// </summary>
        public static void Fit(GameObject visual, Transform attachPoint, Transform stand, bool flat,
            string item = null)
        {
            var tf = visual.transform;

            // Flat stands face along the stand's own forward, laid level. Wall stands face away
            // from the middle of their members.
            var outward = flat ? Level(stand.forward) : OutOfStand(stand, attachPoint, visual);

            // A tilted main mesh gives a frame whose axes the bounds and poses are measured in.
            var frame = MainFrame(visual);
            var haveBounds = LocalBounds(visual, frame, out var bounds);
            var prefab = item != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var fish = prefab != null && Stands.IsFish(prefab);
            var along = new[] { Vector3.right, Vector3.up, Vector3.forward };

            // With no mesh to measure, only a flat stand turns the copy, and only to face outward.
            if (!haveBounds)
            {
                if (flat) tf.rotation = Quaternion.LookRotation(outward, Vector3.up);
            }
            else if (!flat && Upright(visual))
            {
                tf.rotation = Quaternion.LookRotation(outward, Vector3.up);
            }
            else
            {
                var faces = Drawn.Faces(item != null ? item + "|faces" : null, visual, frame, out var facesOut)
                    ? facesOut : (Vector3?)null;
                var lying = Lying(bounds.size, faces, fish);
                // A tilted frame is kept only when it yields a flat pose. Otherwise bounds and
                // faces are measured again in the model's own axes, under a separate cache key.
                if (!lying.Flat && frame != Quaternion.identity)
                {
                    frame = Quaternion.identity;
                    LocalBounds(visual, frame, out bounds);
                    faces = Drawn.Faces(item != null ? item + "|faces|model" : null, visual, frame, out facesOut)
                        ? facesOut : (Vector3?)null;
                    lying = Lying(bounds.size, faces, fish);
                }
                if (flat)
                {
                    // Reading right to left: undo the frame, send Along to forward and Up to up,
                    // then turn forward to the stand's right. The Along side therefore runs
                    // sideways across the stand.
                    var right = Vector3.Cross(Vector3.up, outward).normalized;
                    tf.rotation = Quaternion.LookRotation(right, Vector3.up)
                        * Quaternion.Inverse(Quaternion.LookRotation(along[lying.Along], along[lying.Up]))
                        * Quaternion.Inverse(frame);
                }
                else
                {
                    Hang(bounds.size, faces, lying, item != null && GameStood.Contains(item),
                        out var outAxis, out var upAxis);
                    // rest sends outAxis to forward and upAxis to up; undoing it and then looking
                    // outward points outAxis away from the stand.
                    var rest = Quaternion.LookRotation(along[outAxis], along[upAxis]);
                    tf.rotation = Quaternion.LookRotation(outward, Vector3.up) * Quaternion.Inverse(rest)
                        * Quaternion.Inverse(frame);
                }
            }

            // What the drawing occupies once held: the reach to each
            // direction and where it centres.
            var up = Vector3.up;
            var sideways = Vector3.Cross(up, outward).normalized;
            // When measuring fails, each reach is instead taken from the world box of the shown
            // renderers, projected on each direction about its centre.
            var measured = Drawn.Measure(item != null ? item + (flat ? "|flat" : "|wall") : null,
                visual, outward, up, sideways, out var reach);
            if (!measured)
            {
                if (!ShownBounds(visual, out var shown)) return;
                var at = shown.center - tf.position;
                // x is the near end and y the far end along each direction, relative to the copy's
                // position.
                var center = new Drawn.Reach
                {
                    Out = new Vector2(Vector3.Dot(at, outward) - HalfDepth(shown, outward),
                        Vector3.Dot(at, outward) + HalfDepth(shown, outward)),
                    Up = new Vector2(Vector3.Dot(at, up) - HalfDepth(shown, up),
                        Vector3.Dot(at, up) + HalfDepth(shown, up)),
                    Across = new Vector2(Vector3.Dot(at, sideways) - HalfDepth(shown, sideways),
                        Vector3.Dot(at, sideways) + HalfDepth(shown, sideways)),
                };
                reach = center;
            }

            // Example: MaxSize 0.6 allows 0.6 on a flat stand and 0.45 on a wall. A drawing that
            // reaches 0.9 on a wall is scaled by 0.5, and its reach with it.
            var max = (MaxSize?.Value ?? FlatShare) * (flat ? 1f : WallShare);
            var drawn = reach.Biggest;
            // A fish whose prefab has an attach child is never shrunk.
            if (drawn > max && drawn > 0f && !(fish && GameAttach(ObjectDB.instance.GetItemPrefab(item)) != null))
            {
                tf.localScale *= max / drawn;
                reach = reach.Scaled(max / drawn);
            }

            var origin = attachPoint.position;
            var start = tf.position;
            var outAt = origin - start;
            // Moves the copy so the midpoint of its sideways reach lies on the attach point.
            var position = sideways * (Vector3.Dot(outAt, sideways) - (reach.Across.x + reach.Across.y) / 2f);
            if (flat)
            {
                position += outward * (Vector3.Dot(outAt, outward) - (reach.Out.x + reach.Out.y) / 2f);
                tf.position = start + position;
                var top = float.NegativeInfinity;
                Renderer topPart = null;
                // Each stand part that the drawing lies over proposes a rise that puts the
                // drawing's floor Lift above that part's highest corner. The largest rise wins,
                // and its part becomes the base.
                foreach (var part in StandParts(stand))
                    if (Drawn.LowestOver(item != null ? item + "|rest|" + stand.name + "|" + part.name : null,
                        visual, part, outward, out var floor))
                    {
                        var off = float.MinValue;
                        foreach (var corner in Drawn.Corners(part)) off = Mathf.Max(off, corner.y);
                        if (off + Lift - floor > top)
                        {
                            top = off + Lift - floor;
                            topPart = part;
                        }
                    }
                // Top's part under the attach point is the base only when no part above proposed a
                // rise.
                var under = Top(stand, attachPoint, out var bases, out var basePart);
                if (topPart != null) basePart = topPart;

                // With no proposal, the bottom of the reach is raised to Lift above the top found
                // under the attach point.
                if (float.IsNegativeInfinity(top)) top = under + Lift - (tf.position.y + reach.Up.x);
                tf.position += up * top;

                var low = tf.position.y + reach.Up.x;
                var rest = Foot(stand) + Lift;
                // The drawing never sinks below the stand's footing. A push of more than 5 mm also
                // raises the base part by the same amount through Pedestals.
                if (low < rest)
                {
                    tf.position += up * (rest - low);
                    if (basePart != null && rest - low > .005f) Pedestals.Raise(stand, basePart, rest - low);
                }
            }
            else
            {
                // On a wall the drawing is centred up and down on the attach point, and its back
                // is set Lift in front of the stand's face.
                position += up * (Vector3.Dot(outAt, up) - (reach.Up.x + reach.Up.y) / 2f);
                position += outward * (Face(stand, attachPoint, outward) + Lift
                    - Vector3.Dot(start, outward) - reach.Out.x);
                tf.position = start + position;
            }
        }

        /// <summary>
        /// Furthest outward corner of any stand part not returned by Pegs.Of. Falls back to the
        /// attach point when no part is left.
        /// </summary>
        private static float Face(Transform stand, Transform attachPoint, Vector3 outward)
        {
            var pegs = Pegs.Of(stand, attachPoint, outward);
            var face = float.MinValue;
            foreach (var r in StandParts(stand))
                if (!pegs.Contains(r))
                    foreach (var corner in Drawn.Corners(r))
                        face = Mathf.Max(face, Vector3.Dot(corner, outward));
            return face > float.MinValue ? face : Vector3.Dot(attachPoint.position, outward);
        }

        internal static void FitOnStand(ItemStand stand, GameObject visual, string item)
        {
            var flat = Stands.IsFlat(stand);
            // Flat keys include the stand name and scale in thousandths, so a scale of 0.85 gives
            // 850 and each stand and size is fitted apart. Wall keys use the item only.
            var key = flat
                ? string.Format("{0}|flat|{1}|{2}", item, stand.name,
                    Mathf.RoundToInt(Mathf.Abs(visual.transform.lossyScale.x) * 1000f))
                : item + "|wall";
            // The budget applies only while Drawn can measure and only to keys not fitted yet.
            if (Drawn.CanMeasure && !Fitted.Contains(key))
            {
                if (_frame != Time.frameCount)
                {
                    _frame = Time.frameCount;
                    _measured = 0;
                }
                // Over budget, the copy's shown renderers are switched off so it is not seen
                // unfitted, and the stand waits in the queue.
                if (_measured >= MeasuredPerFrame)
                {
                    var parked = new List<Renderer>();
                    foreach (var r in visual.GetComponentsInChildren<Renderer>())
                        if (r.enabled)
                        {
                            r.enabled = false;
                            parked.Add(r);
                        }
                    Waiting.Enqueue((stand, visual, item, parked));
                    return;
                }
                _measured++;
            }
            Fit(visual, stand.GetAttach(null), stand.transform, flat, item);
            Fitted.Add(key);
        }

        /// <summary>
        /// Stops as soon as this frame's budget is spent and leaves the rest for a later call.
        /// Entries whose stand or copy is gone, or whose stand now shows another visual, are
        /// dropped.
        /// </summary>
        internal static void FitWaiting()
        {
            while (Waiting.Count > 0)
            {
                if (_frame != Time.frameCount)
                {
                    _frame = Time.frameCount;
                    _measured = 0;
                }
                if (_measured >= MeasuredPerFrame) return;
                var (stand, visual, item, parked) = Waiting.Dequeue();
                if (stand == null || visual == null || ShowAnything.VisualOf(stand) != visual) continue;
                foreach (var r in parked) if (r != null) r.enabled = true;
                // The budget was checked just above, so this call fits at once and never puts the
                // entry back in the queue.
                FitOnStand(stand, visual, item);
            }
        }

        /// <summary>
        /// The height the drawing is held out of: the top of the stand
        /// member directly beneath the attach point, else the attach point.
        /// </summary>
        private static float Top(Transform stand, Transform attachPoint, out Bounds under, out Renderer part)
        {
            // The attach point's x and z must lie within a part's world box, with 1 cm to spare.
            // The highest such top wins.
            var at = attachPoint.position;
            var best = float.MinValue;
            under = default;
            part = null;
            foreach (var r in StandParts(stand))
            {
                var b = r.bounds;
                if (at.x < b.min.x - .01f || at.x > b.max.x + .01f
                    || at.z < b.min.z - .01f || at.z > b.max.z + .01f) continue;
                if (b.max.y <= best) continue;
                best = b.max.y;
                under = b;
                part = r;
            }
            return best > float.MinValue ? best : at.y;
        }

        /// <summary>
        /// The lowest part of the stand -- its footing.
        /// </summary>
        private static float Foot(Transform stand)
        {
            // Lowest world-box bottom of the stand parts, or the stand's own height when it has
            // none.
            var low = float.MaxValue;
            foreach (var r in StandParts(stand)) low = Mathf.Min(low, r.bounds.min.y);
            return low < float.MaxValue ? low : stand.position.y;
        }

        /// <summary>
        /// The stand's own meshes; what sits under an attach child is left out.
        /// </summary>
        internal static List<Renderer> StandParts(Transform stand)
        {
            // Only active, enabled, non-particle renderers that are not under an attach child. The
            // copy itself hangs under such a child.
            var list = new List<Renderer>();
            foreach (var r in stand.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer || UnderAttach(r.transform, stand)) continue;
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Checks t itself and each parent up to, but not including, the stand. Any name starting
        /// "attach" matches, the holder from For among them.
        /// </summary>
        internal static bool UnderAttach(Transform t, Transform stand)
        {
            for (; t != null && t != stand; t = t.parent)
                if (t.name.StartsWith("attach", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The same direction laid flat.
        /// </summary>
        private static Vector3 Level(Vector3 v)
        {
            v = Vector3.ProjectOnPlane(v, Vector3.up);
            // A direction that is nearly vertical has no level part, so forward is used instead.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }
        /// <summary>
        /// A model with a vegetation shader material (Ex. Staffs).
        /// </summary>
        private static bool Upright(GameObject visual)
        {
            // Any material on an active renderer whose shader name contains "Vegetation" makes the
            // model count as upright.
            foreach (var r in visual.GetComponentsInChildren<Renderer>())
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.shader != null
                        && m.shader.name.IndexOf("Vegetation", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Which way the stand points: out from the middle of its members.
        /// </summary>
        internal static Vector3 OutOfStand(Transform stand, Transform attachPoint, GameObject visual)
        {
            var any = false;
            var bounds = new Bounds();
            foreach (var r in StandParts(stand))
            {
                // The shown copy's own renderers are left out, so they do not move the stand's
                // middle.
                if (visual && r.transform.IsChildOf(visual.transform)) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            var away = Vector3.zero;
            if (any)
            {
                away = Vector3.ProjectOnPlane(attachPoint.position - bounds.center, Vector3.up);
                // An attach point within 2 cm of the middle falls back to the stand's right or
                // forward, whichever the box is thinner along. For example, extents x 0.5 and z
                // 0.05 on an unturned stand pick forward.
                if (away.magnitude < .02f)
                {
                    var sides = Vector3.ProjectOnPlane(stand.right, Vector3.up).normalized;
                    var ahead = Vector3.ProjectOnPlane(stand.forward, Vector3.up).normalized;
                    away = HalfDepth(bounds, sides) < HalfDepth(bounds, ahead) ? sides : ahead;
                }
            }
            if (away.sqrMagnitude < 1e-6f) away = Vector3.ProjectOnPlane(stand.forward, Vector3.up);
            if (away.sqrMagnitude < 1e-6f) away = Vector3.forward;
            return away.normalized;
        }

        /// <summary>
        /// Same box, measured in the copy's own axes.
        /// </summary>
        internal static bool LocalBounds(GameObject visual, out Bounds local) => LocalBounds(visual, Quaternion.identity, out local);

        /// <summary>
        /// The renderer with the largest scaled mesh-box volume sets the frame, but only if it
        /// holds at least 70% of the total. Its turn is kept only when some axis leans off the
        /// copy's axes by more than about 1.1 degrees, where the cosine falls under 0.9998. A
        /// 45-degree yaw sends right to (0.707, 0, -0.707) and is kept.
        /// </summary>
        internal static Quaternion MainFrame(GameObject visual)
        {
            var tf = visual.transform;
            Renderer main = null;
            var most = 0f;
            var all = 0f;
            foreach (var r in visual.GetComponentsInChildren<Renderer>())
            {
                var mesh = r is SkinnedMeshRenderer sm ? sm.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || !r.enabled) continue;
                var s = Vector3.Scale(mesh.bounds.size, r.transform.lossyScale);
                var v = Mathf.Abs(s.x * s.y * s.z);
                all += v;
                if (v > most) { most = v; main = r; }
            }
            if (main == null || most < .7f * all) return Quaternion.identity;
            var local = Quaternion.Inverse(tf.rotation) * main.transform.rotation;
            foreach (var edge in new[] { Vector3.right, Vector3.up, Vector3.forward })
            {
                var cocked = local * edge;
                if (Mathf.Max(Mathf.Abs(cocked.x), Mathf.Abs(cocked.y), Mathf.Abs(cocked.z)) < .9998f) return local;
            }
            return Quaternion.identity;
        }

        /// <summary>
        /// Each enabled mesh's eight box corners are brought into the copy's space, then un-turned
        /// by frame, so the result is a box aligned with frame's axes. Skinned meshes use their
        /// shared mesh box.
        /// </summary>
        internal static bool LocalBounds(GameObject visual, Quaternion frame, out Bounds local)
        {
            local = default;
            var any = false;
            var tf = visual.transform;
            var unframe = Quaternion.Inverse(frame);
            foreach (var r in visual.GetComponentsInChildren<Renderer>())
            {
                Mesh mesh = null;
                if (r is MeshRenderer) mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                else if (r is SkinnedMeshRenderer sm) mesh = sm.sharedMesh;
                if (mesh == null || !r.enabled) continue;
                var b = mesh.bounds;
                for (var i = 0; i < 8; i++)
                {
                    // The bits of i pick each corner's signs; i=5 (binary 101) gives (+, -, +).
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var localCorner = unframe * tf.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any) { local = new Bounds(localCorner, Vector3.zero); any = true; }
                    else local.Encapsulate(localCorner);
                }
            }
            return any;
        }

        /// <summary>
        /// Half a box's own extent along a direction.
        /// </summary>
        private static float HalfDepth(Bounds bounds, Vector3 d) =>
            Mathf.Abs(d.x) * bounds.extents.x + Mathf.Abs(d.y) * bounds.extents.y +
            Mathf.Abs(d.z) * bounds.extents.z;

        /// <summary>
        /// World box enclosing every enabled, non-particle renderer on an active object. False when
        /// there are none.
        /// </summary>
        private static bool ShownBounds(GameObject visual, out Bounds bounds)
        {
            bounds = default;
            var any = false;
            foreach (var r in visual.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return any;
        }
    }
}
