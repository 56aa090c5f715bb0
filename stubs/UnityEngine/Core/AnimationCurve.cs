// Stand-in for UnityEngine.AnimationCurve and Keyframe: between two keys the curve eases in and
// out (Hermite with the flat tangents a Keyframe(time, value) has); it holds the first value
// before the first key and the last after the last.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        internal float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            var last = keys[keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (keys[i].time < time) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            float t = (time - a.time) / (b.time - a.time);
            return a.value + (b.value - a.value) * t * t * (3 - 2 * t);
        }
    }
}
