// Stand-in for the Unity engine's meshes, renderers, materials and the other components an item is built of
// (UnityEngine), written for this project's tests and example: only what the mod and its host call. A mesh
// is a blank placeholder box: its bounds are all it has.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;

        /// <summary>The mesh it draws, if any.</summary>
        internal virtual Mesh Drawn => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The box around its mesh as placed in the world.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = Drawn;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = mesh.bounds;
                var box = new Bounds(transform.TransformPoint(m.min), Vector3.zero);
                for (var i = 1; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(m.center + Vector3.Scale(m.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return box;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh Drawn => sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
        internal override Mesh Drawn => null;
    }

    public class ParticleSystem : Component { }
    public class Joint : Component { }
    public class Collider : Component { }
    public class LODGroup : Component { }
    public class Light : Behaviour { }
    public class Animator : Behaviour { }
    public class Sprite : Object { }
    public class Texture : Object { }

    public class Shader : Object
    {
        public Shader(string name) => this.name = name;
    }

    /// <summary>A shader and the properties set on it.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Color color
        {
            get => _properties.TryGetValue("_Color", out var c) ? (Color)c : Color.white;
            set => _properties["_Color"] = value;
        }

        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public Texture GetTexture(string property) => _properties.TryGetValue(property, out var t) ? t as Texture : null;
        public void SetTexture(string property, Texture value) => _properties[property] = value;
        public float GetFloat(string property) => _properties.TryGetValue(property, out var f) ? (float)f : 0f;
        public void SetFloat(string property, float value) => _properties[property] = value;
        public void SetInt(string property, int value) => _properties[property] = (float)value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }
}
