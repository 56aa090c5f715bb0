// Stand-in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode) and AsyncOperation.
// Loading a scene (LoadSceneAsync: at the start of the next frame) destroys the roots not kept by
// DontDestroyOnLoad or HideFlags.DontSave, makes the scene active and raises sceneLoaded; what the
// scene holds is up to whoever listens (the game's stand-in).
using System;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene("Main");
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            Frames.AtNextFrame(() => { Load(sceneName); op.Complete(); });
            return op;
        }

        public static void LoadScene(string sceneName) => Load(sceneName);

        static void Load(string sceneName)
        {
            foreach (var root in Frames.Roots.ToArray())
                if (!root.gameObject.dontDestroyOnLoad && (root.gameObject.hideFlags & HideFlags.DontSave) == 0)
                    Object.DestroyImmediate(root.gameObject);
            active = new Scene(sceneName);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
