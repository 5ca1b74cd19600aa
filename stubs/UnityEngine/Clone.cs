// Stand-in for Unity's Object.Instantiate: copies a whole GameObject tree with new component instances
// whose serialized fields (public or [SerializeField], not [NonSerialized] or readonly) are copied,
// arrays, lists and [Serializable] classes deep, references into the copied tree remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        private sealed class ByReference : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Dictionary<Object, Object> NewMap() => new Dictionary<Object, Object>(new ByReference());

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = NewMap();
            GameObject root = CopyTree(source, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map, 0);
            }
            root.name = source.name + "(Clone)";

            Transform rt = root.transform, st = source.transform;
            if (parent != null)
            {
                rt.parentRaw = parent;
                parent.children.Add(rt);
                if (position.HasValue)
                {
                    rt.position = position.Value;
                    rt.rotation = rotation.Value;
                }
                else if (worldPositionStays)
                {
                    rt.position = st.position;
                    rt.rotation = st.rotation;
                }
            }
            else
            {
                rt.m_LocalPosition = position ?? st.position;
                rt.m_LocalRotation = rotation ?? st.rotation;
            }
            Lifecycle.Refresh(root);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false);
            go.m_Active = source.m_Active;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            Transform st = source.transform, t = go.transform;
            map[st] = t;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = Lifecycle.Create(c.GetType(), go);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.children)
            {
                if (child.destroyed) continue;
                GameObject cg = CopyTree(child.gameObject, map);
                cg.transform.parentRaw = t;
                t.children.Add(cg.transform);
            }
            return go;
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (Serializable(f.FieldType, 0)) list.Add(f);
                }
            }
            fields = list.ToArray();
            fieldCache[type] = fields;
            return fields;
        }

        private static bool Serializable(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (depth > 0 && (t.IsArray || IsList(t))) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType(), 1);
            if (IsList(t)) return Serializable(t.GetGenericArguments()[0], 1);
            if (t.IsValueType) return !t.IsGenericTypeDefinition && !t.IsPointer;
            if (t.IsInterface || t.IsAbstract || t == typeof(object) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsSerializable || typeof(Events.UnityEventBase).IsAssignableFrom(t);
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
            {
                f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                return copy;
            }
            if (IsList(t))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map, depth));
                return copy;
            }
            if (depth >= 10) return t.IsValueType ? value : null;
            // A struct keeps all of its fields here, including private and [NonSerialized] ones,
            // unlike Unity, whose clone carries only a struct's serialized fields and leaves the
            // rest at their defaults.
            if (t.IsValueType)
            {
                // value is already a boxed copy: only its references need remapping.
                CopyFields(value, value, map, depth + 1);
                return value;
            }
            if (!Serializable(t, 0)) return value;
            // The copy takes the value's runtime type, so a subclass instance in a field stays
            // that subclass. Unity, without [SerializeReference], rebuilds such a field as its
            // declared type.
            object instance = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : FormatterServices.GetUninitializedObject(t);
            CopyFields(value, instance, map, depth + 1);
            return instance;
        }
    }

    public partial class Object
    {
        // Copy of a non-GameObject object (ScriptableObject, asset): a new instance with the serialized fields.
        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            var map = Cloner.NewMap();
            map[this] = copy;
            Cloner.CopyFields(this, copy, map, 0);
            return copy;
        }
    }
}
