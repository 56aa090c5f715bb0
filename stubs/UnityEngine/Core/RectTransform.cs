// Stand-in for UnityEngine.RectTransform: anchors, pivot, sizeDelta and anchoredPosition; rect is
// worked out from the parent's rect as Unity's UI does, and localPosition follows from them.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 size = new Vector2(100, 100), anchored;

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }

        Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 Size { get { var pr = ParentRect; return Vector2.Scale(pr.size, aMax - aMin) + size; } }

        // The point the anchoredPosition is measured from, in the parent's space.
        Vector2 Reference { get { var pr = ParentRect; return pr.min + Vector2.Scale(pr.size, aMin + Vector2.Scale(aMax - aMin, piv)); } }

        public Rect rect { get { var s = Size; return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y); } }

        public override Vector3 localPosition
        {
            get { var p = Reference + anchored; return new Vector3(p.x, p.y, localPos.z); }
            set { anchored = (Vector2)value - Reference; localPos.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, piv);
            set { var d = value - offsetMin; size -= d; anchored += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - piv);
            set { var d = value - offsetMax; size += d; anchored += Vector2.Scale(d, piv); }
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        // For the copier: the rect fields of another RectTransform.
        internal void CopyRect(RectTransform o) { aMin = o.aMin; aMax = o.aMax; piv = o.piv; size = o.size; anchored = o.anchored; }
    }
}
