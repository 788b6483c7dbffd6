// Stand-in for UnityEngine rendering objects: Shader, Material, MaterialPropertyBlock, Mesh, MeshFilter, Renderer and its kinds (values held, nothing drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        // Every shader name is known here: Find returns one shared Shader per name.
        public static Shader Find(string name)
        {
            // A name that no shader has still gives a Shader here, where Unity's Shader.Find
            // returns null.
            if (name == null) return null;
            if (!shaders.TryGetValue(name, out var s) || s == null) shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) { id = names.Count + 1; ids[name] = id; names.Add(name); } return id; }
        }
    }

    // Property values shared by Material and MaterialPropertyBlock, keyed by Shader.PropertyToID.
    internal sealed class PropertySet
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        internal PropertySet Copy() { var p = new PropertySet(); foreach (var kv in values) p.values[kv.Key] = kv.Value; return p; }
    }

    public class Material : Object
    {
        internal PropertySet properties = new PropertySet();
        readonly HashSet<string> keywords = new HashSet<string>();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            properties = source.properties.Copy(); keywords.UnionWith(source.keywords);
        }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        // A property exists once it has been set on this material (or the shader's _Color).
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => nameID == ColorId || properties.values.ContainsKey(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => properties.values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => properties.values.TryGetValue(nameID, out var v) && v is Color c ? c : nameID == ColorId ? Color.white : default;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => properties.values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => properties.Get<float>(nameID);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => properties.values[nameID] = value;
        public Vector4 GetVector(int nameID) => properties.Get<Vector4>(nameID);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => properties.values[nameID] = value;
        public Texture GetTexture(int nameID) => properties.Get<Texture>(nameID);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertySet properties = new PropertySet();
        public bool isEmpty => properties.values.Count == 0;
        public void Clear() => properties.values.Clear();
        public void SetColor(string name, Color value) => properties.values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => properties.Get<Color>(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => properties.values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => properties.Get<Texture>(Shader.PropertyToID(name));
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector2[] uvs = Array.Empty<Vector2>();
        Color[] cols = Array.Empty<Color>();
        int[] tris = Array.Empty<int>();
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        /// <summary>
        /// Assigning triangles checks no index against the vertex count and leaves bounds as they
        /// were, while Unity validates the indices and recalculates bounds on this assignment.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])(value ?? Array.Empty<int>()).Clone(); }
        public void Clear() { verts = norms = Array.Empty<Vector3>(); uvs = Array.Empty<Vector2>(); cols = Array.Empty<Color>(); tris = Array.Empty<int>(); bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        // Smooth normals: each vertex gets the normalised sum of its triangles' face normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        internal Mesh CopyInto(Mesh target)
        {
            target.verts = (Vector3[])verts.Clone(); target.norms = (Vector3[])norms.Clone(); target.uvs = (Vector2[])uvs.Clone();
            target.cols = (Color[])cols.Clone(); target.tris = (int[])tris.Clone(); target.bounds = bounds; return target;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        bool instanced;
        internal MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { shared = new[] { value }; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); instanced = false; } }
        // Reading material(s) gives this renderer its own copies, once.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    var copies = new Material[shared.Length];
                    for (int i = 0; i < shared.Length; i++) copies[i] = shared[i] != null ? new Material(shared[i]) { name = shared[i].name + " (Instance)" } : null;
                    shared = copies; instanced = true;
                }
                return (Material[])shared.Clone();
            }
            set { sharedMaterials = value; instanced = true; }
        }
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set { sharedMaterial = value; instanced = true; } }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.properties = block != null ? block.properties.Copy() : new PropertySet(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : new MaterialPropertyBlock { properties = properties.properties.Copy() }; }
        internal virtual Mesh BoundsMesh => TryGetComponent(out MeshFilter f) ? f.sharedMesh : null;
        public Bounds localBounds { get { var m = BoundsMesh; return m != null ? m.bounds : default; } }
        // World-space box around the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds; Vector3 c = local.center, e = local.extents;
                Vector3 first = transform.TransformPoint(c - e);
                var b = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
        // No skinning here: the baked pose is the shared mesh as it is.
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) sharedMesh.CopyInto(mesh); else mesh.Clear(); }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Vector2 textureScale { get; set; } = Vector2.one;
        /// <summary>
        /// Line and trail renderers have no mesh here, so localBounds is empty and bounds collapses
        /// to a zero-size box at the transform's position, where Unity encloses the line's points
        /// or the trail.
        /// </summary>
        internal override Mesh BoundsMesh => null;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float widthMultiplier { get; set; } = 1f;
        internal override Mesh BoundsMesh => null;
    }

    public static class SystemInfo
    {
        // No graphics device runs here; a driver may set another type to take the rendering paths (which render nothing).
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
