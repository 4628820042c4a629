// Stand-in for the Unity engine (UnityEngine.SceneManagement), written for HUD Plus's build and
// tests; not Unity's code. Scenes are names only: loading one destroys what is not kept.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Tracks scenes as handles mapped to a name, a build index and a loaded flag, with handle -1
    /// kept for DontDestroyOnLoad objects. Scene values look up their data by handle, so a scene
    /// unloaded by LoadScene stops being valid.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        internal int Handle => handle;

        private SceneManager.SceneData Data => SceneManager.Get(handle);
        public string name => Data?.name;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (GameObject go in Registry.Find(typeof(GameObject), true, true))
                if (go.transform.parent is null && go.sceneHandle == handle) l.Add(go);
            return l.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public string name; public int buildIndex; public bool loaded; }

        private static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        private static readonly List<string> buildOrder = new List<string>();
        private static int nextHandle = 1;
        internal static int ActiveHandle { get; private set; }
        internal const int DontDestroyHandle = -1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => ResetScenes();

        internal static SceneData Get(int handle) => scenes.TryGetValue(handle, out var d) && d.loaded ? d : null;

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// Loads at once. Single: every object outside DontDestroyOnLoad is destroyed, the old
        /// scenes are unloaded and the new scene becomes active. Then sceneLoaded fires.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // An unknown name is appended to the build order and loaded, unlike Unity, which
            // refuses a scene that is missing from the build settings.
            int idx = buildOrder.IndexOf(sceneName);
            if (idx < 0) { buildOrder.Add(sceneName); idx = buildOrder.Count - 1; }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var kv in new List<KeyValuePair<int, SceneData>>(scenes))
                {
                    if (kv.Key == DontDestroyHandle || !kv.Value.loaded) continue;
                    var old = new Scene(kv.Key);
                    foreach (var go in old.GetRootGameObjects()) Registry.DestroyNow(go);
                    kv.Value.loaded = false;
                    scenes.Remove(kv.Key);
                }
            }
            int h = nextHandle++;
            scenes[h] = new SceneData { name = sceneName, buildIndex = idx, loaded = true };
            var scene = new Scene(h);
            if (mode == LoadSceneMode.Single) ActiveHandle = h;
            sceneLoaded?.Invoke(scene, mode);
        }

        internal static void ResetScenes()
        {
            scenes.Clear();
            buildOrder.Clear();
            sceneLoaded = null;
            scenes[DontDestroyHandle] = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
            buildOrder.Add("Main");
            int h = nextHandle++;
            scenes[h] = new SceneData { name = "Main", buildIndex = 0, loaded = true };
            ActiveHandle = h;
        }
    }
}
