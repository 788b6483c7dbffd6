// Stand-in for UnityEngine: what Object.Instantiate does (copies a GameObject tree or an asset, remapping references inside the copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

#pragma warning disable SYSLIB0050
namespace UnityEngine
{
    // Components are made fresh (constructor runs), then every instance field that is not readonly, not a delegate
    // and not [NonSerialized] is copied; references into the copied tree point at the copies; arrays and List<T> are
    // copied; [Serializable] classes are copied shallowly; other collections and plain classes keep the fresh value.
    internal static class Cloner
    {
        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if ((object)source == null) return CloneAsset(original);
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            copy.name = source.name + "(Clone)";
            bool active = copy.m_Active;
            copy.m_Active = false;
            Transform t = copy.transform;
            if (pose is (Vector3 p, Quaternion r)) { t.m_LocalPosition = p; t.m_LocalRotation = r; }
            if ((object)parent != null) t.SetParent(parent, worldPositionStays);
            copy.m_Active = active;
            Lifecycle.Refresh(copy);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, hideFlags = source.hideFlags, m_Active = source.m_Active };
            map[source] = go;
            foreach (Component c in source.components)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_GameObject = go; n.hideFlags = c.hideFlags;
                go.components.Add(n);
                map[c] = n;
                if (c is Behaviour b) ((Behaviour)n).m_Enabled = b.m_Enabled;
                if (c is Transform st)
                {
                    var nt = (Transform)n;
                    nt.m_LocalPosition = st.m_LocalPosition; nt.m_LocalRotation = st.m_LocalRotation; nt.m_LocalScale = st.m_LocalScale;
                    if (st.GetType() != typeof(Transform)) CopyFields(st, nt, map);
                }
            }
            foreach (Transform child in source.transform.m_Children)
            {
                Transform ct = CloneTree(child.m_GameObject, map).transform;
                ct.m_Parent = go.transform;
                go.transform.m_Children.Add(ct);
            }
            return go;
        }

        private static bool Core(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && !Core(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Private fields without [SerializeField] are copied here too, while Unity's
                    // Instantiate copies only serialized fields and leaves other private fields at
                    // the value the fresh component was constructed with.
                    if (f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0 || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(target, Copy(f.GetValue(source), f.GetValue(target), map));
                }
        }

        private static object Copy(object value, object own, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return value;
                case Array a:
                    var c = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < c.Length; i++) { object e = a.GetValue(i); c.SetValue(Copy(e, e, map), i); }
                    return c;
            }
            Type t = value.GetType();
            if (t.IsValueType) return value;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)value) list.Add(Copy(e, e, map));
                return list;
            }
            if (value is IEnumerable) return own;
            // A [Serializable] object is copied one level deep here, so objects it holds stay
            // shared with the original; Unity's serializer copies nested serializable classes by
            // value all the way down.
            if (t.IsDefined(typeof(SerializableAttribute), false)) return memberwise.Invoke(value, null);
            return own;
        }

        private static Object CloneAsset(Object original)
        {
            var copy = (Object)memberwise.Invoke(original, null);
            copy.instanceId = Object.NewId();
            copy.destroyed = false;
            copy.m_Name = original.m_Name + "(Clone)";
            for (Type t = original.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object v = f.GetValue(original);
                    if (v is Array || (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)))
                        f.SetValue(copy, Copy(v, null, new Dictionary<Object, Object>()));
                }
            return copy;
        }
    }
}
