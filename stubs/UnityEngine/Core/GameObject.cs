// Stand-in for UnityEngine.GameObject: holds its components (the Transform first) and its activity.
// SetActive calls Awake/OnEnable or OnDisable down the hierarchy (see Frames.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfFlag = true;
        Transform tr;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            Frames.Roots.Add(tr);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // For the copier: a GameObject whose Transform is of the given kind, not yet in the scene.
        internal GameObject(string name, bool rect, bool root)
        {
            this.name = name;
            Attach(rect ? new RectTransform() : new Transform());
            if (root) Frames.Roots.Add(tr);
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            if (c is Transform t) { tr = t; components.Insert(0, t); }
            else components.Add(c);
        }

        public Transform transform => tr;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            bool now = activeInHierarchy;
            if (!was && now) Frames.ActivateTree(this);
            else if (was && !now) Frames.DeactivateTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type))
            {
                if (tr is not RectTransform) tr.ReplaceWithRect();
                return tr;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return tr;
            // Only m_Type0 is added; Unity adds every type a RequireComponent names.
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Frames.Wake(c);
            return c;
        }

        internal void ReplaceTransform(Transform t) { t.owner = this; components[0] = t; tr = t; }

        static bool Fits<T>(Component c) => c is T && !c.destroyed;
        static bool Fits(Component c, Type t) => t.IsInstanceOfType(c) && !c.destroyed;

        public T GetComponent<T>() { foreach (var c in components) if (Fits<T>(c)) return (T)(object)c; return default; }
        internal Component GetComponent(Type type) { foreach (var c in components) if (Fits(c, type)) return c; return null; }
        public T[] GetComponents<T>() => components.Where(Fits<T>).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => Fits(c, type)).ToArray();

        // This object and its descendants, depth first, skipping inactive ones unless asked.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in tr.children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in Tree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) =>
            Tree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // The first active object with this name (a path "a/b" looks down from a root named "a").
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.TrimStart('/').Split('/');
            foreach (var root in Frames.Roots.ToArray())
            {
                if (parts.Length > 1)
                {
                    if (root.name != parts[0] || !root.gameObject.activeInHierarchy) continue;
                    var t = root.Find(string.Join("/", parts.Skip(1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    continue;
                }
                foreach (var g in root.gameObject.Tree(false)) if (g.name == name) return g;
            }
            return null;
        }
    }
}
