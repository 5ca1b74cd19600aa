// Stand-in for Unity's scene management: scenes by handle, the active scene, LoadScene (the previous
// scene's objects go, DontDestroyOnLoad ones stay) and the sceneLoaded event.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single
    }

    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public string name => SceneManager.names.TryGetValue(m_Handle, out string n) ? n : null;

        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.all.Where(g => !g.destroyed && g.transform.parentRaw == null && g.sceneHandle == h).ToArray();
        }

        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { DontDestroyOnLoadHandle, "DontDestroyOnLoad" },
            { 1, "Startup" }
        };
        internal static readonly HashSet<int> loaded = new HashSet<int> { DontDestroyOnLoadHandle, 1 };
        internal static int activeHandle = 1;
        private static int lastHandle = 1;

        // Set by the game's stand-in part: places the loaded scene's own root objects.
        internal static Action<Scene> populateScene;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(activeHandle);

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        /// <summary>
        /// Loads at once: the old scenes' roots are destroyed, the new scene is filled and
        /// sceneLoaded fires before this returns, unlike Unity, which completes the load in a later
        /// frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            foreach (int h in loaded.Where(h => h != DontDestroyOnLoadHandle).ToArray())
            {
                foreach (GameObject go in new Scene(h).GetRootGameObjects()) Object.DestroyImmediate(go);
                loaded.Remove(h);
            }
            int handle = ++lastHandle;
            names[handle] = sceneName;
            loaded.Add(handle);
            var scene = new Scene(handle);
            activeHandle = handle;
            populateScene?.Invoke(scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
