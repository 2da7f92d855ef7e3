// Stand-in for Unity's scene management (UnityEngine.SceneManagement): scenes are built in code by builders registered with EngineLoop.RegisterScene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        readonly int handleValue;
        internal Scene(int handle) { handleValue = handle; }
        public int handle => handleValue;
        EngineLoop.SceneInfo Info => EngineLoop.GetSceneInfo(handleValue);
        public int buildIndex => Info?.buildIndex ?? -1;
        public string name => Info?.name;
        public string path => Info?.path;
        public bool isLoaded => Info != null && Info.loaded;
        public bool isDirty => false;
        public bool IsValid() => Info != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (Transform t in EngineLoop.SceneRoots(handleValue)) l.Add(t.gameObject);
            return l.ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public bool Equals(Scene other) => handleValue == other.handleValue;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handleValue;
        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
    }

    public partial class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        internal static void RaiseLoaded(Scene s, LoadSceneMode m) { try { sceneLoaded?.Invoke(s, m); } catch (Exception e) { EngineLoop.Report(e); } }
        internal static void RaiseUnloaded(Scene s) { try { sceneUnloaded?.Invoke(s); } catch (Exception e) { EngineLoop.Report(e); } }
        internal static void RaiseActiveChanged(Scene a, Scene b) { try { activeSceneChanged?.Invoke(a, b); } catch (Exception e) { EngineLoop.Report(e); } }
        internal static void ClearEvents() { sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; }

        public static int sceneCount => 1;
        public static int loadedSceneCount => 1;
        public static int sceneCountInBuildSettings => EngineLoop.SceneBuilderCount;
        public static Scene GetActiveScene() => new Scene(EngineLoop.ActiveSceneHandle);
        public static Scene GetSceneAt(int index) => GetActiveScene();
        public static bool SetActiveScene(Scene scene) => scene.handle == EngineLoop.ActiveSceneHandle;
        public static Scene GetSceneByBuildIndex(int buildIndex) { var s = GetActiveScene(); return s.buildIndex == buildIndex ? s : default; }
        public static Scene GetSceneByName(string name) { var s = GetActiveScene(); return s.name == name ? s : default; }

        /// <summary>Loads at the end of the current frame: the scene's objects (not DontDestroyOnLoad ones) are destroyed and the registered builder runs.</summary>
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => EngineLoop.RequestLoad(sceneBuildIndex, null);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => EngineLoop.RequestLoad(EngineLoop.SceneIndexByName(sceneName), null);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) { var op = new AsyncOperation(); EngineLoop.RequestLoad(sceneBuildIndex, op); return op; }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(EngineLoop.SceneIndexByName(sceneName), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadSceneAsync(EngineLoop.SceneIndexByName(sceneName), mode);
    }
}
