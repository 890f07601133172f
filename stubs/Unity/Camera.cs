// Stand-in for the Unity engine's camera, render textures and graphics device (UnityEngine, UnityEngine.Rendering,
// Unity.Collections), written for this project's tests and example. A plain renderer, not Unity's: an
// orthographic camera paints, in one grey, every pixel whose ray meets the mesh box of a renderer it sees.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLCore = 17,
        Null = 4,
    }
}

namespace Unity.Collections
{
    /// <summary>A view of a texture's pixels.</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] _items;

        internal NativeArray(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }
}

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public static class SystemInfo
    {
        /// <summary>The plain renderer is a device; the host may set Null to run without one.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
    }

    public static class LayerMask
    {
        static readonly string[] Builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static string LayerToName(int layer) => layer >= 0 && layer < Builtin.Length ? Builtin[layer] : "";
    }

    public class Texture2D : Texture
    {
        internal readonly int Width, Height;
        internal readonly Color32[] Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Width = width;
            Height = height;
            Pixels = new Color32[width * height];
        }

        /// <summary>Copies a block of the active render texture's pixels in, at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            for (var row = 0; row < (int)source.height; row++)
                for (var col = 0; col < (int)source.width; col++)
                    Pixels[(destY + row) * Width + destX + col] =
                        from.Pixels[((int)source.y + row) * from.Width + (int)source.x + col];
        }

        /// <summary>The pixels, bottom row first.</summary>
        public Unity.Collections.NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct =>
            new Unity.Collections.NativeArray<T>((T[])(object)Pixels);
    }

    public class RenderTexture : Texture2D
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : base(width, height, TextureFormat.RGBA32, false) { }

        public static RenderTexture active { get; set; }
    }

    public class Camera : Behaviour
    {
        static readonly Color32 Ink = new Color32(128, 128, 128, 255);

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 1f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Fills the target with the background, then paints each pixel whose ray along the camera's forward,
        /// between the near and far planes, meets the mesh box of a seen renderer.
        /// </summary>
        public void Render()
        {
            // Unlike Unity, orthographic, clearFlags, allowHDR and allowMSAA are never read: this
            // stub always draws orthographically over backgroundColor, where Unity draws in
            // perspective when orthographic is false and a skybox under Skybox.
            var target = targetTexture;
            var origin = transform.position;
            var right = transform.right;
            var up = transform.up;
            var forward = transform.forward;

            // Each seen box with the camera's origin and axes in the box's own space, where the box is square
            // to the axes: the ray's length along forward stays the same there, as the placing is affine.
            var boxes = new List<(Bounds box, Vector3 o, Vector3 r, Vector3 u, Vector3 f)>();
            foreach (var renderer in Object.Live.OfType<Renderer>())
            {
                var mesh = renderer.Drawn;
                if (!renderer.enabled || mesh == null || !renderer.gameObject.activeInHierarchy ||
                    (cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                var t = renderer.transform;
                var o = t.InverseTransformPoint(origin);
                boxes.Add((mesh.bounds, o, t.InverseTransformPoint(origin + right) - o,
                    t.InverseTransformPoint(origin + up) - o, t.InverseTransformPoint(origin + forward) - o));
            }

            var background = (Color32)backgroundColor;
            var halfUp = orthographicSize;
            var halfAcross = orthographicSize * aspect;
            for (var row = 0; row < target.Height; row++)
            {
                var high = ((row + .5f) / target.Height * 2f - 1f) * halfUp;
                for (var col = 0; col < target.Width; col++)
                {
                    var across = ((col + .5f) / target.Width * 2f - 1f) * halfAcross;
                    var hit = boxes.Any(b => Meets(b.box, b.o + b.r * across + b.u * high, b.f));
                    target.Pixels[row * target.Width + col] = hit ? Ink : background;
                }
            }
        }

        /// <summary>Whether the ray from <paramref name="from"/> along <paramref name="way"/> meets the box between the clip planes.</summary>
        bool Meets(Bounds box, Vector3 from, Vector3 way)
        {
            var near = nearClipPlane;
            var far = farClipPlane;
            var min = box.min;
            var max = box.max;
            for (var axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(way[axis]) < 1e-9f)
                {
                    if (from[axis] < min[axis] || from[axis] > max[axis]) return false;
                    continue;
                }
                var a = (min[axis] - from[axis]) / way[axis];
                var b = (max[axis] - from[axis]) / way[axis];
                near = MathF.Max(near, MathF.Min(a, b));
                far = MathF.Min(far, MathF.Max(a, b));
                if (near > far) return false;
            }
            return true;
        }
    }
}
