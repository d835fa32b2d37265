// Stand-in for Unity's engine (UnityEngine.SceneManagement): scenes built from the stand-in player's placeholders. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int m_Handle;
        readonly string m_Name;
        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }
        internal static readonly Scene DontDestroy = new Scene(-1, "DontDestroyOnLoad");

        public string name => m_Name;
        public int handle => m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> s_Placeholders = new List<(string, Action)>();
        static readonly List<AsyncOperation> s_Loads = new List<AsyncOperation>();
        static Scene s_Active = new Scene(1, "");
        static int s_NextHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The stand-in player's placeholder for a scene made in the editor (not a Unity member).</summary>
        public static void RegisterPlaceholder(string name, Action build)
        {
            s_Placeholders.RemoveAll(p => p.name == name);
            s_Placeholders.Add((name, build));
        }

        internal static int BuildIndex(string name) => s_Placeholders.FindIndex(p => p.name == name);

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// mode is ignored, so an Additive load also destroys the current scene's roots and
        /// sceneLoaded reports Single, unlike Unity, which keeps the loaded scenes beside the new
        /// one.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var op = LoadSceneAsync(sceneName);
            if (op != null) op.m_Immediate = true;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (BuildIndex(sceneName) < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation(sceneName);
            s_Loads.Add(op);
            return op;
        }

        internal static void ProcessLoads()
        {
            foreach (var op in s_Loads.ToArray())
            {
                op.m_Frames++;
                // A load always finishes on the fourth processed frame, or on the first for
                // LoadScene, and progress grows by 0.225 a frame until then, while Unity's load
                // time depends on the scene's content.
                if (op.m_Immediate || op.m_Frames >= 4)
                {
                    op.progress = 0.9f;
                    if (!op.allowSceneActivation) continue;
                    s_Loads.Remove(op);
                    LoadNow(op.m_Scene);
                    op.progress = 1f;
                    op.isDone = true;
                }
                else op.progress = 0.9f * op.m_Frames / 4f;
            }
        }

        /// <summary>Replaces the active scene at once: destroys what is not kept, builds the placeholder, raises sceneLoaded.</summary>
        internal static void LoadNow(string sceneName)
        {
            int index = BuildIndex(sceneName);
            if (index < 0) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded."); return; }
            foreach (var go in Engine.LiveObjects())
                if (go.transform.parent == null && go.m_Scene != Scene.DontDestroy && !go.m_Destroyed) Engine.DestroyNow(go);
            s_Active = new Scene(++s_NextHandle, sceneName);
            Time.LevelLoaded();
            Engine.Deferred(s_Placeholders[index].build);
            sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            s_Loads.Clear();
            sceneLoaded = null;
            s_Active = new Scene(++s_NextHandle, "");
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal readonly string m_Scene;
        internal int m_Frames;
        internal bool m_Immediate;
        internal AsyncOperation(string scene) { m_Scene = scene; }
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
    }
}
