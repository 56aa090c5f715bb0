// Stand-in for UnityEngine's coroutines: Coroutine, YieldInstruction, WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, WaitUntil, CustomYieldInstruction.
// A coroutine runs its first step at once, then resumes in the frame loop (Frames.cs): after Update
// for null / WaitForSeconds / a nested routine, at the end of the frame for WaitForEndOfFrame.
// A yielded IEnumerator runs nested; a yielded Coroutine or AsyncOperation is waited for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Coroutines keeps the running list: Start pushes the routine onto its Coroutine's stack and
    /// steps it at once. Step pops finished enumerators, pushes yielded ones and stores anything
    /// else in waitingOn. Resume, called by the frame loop, steps each routine whose Ready test
    /// passes and finishes those whose owner is destroyed or inactive in the hierarchy.
    /// </summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitTime;
        float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitingOn;
        internal float resumeAt;
        internal int yieldedFrame;
        internal bool done;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.ToArray()) if (co.owner == (object)owner) Finish(co);
        }
        static void Finish(Coroutine co) { co.done = true; co.stack.Clear(); running.Remove(co); }

        // Runs the routine until it yields something to wait for, or ends.
        static void Step(Coroutine co)
        {
            co.waitingOn = null;
            while (!co.done)
            {
                if (co.stack.Count == 0) { Finish(co); return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(co); return; }
                // A routine stopped during its own MoveNext, for example by StopAll on its owner,
                // already has a cleared stack and is no longer running, so it must not be touched
                // further.
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitingOn = y;
                co.yieldedFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waitingOn)
            {
                case WaitForEndOfFrame: return endOfFrame;
                case WaitForSeconds: return !endOfFrame && Time.time >= co.resumeAt;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame && Time.frameCount > co.yieldedFrame;
            }
        }

        // Resumes the routines whose wait is over (after Update, or at the end of the frame).
        internal static void Resume(bool endOfFrame)
        {
            foreach (var co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                if (Ready(co, endOfFrame)) Step(co);
            }
        }
    }
}
