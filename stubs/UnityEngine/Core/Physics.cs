// Stand-in for UnityEngine.Physics, RaycastHit, LayerMask, QueryTriggerInteraction, Collider,
// BoxCollider, SphereCollider, CapsuleCollider and Rigidbody. Plain geometry over the live, enabled colliders of active objects:
// every collider is taken as its world-space bounding box. Layers are Unity's built-in ones, other
// names get the next free layer the first time they are asked for.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly List<string> names = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int i = names.IndexOf(name);
            if (i >= 0) return i;
            if (names.Count >= 32) return -1;
            names.Add(name);
            return names.Count - 1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    /// <summary>
    /// Only point and distance here; Unity's hit also gives collider, normal and more.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The shape's box in local space (centre, size).
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);

        public Bounds bounds
        {
            get
            {
                var lb = LocalBox;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }
    }

    // Unity's default shapes: a unit box, a sphere of radius 0.5, an upright capsule of radius 0.5
    // and height 2.
    public sealed class BoxCollider : Collider { }

    public sealed class SphereCollider : Collider { }

    public sealed class CapsuleCollider : Collider
    {
        internal override Bounds LocalBox => new Bounds(Vector3.zero, new Vector3(1, 2, 1));
    }

    public sealed class Rigidbody : Component
    {
        public bool detectCollisions { get; set; } = true;
        public bool isKinematic { get; set; }
        // Setting them moves the body's transform at once.
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Velocities are only stored: nothing here moves the body, as Unity's physics step would
        /// for a non-kinematic body.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal acts like Ignore here; in Unity it follows Physics.queriesHitTriggers, which
        /// is true by default.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            Object.LiveOfType<Collider>(true).Where(c => c.enabled && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & layerMask) != 0
                && (!c.isTrigger || q == QueryTriggerInteraction.Collide)
                && (c.attachedRigidbody == null || c.attachedRigidbody.detectCollisions));

        // Slab test of a ray against a box: the entry distance.
        static bool Hit(Bounds b, Vector3 o, Vector3 d, out float t)
        {
            float tmin = 0, tmax = float.PositiveInfinity; t = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // An origin inside the box leaves tmin at 0, a hit at distance 0; Unity does not
            // report colliders that contain the ray's origin.
            t = tmin;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            var d = direction.normalized;
            float best = maxDistance;
            bool any = false;
            foreach (var c in Candidates(layerMask, q))
                if (Hit(c.bounds, origin, d, out float t) && t <= best)
                {
                    best = t; any = true;
                    hitInfo = new RaycastHit { point = origin + d * t, distance = t };
                }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }
}
