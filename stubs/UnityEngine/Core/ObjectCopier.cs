// Part of the UnityEngine stand-in: Object.Instantiate. A GameObject is copied with its children and
// components; each component gets a fresh instance of its class whose fields take the original's
// values. References to objects inside the copied hierarchy point to their copies, references to
// anything else stay. Fields are copied as Unity serialises them, more or less: not static, not
// readonly, not [NonSerialized]; arrays and List<T> are copied element by element; a class of the
// project marked [Serializable] is copied deeply; any other class (Dictionary, delegates, ...) keeps
// the value the new instance's constructor gave it. Awake/OnEnable run once the copy is in place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCopier
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly object Keep = new();

        internal static T Copy<T>(T original, Transform parent, bool worldSpace) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var plain = original.CloneRaw();
                map[original] = plain;
                CopyFields(original, plain, map);
                plain.name = original.name + "(Clone)";
                return (T)plain;
            }

            var copy = Build(go, map, parent == null);
            copy.name = go.name + "(Clone)";
            if (parent != null)
            {
                copy.transform.parentTransform = parent;
                parent.children.Add(copy.transform);
                if (worldSpace) { copy.transform.rotation = go.transform.rotation; copy.transform.position = go.transform.position; }
            }
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c && c is not Transform) CopyFields(c, pair.Value, map);
            if (copy.activeInHierarchy) Frames.ActivateTree(copy);
            return (T)map[original];
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map, bool root)
        {
            var st = src.transform;
            var g = new GameObject(src.name, st is RectTransform, root)
            {
                activeSelfFlag = src.activeSelfFlag, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags,
            };
            var t = g.transform;
            map[src] = g; map[st] = t;
            t.localPos = st.localPos; t.localRot = st.localRot; t.localScl = st.localScl;
            if (st is RectTransform sr) ((RectTransform)t).CopyRect(sr);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)New(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).enabledFlag = b.enabledFlag;
                g.Attach(n);
                map[c] = n;
            }
            foreach (var child in st.children)
            {
                var cg = Build(child.gameObject, map, false);
                cg.transform.parentTransform = t;
                t.children.Add(cg.transform);
            }
            return g;
        }

        static object New(Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // Copies the fields of the classes between the object's own class and the engine's bases.
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.IsLiteral) continue;
                    var v = Value(f.GetValue(src), map);
                    if (v != Keep) f.SetValue(dst, v);
                }
        }

        static object Value(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) { var e = Value(a.GetValue(i), map); na.SetValue(e == Keep ? null : e, i); }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in (IList)v) { var c = Value(e, map); nl.Add(c == Keep ? null : c); }
                return nl;
            }
            if (t.IsSerializable && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t))
            {
                var n = New(t);
                map[v] = n;
                CopyFields(v, n, map);
                return n;
            }
            return Keep;
        }
    }
}
