// Stand-in for UnityEngine: Object (null rule, Instantiate, Destroy, Find*), GameObject, Component, Behaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object
    {
        private static int nextId;
        internal static int NewId() => ++nextId;
        internal int instanceId = NewId();
        internal bool destroyed;
        internal string m_Name = "";

        public string name
        {
            get => this is Component c && (object)c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && (object)c.m_GameObject != null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        private static bool Alive(Object o) => !o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null, yn = y is null;
            if (xn && yn) return true;
            if (yn) return !Alive(x);
            if (xn) return !Alive(y);
            return x.instanceId == y.instanceId;
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !(o is null) && Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Lifecycle.Destroy(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null);

        /// <summary>
        /// The sort mode is ignored in this stub: results come in EngineLoop.objects order and then
        /// component order, where Unity sorts by instance ID for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// Only components are collected, so asking for GameObject or ScriptableObject finds
        /// nothing in this stub, though Unity returns objects of those types as well.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.objects)
            {
                if (go.destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                foreach (Component c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsSortMode.InstanceID);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_Active = true;
        internal int sceneHandle = SceneManager.active.handle;

        internal GameObject(string name, bool bare) { this.name = name; EngineLoop.objects.Add(this); }
        public GameObject(string name) : this(name, true) { Lifecycle.Attach(this, new Transform()); }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public Scene scene => new Scene(sceneHandle);
        public bool activeSelf => m_Active;
        public bool activeInHierarchy
        {
            get
            {
                if (!m_Active || destroyed) return false;
                Transform p = transform?.m_Parent;
                return (object)p == null || p.m_GameObject.activeInHierarchy;
            }
        }
        public void SetActive(bool value)
        {
            if (m_Active == value || destroyed) return;
            m_Active = value;
            Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Lifecycle.Add(this, type);

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (Component c in components) if (c is T t) l.Add(t); return l.ToArray(); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, false);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result, false);
        }
        // The object searched from is always included; below it, an inactive child hides its subtree.
        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> into, bool first, bool root = true)
        {
            if (!includeInactive && !root && !go.m_Active) return false;
            foreach (Component c in go.components) if (c is T t) { into.Add(t); if (first) return true; }
            foreach (Transform child in go.transform.m_Children)
                if (Collect(child.m_GameObject, includeInactive, into, first, false)) return true;
            return false;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; (object)t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // As Unity's: the shape's shared built-in mesh, the shared default material and a collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = BuiltinMesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a BoxCollider in this stub; Unity gives both a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        static readonly Dictionary<PrimitiveType, Mesh> builtinMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        // Unity's primitive meshes: a cube one unit across, a 10 x 10 plane facing up and a unit quad facing -z; the
        // sphere (one across), capsule and cylinder (one across, two high) as rings of 24 vertices about the y axis.
        static Mesh BuiltinMesh(PrimitiveType type)
        {
            if (builtinMeshes.TryGetValue(type, out Mesh mesh)) return mesh;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            if (type == PrimitiveType.Cube || type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                Vector3 size = type == PrimitiveType.Cube ? Vector3.one : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : new Vector3(1f, 1f, 0f);
                for (int i = 0; i < 8; i++) vertices.Add(Vector3.Scale(size, new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)));
                int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 2, 6, 7, 3 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
                foreach (int[] f in type == PrimitiveType.Cube ? faces : type == PrimitiveType.Plane ? new[] { faces[1] } : new[] { faces[0] })
                    triangles.AddRange(new[] { f[0], f[1], f[2], f[0], f[2], f[3] });
            }
            else
            {
                var rings = new List<Vector2>();
                if (type == PrimitiveType.Cylinder) rings.AddRange(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                else for (int i = 0; i <= 16; i++)
                {
                    float a = Mathf.PI * i / 16f, r = 0.5f * Mathf.Sin(a), y = -0.5f * Mathf.Cos(a);
                    if (type == PrimitiveType.Sphere) rings.Add(new Vector2(r, y));
                    else { if (i <= 8) rings.Add(new Vector2(r, y - 0.5f)); if (i >= 8) rings.Add(new Vector2(r, y + 0.5f)); }
                }
                for (int i = 0; i < rings.Count; i++)
                    for (int k = 0; k < 24; k++)
                    {
                        float b = Mathf.PI * k / 12f;
                        vertices.Add(new Vector3(rings[i].x * Mathf.Cos(b), rings[i].y, rings[i].x * Mathf.Sin(b)));
                        if (i > 0) triangles.AddRange(new[] { (i - 1) * 24 + k, i * 24 + k, (i - 1) * 24 + (k + 1) % 24, (i - 1) * 24 + (k + 1) % 24, i * 24 + k, i * 24 + (k + 1) % 24 });
                    }
            }
            mesh = new Mesh { name = type.ToString(), vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            return builtinMeshes[type] = mesh;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) Lifecycle.RefreshOne(mb); }
        }
        public bool isActiveAndEnabled => m_Enabled && !destroyed && (object)m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T so = (T)Activator.CreateInstance(typeof(T), true);
            Lifecycle.Send(so, "Awake"); Lifecycle.Send(so, "OnEnable");
            return so;
        }
    }
}
