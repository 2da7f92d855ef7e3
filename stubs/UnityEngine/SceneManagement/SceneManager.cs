// Stand-in for Unity's scene management (UnityEngine.SceneManagement): scenes are built in code by builders registered with EngineLoop.RegisterScene.
using System;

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
        public string path => Info?.path;
        public bool Equals(Scene other) => handleValue == other.handleValue;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handleValue;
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

        public static Scene GetActiveScene() => new Scene(EngineLoop.ActiveSceneHandle);

        /// <summary>Loads at the end of the current frame: the scene's objects (not DontDestroyOnLoad ones) are destroyed and the registered builder runs.</summary>
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        /// <summary>
        /// The mode argument is ignored, so Additive loads like Single and destroys the current
        /// scene's objects; Unity keeps the loaded scenes and adds the new one.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => EngineLoop.RequestLoad(sceneBuildIndex, null);
    }
}
