// Part of the UnityEngine stand-in: the engine side of the frame loop. Awake/OnEnable when a
// component comes alive on an active object, OnDisable when it leaves, OnDestroy. A frame: the clock
// and the input advance, pending scene loads run, the root canvases take the screen's size, Start
// before the first Update, one FixedUpdate (a physics step a frame), Update, coroutines,
// LateUpdate, the canvas rebuild (UI meshes), end-of-frame coroutines, then the destroys of the
// frame. The host drives it through StandInLoop.Frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class Frames
    {
        internal static readonly List<Transform> Roots = new();
        static readonly List<Behaviour> behaviours = new();
        static readonly List<Object> pendingDestroy = new();
        static readonly List<Action> nextFrame = new();

        internal static void AtNextFrame(Action a) => nextFrame.Add(a);

        // The component's object is active in the hierarchy: Awake once, OnEnable if enabled.
        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is Behaviour b) behaviours.Add(b);
                Messages.Send(c, "Awake");
            }
            if (c is Behaviour be && be.enabledFlag && !c.destroyed && c.gameObject.activeInHierarchy) Messages.Send(c, "OnEnable");
        }

        internal static void ActivateTree(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                if (!g.activeInHierarchy) return;
                Wake(c);
            }
            foreach (var t in g.transform.children.ToArray())
                if (t.gameObject.activeSelfFlag && g.activeInHierarchy) ActivateTree(t.gameObject);
        }

        internal static void DeactivateTree(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                if (c is Behaviour b && b.awoken && b.enabledFlag) Messages.Send(c, "OnDisable");
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
            foreach (var t in g.transform.children.ToArray())
                if (t.gameObject.activeSelfFlag) DeactivateTree(t.gameObject);
        }

        internal static void QueueDestroy(Object o) => pendingDestroy.Add(o);

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    if (g.activeInHierarchy) DeactivateTree(g);
                    DestroyTree(g);
                    g.transform.Siblings.Remove(g.transform);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    if (c is Behaviour b && b.awoken && b.enabledFlag && c.gameObject.activeInHierarchy) Messages.Send(c, "OnDisable");
                    EndComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    o.MarkDestroyed();
                    break;
            }
        }

        static void DestroyTree(GameObject g)
        {
            foreach (var t in g.transform.children.ToArray()) DestroyTree(t.gameObject);
            foreach (var c in g.components.ToArray()) EndComponent(c);
            g.MarkDestroyed();
        }

        static void EndComponent(Component c)
        {
            if (c.awoken) Messages.Send(c, "OnDestroy");
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c is Behaviour b) behaviours.Remove(b);
            c.MarkDestroyed();
        }

        static void Each(string message, bool starting)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                if (starting) { if (b.started) continue; b.started = true; Messages.Send(b, "Start"); }
                else if (b.started) Messages.Send(b, message);
            }
        }

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            var due = nextFrame.ToArray(); nextFrame.Clear();
            foreach (var a in due) a();
            Canvas.DriveRoots();
            Each(null, true);
            Each("FixedUpdate", false);
            Each("Update", false);
            Coroutines.Resume(false);
            Each(null, true);
            Each("LateUpdate", false);
            UI.CanvasUpdateRegistry.PerformUpdate();
            Coroutines.Resume(true);
            var doomed = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var o in doomed) DestroyNow(o);
        }

        internal static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed) Messages.Send(b, "OnApplicationQuit");
        }
    }
}
