// Stand-in for Unity's Object.Instantiate copying (no public Unity counterpart): clones a hierarchy and its serialized fields, re-pointing references inside the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        static readonly Assembly StubsAssembly = typeof(EngineLoop).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if ((object)original == null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)original).go;
                var pairs = new List<(Component src, Component dst)>();
                GameObject dst;
                deferDepth++;
                try
                {
                    Transform st = src.transform;
                    Vector3 wp = st.position, wsc = st.lossyScale; Quaternion wr = st.rotation;
                    dst = CloneTree(src, map, pairs);
                    dst.objectName = src.objectName + "(Clone)";
                    foreach (var (s, d) in pairs) CopyFields(s, d, s.GetType(), map);
                    Transform t = dst.transform;
                    if (parent != null)
                    {
                        t.Attach(parent);
                        if (hasPose) { t.position = pos; t.rotation = rot; }
                        else if (worldStays) { t.localScale = Transform.DivScale(wsc, parent.lossyScale); t.rotation = wr; t.position = wp; }
                    }
                    else
                    {
                        t.localPosition = hasPose ? pos : wp; t.localRotation = hasPose ? rot : wr; t.localScale = wsc;
                    }
                }
                finally { deferDepth--; }
                RefreshTree(dst);
                return original is GameObject ? dst : (Object)map[original];
            }
            Object copy = original.ShallowCopy();
            copy.instanceId = NextInstanceId(); copy.destroyed = false; copy.dying = false;
            copy.objectName = original.objectName + "(Clone)";
            map[original] = copy;
            CopyFields(original, copy, original.GetType(), map);
            if (copy is ScriptableObject) { CallMessage(copy, "Awake"); CallMessage(copy, "OnEnable"); }
            return copy;
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var d = new GameObject(src.objectName);
            d.activeSelfValue = src.activeSelfValue; d.layer = src.layer; d.tag = src.tag; d.hideFlags = src.hideFlags; d.isStatic = src.isStatic;
            map[src] = d; map[src.transform] = d.transform;
            d.transform.localPosition = src.transform.localPosition;
            d.transform.localRotation = src.transform.localRotation;
            d.transform.localScale = src.transform.localScale;
            foreach (Component c in src.comps.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                Component nc = NewComponent(d, c.GetType());
                if (nc == null) continue;
                nc.hideFlags = c.hideFlags;
                map[c] = nc; pairs.Add((c, nc));
                if (c is Behaviour b) ((Behaviour)nc).enabledValue = b.enabledValue;
            }
            foreach (Transform ch in src.transform.children.ToArray())
                CloneTree(ch.go, map, pairs).transform.Attach(d.transform);
            return d;
        }

        static bool IsCoreBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);
        static bool IsSystemType(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System"));

        /// <summary>Copies the fields Unity would serialize (all fields of stand-in types; public or [SerializeField] ones of game types).</summary>
        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && !IsCoreBase(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (ShouldCopy(f)) f.SetValue(dst, CloneValue(f.GetValue(src), map));
        }

        static readonly Dictionary<FieldInfo, bool> copyCache = new Dictionary<FieldInfo, bool>();
        static bool ShouldCopy(FieldInfo f)
        {
            if (copyCache.TryGetValue(f, out bool r)) return r;
            if (f.IsStatic || f.IsLiteral || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) r = false;
            else if (f.DeclaringType.Assembly == StubsAssembly) r = true;
            else r = !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false)) && Serializable(f.FieldType);
            copyCache[f] = r;
            return r;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == StubsAssembly) return !typeof(Delegate).IsAssignableFrom(t);
            if (IsSystemType(t) || t.IsAbstract || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static readonly Dictionary<Type, bool> plainCache = new Dictionary<Type, bool>();
        static bool PlainStruct(Type t)
        {
            if (plainCache.TryGetValue(t, out bool r)) return r;
            r = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!(f.FieldType.IsPrimitive || f.FieldType.IsEnum || (f.FieldType.IsValueType && f.FieldType != t && PlainStruct(f.FieldType)))) { r = false; break; }
            plainCache[t] = r;
            return r;
        }

        static object CloneValue(object v, Dictionary<object, object> map)
        {
            // A null field of a [Serializable] class type stays null in the copy. Unity's
            // serializer gives such a field a new default instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Delegate) return null;
            if (t.IsValueType)
            {
                if (PlainStruct(t) || IsSystemType(t)) return v;
                object box = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, box, t, map);
                return box;
            }
            // Through the shared map, two fields that point at the same plain [Serializable]
            // object still share one copy in the clone. Unity copies such fields by value, giving
            // each field its own instance unless it is a [SerializeReference] field.
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CloneValue(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType)
            {
                Type g = t.GetGenericTypeDefinition();
                if (g == typeof(List<>))
                {
                    var nl = (IList)Activator.CreateInstance(t); map[v] = nl;
                    foreach (object x in (IList)v) nl.Add(CloneValue(x, map));
                    return nl;
                }
                if (g == typeof(Dictionary<,>))
                {
                    var nd = (IDictionary)Activator.CreateInstance(t); map[v] = nd;
                    foreach (DictionaryEntry e in (IDictionary)v) nd[CloneValue(e.Key, map)] = CloneValue(e.Value, map);
                    return nd;
                }
                if (g == typeof(HashSet<>))
                {
                    object ns = Activator.CreateInstance(t); map[v] = ns;
                    MethodInfo add = t.GetMethod("Add");
                    foreach (object x in (IEnumerable)v) add.Invoke(ns, new[] { CloneValue(x, map) });
                    return ns;
                }
            }
            if (t.Assembly == StubsAssembly)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = copy;
                CopyFields(v, copy, t, map);
                return copy;
            }
            if (!IsSystemType(t) && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy;
                try { copy = Activator.CreateInstance(t, true); } catch { copy = RuntimeHelpers.GetUninitializedObject(t); }
                map[v] = copy;
                CopyFields(v, copy, t, map);
                return copy;
            }
            return v;
        }
    }
}
