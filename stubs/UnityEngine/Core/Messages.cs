// Part of the UnityEngine stand-in: Unity's messages (Awake, Start, Update, OnEnable, ...) are found
// by name on the component's class and its bases (private ones too) and called with no arguments.
// An exception in a message is logged and the frame goes on, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                foreach (var c in t.GetMethods(Flags))
                    if (c.Name == name && c.GetParameters().Length == 0 && !c.IsGenericMethodDefinition) { m = c; break; }
            return cache[(type, name)] = m;
        }

        internal static bool Has(Component c, string name) => Find(c.GetType(), name) != null;

        internal static void Send(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null || c.destroyed) return;
            try
            {
                var r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb && mb.gameObject.activeInHierarchy) Coroutines.Start(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        // The message to every component of a GameObject and its descendants.
        internal static void SendTree(GameObject g, string name)
        {
            foreach (var c in g.components.ToArray()) Send(c, name);
            foreach (var t in g.transform.children.ToArray()) SendTree(t.gameObject, name);
        }
    }
}
