// Stand-in for the Unity engine: scenes. The build list holds scenes that the host builds in code;
// loads and unloads take effect at the end of the frame. Own code written from what the scripts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly int handle = ++nextHandle;
        internal string name = "", path = "";
        internal bool loaded = true;
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData data;
        internal Scene(SceneData data) => this.data = data;

        public string name => data?.name ?? "";
        public string path => data?.path ?? "";
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null && data.loaded;

        public GameObject[] GetRootGameObjects()
        {
            SceneData scene = data;
            return EngineLoop.Objects.Where(go => !go.IsDestroyed && go.transform.parentTransform == null && go.sceneData == scene).ToArray();
        }

        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object other) => other is Scene scene && Equals(scene);
        public override int GetHashCode() => data?.handle ?? 0;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public static class SceneManager
    {
        sealed class BuildScene
        {
            internal string path, name;
            internal Action build;
        }

        sealed class PendingOperation
        {
            internal BuildScene load;
            internal LoadSceneMode mode;
            internal SceneData unload;
            internal AsyncOperation operation;
        }

        static readonly List<BuildScene> buildList = new List<BuildScene>();
        static readonly List<SceneData> loadedScenes = new List<SceneData>();
        static readonly List<PendingOperation> pending = new List<PendingOperation>();
        static SceneData activeScene, buildingScene;
        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData { name = "DontDestroyOnLoad" };

        internal static void AddToBuild(string path, Action build) =>
            buildList.Add(new BuildScene { path = path, name = Path.GetFileNameWithoutExtension(path), build = build });

        internal static object FindBuildScene(string nameOrPath) => Find(nameOrPath);
        static BuildScene Find(string nameOrPath) => buildList.Find(s => s.path == nameOrPath || s.name == nameOrPath);

        internal static SceneData SceneForNewObject() => buildingScene ?? activeScene;

        internal static void Reset()
        {
            buildList.Clear();
            loadedScenes.Clear();
            pending.Clear();
            buildingScene = null;
            activeScene = new SceneData();
            loadedScenes.Add(activeScene);
        }

        public static Scene GetActiveScene() => new Scene(activeScene);
        public static Scene GetSceneByPath(string scenePath) => new Scene(loadedScenes.Find(s => s.path == scenePath));

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            BuildScene scene = Find(sceneName);
            if (scene == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            var operation = new AsyncOperation();
            pending.Add(new PendingOperation { load = scene, mode = mode, operation = operation });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = loadedScenes.Find(s => new Scene(s) == scene);
            // Any loaded scene can be queued for unload here, even the last one, which Unity
            // refuses to unload.
            if (data == null) return null;
            var operation = new AsyncOperation();
            pending.Add(new PendingOperation { unload = data, operation = operation });
            return operation;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData data = loadedScenes.Find(s => new Scene(s) == scene);
            if (go == null || data == null || go.transform.parent != null) return;
            go.sceneData = data;
        }

        /// <summary>At the end of a frame: unloads and loads what was asked for during it.</summary>
        internal static void ProcessPending()
        {
            // Work is taken from a copy of the list, so loads or unloads asked for while a scene
            // builds stay queued for the next frame.
            foreach (PendingOperation op in pending.ToList())
            {
                pending.Remove(op);
                if (op.unload != null) Unload(op.unload);
                else Load(op.load, op.mode);
                op.operation.Complete();
            }
        }

        static void Unload(SceneData scene)
        {
            foreach (GameObject root in new Scene(scene).GetRootGameObjects()) EngineLoop.DestroyNow(root);
            scene.loaded = false;
            loadedScenes.Remove(scene);
            if (activeScene == scene && loadedScenes.Count > 0) activeScene = loadedScenes[0];
        }

        /// <summary>
        /// The build delegate stands in for reading scene content from disk, and a new Single load
        /// unloads every scene in the loaded list first.
        /// </summary>
        static void Load(BuildScene source, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData scene in loadedScenes.ToList()) Unload(scene);
            var data = new SceneData { name = source.name, path = source.path };
            loadedScenes.Add(data);
            if (mode == LoadSceneMode.Single) activeScene = data;
            buildingScene = data;
            try { source.build(); }
            finally { buildingScene = null; }
        }
    }
}
