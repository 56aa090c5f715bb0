// Stand-in for UnityEngine.Input: the state the host feeds through StandInLoop (keys and mouse
// buttons pressed/released, mouse position, the mouse wheel, typed text), applied at the start of the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
        internal static readonly List<(KeyCode key, bool press)> queued = new();
        internal static string typedQueued = "";
        internal static float scrollQueued;

        public static Vector3 mousePosition { get; internal set; }
        public static string inputString { get; private set; } = "";
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool anyKeyDown => down.Count > 0;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);

        // The host's key press or release, in order with its typed text: Backspace types '\b' and
        // Return/Enter type '\n' into inputString, as in Unity.
        internal static void Queue(KeyCode key, bool press)
        {
            queued.Add((key, press));
            if (!press) return;
            if (key == KeyCode.Backspace) typedQueued += "\b";
            else if (key == KeyCode.Return || key == KeyCode.KeypadEnter) typedQueued += "\n";
        }

        // Start of a frame: what the host queued since the last frame becomes this frame's input.
        // A key pressed and released between two frames is down this frame and up the next.
        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            var later = new List<(KeyCode, bool)>();
            foreach (var (key, press) in queued)
            {
                if (press) { if (held.Add(key)) down.Add(key); }
                else if (down.Contains(key)) later.Add((key, false));
                else if (held.Remove(key)) up.Add(key);
            }
            queued.Clear();
            queued.AddRange(later);
            inputString = typedQueued;
            typedQueued = "";
            mouseScrollDelta = new Vector2(0f, scrollQueued);
            scrollQueued = 0f;
        }
    }
}
