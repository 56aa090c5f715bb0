// Stand-in for UnityEngine.Object: the base of every engine object. Holds the live objects of this
// game instance (all state is static per assembly copy), the ==/bool rules for destroyed objects,
// Destroy (at the end of the frame), DestroyImmediate, Instantiate (see ObjectCopier.cs),
// DontDestroyOnLoad and the FindObject* searches over live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal static readonly Dictionary<int, Object> Live = new();
        static int nextId;

        int id;
        string objectName = "";
        internal bool destroyed;
        internal bool dontDestroyOnLoad;

        public Object() { id = ++nextId; Live[id] = this; }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => Dead(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) { if (!Dead(obj)) Frames.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) Frames.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
            else if (target != null) target.dontDestroyOnLoad = true;
        }

        // For Instantiate of an asset: a field-for-field twin with an id of its own.
        internal Object CloneRaw() { var c = (Object)MemberwiseClone(); c.id = ++nextId; c.destroyed = false; Live[c.id] = c; return c; }

        // Marks the object dead and drops it from the live set (the engine side of a destroy).
        internal void MarkDestroyed() { destroyed = true; Live.Remove(id); }

        public static T Instantiate<T>(T original) where T : Object => ObjectCopier.Copy(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => ObjectCopier.Copy(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            ObjectCopier.Copy(original, parent, instantiateInWorldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = ObjectCopier.Copy(original, null, false);
            var tr = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (tr != null) { tr.position = position; tr.rotation = rotation; }
            return copy;
        }

        // Live objects of type T. Unless everything is asked for (Resources.FindObjectsOfTypeAll), only
        // scene objects: GameObjects and components of active objects without HideFlags.DontSave.
        // Callers take what they need before creating or destroying objects.
        internal static IEnumerable<T> LiveOfType<T>(bool everything) where T : class
        {
            foreach (var o in Live.Values)
            {
                if (o.destroyed || o is not T t) continue;
                if (!everything)
                {
                    var g = o as GameObject ?? (o as Component)?.gameObject;
                    if (g == null || !g.activeInHierarchy || (g.hideFlags & HideFlags.DontSave) != 0) continue;
                }
                yield return t;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var all = LiveOfType<T>(false).ToArray();
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(all, (a, b) => a.id.CompareTo(b.id));
            return all;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T FindAnyObjectByType<T>() where T : Object => LiveOfType<T>(false).FirstOrDefault();
    }
}
