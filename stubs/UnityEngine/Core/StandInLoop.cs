// Stand-in entry for the host (stubs/Host): the one public door into this UnityEngine copy.
// The host calls these static methods by reflection inside each game instance's
// AssemblyLoadContext; every piece of state is static, so each instance has its own.
//
//   void   Frame(float dt)                     one frame: clock += dt, input applied, scene loads,
//                                              Start/Update/coroutines/LateUpdate/UI rebuild/end of
//                                              frame/destroys (see Frames.cs)
//   void   Quit()                              OnApplicationQuit to every behaviour
//   void   SetPersistentDataPath(string path)  Application.persistentDataPath of this instance
//   void   SetSystemLanguage(string name)      Application.systemLanguage (a SystemLanguage name)
//   void   SetScreen(int width, int height)    Screen.width/height (the overlay canvases' size)
//   void   Key(string key, bool down)          a KeyCode name ("F8", "Return", "Mouse0") pressed or released
//                                              (Backspace and Return also type "\b" and "\n")
//   void   MouseMove(float x, float y)         Input.mousePosition, in screen pixels from bottom left
//   void   Type(string text)                   Input.inputString of the next frame
//   void   Scroll(float y)                     Input.mouseScrollDelta.y of the next frame (up is positive)
//   string[] TakeLog()                         Debug lines since the last call ("[Error] ...", also the
//                                              exceptions thrown in messages and coroutines)
//   string[] TakeOpenedUrls()                  Application.OpenURL calls since the last call
//   string CopyBuffer { get; set; }            GUIUtility.systemCopyBuffer (the clipboard)
//   object[] Roots()                           the scene's root GameObjects, in order
using System;
using System.Linq;

namespace UnityEngine
{
    public static class StandInLoop
    {
        public static void Frame(float dt) => Frames.Frame(dt);
        public static void Quit() => Frames.Quit();

        public static void SetPersistentDataPath(string path) => Application.persistentDataPath = path;
        public static void SetSystemLanguage(string name) => Application.systemLanguage = Enum.Parse<SystemLanguage>(name, true);
        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        public static void Key(string key, bool down) => Input.Queue(Enum.Parse<KeyCode>(key, true), down);
        public static void MouseMove(float x, float y) => Input.mousePosition = new Vector3(x, y, 0);
        public static void Type(string text) => Input.typedQueued += text;
        public static void Scroll(float y) => Input.scrollQueued += y;

        public static string[] TakeLog() { lock (Debug.Lines) { var a = Debug.Lines.ToArray(); Debug.Lines.Clear(); return a; } }
        public static string[] TakeOpenedUrls() { var a = Application.openedUrls.ToArray(); Application.openedUrls.Clear(); return a; }
        public static string CopyBuffer { get => GUIUtility.systemCopyBuffer; set => GUIUtility.systemCopyBuffer = value; }
        public static object[] Roots() => Frames.Roots.Select(t => (object)t.gameObject).ToArray();
    }
}
