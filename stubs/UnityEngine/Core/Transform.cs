// Stand-in for UnityEngine.Transform: parent/children hierarchy, sibling order, local position,
// rotation and scale, world values composed through the parents, Find by name or path.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;

        /// <summary>
        /// Unity logs a warning when a RectTransform's parent is set through this property; this
        /// stub does not.
        /// </summary>
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Walks a copy of the children taken when the loop starts, so a child moved or destroyed
        /// during a foreach does not change what is visited. Unity's enumerator reads the live list
        /// by index and can skip children.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRot : localRot;
            set => localRot = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScl) : localScl;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRot = localRot * Quaternion.Euler(xAngle, yAngle, zAngle);

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRot * Vector3.Scale(localScl, p);
            return parentTransform != null ? parentTransform.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = parentTransform != null ? parentTransform.InverseTransformPoint(p) : p;
            v = Quaternion.Inverse(localRot) * (v - localPosition);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform || destroyed) return;
            for (var t = p; t != null; t = t.parentTransform) if (t == this) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            Siblings.Remove(this);
            parentTransform = p;
            Siblings.Add(this);
            if (worldPositionStays)
            {
                localScl = p != null ? new Vector3(Div(ws.x, p.lossyScale.x), Div(ws.y, p.lossyScale.y), Div(ws.z, p.lossyScale.z)) : ws;
                rotation = wr;
                position = wp;
            }
            bool now = gameObject.activeInHierarchy;
            if (!was && now) Frames.ActivateTree(gameObject);
            else if (was && !now) Frames.DeactivateTree(gameObject);
            Messages.SendTree(gameObject, "OnTransformParentChanged");
        }

        // The list this transform sits in: its parent's children, or the scene's roots.
        internal List<Transform> Siblings => parentTransform != null ? parentTransform.children : Frames.Roots;

        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            s.Remove(this);
            s.Insert(System.Math.Clamp(index, 0, s.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(Siblings.Count);

        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }

        // A direct child by name, or a path "a/b/c" down the hierarchy (inactive ones too).
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                if (part == "..") next = cur.parentTransform;
                else foreach (var c in cur.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        // GameObject.AddComponent<RectTransform>(): the plain Transform becomes a RectTransform in place.
        internal void ReplaceWithRect()
        {
            var r = new RectTransform();
            r.parentTransform = parentTransform;
            r.children = children;
            foreach (var c in children) c.parentTransform = r;
            var s = Siblings; s[s.IndexOf(this)] = r;
            r.localPos = localPos; r.localRot = localRot; r.localScl = localScl;
            gameObject.ReplaceTransform(r);
            MarkDestroyed();
        }
    }
}
