// Stand-in for the Unity engine: scenes. A load takes effect at the end of the frame.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public readonly struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }

    public static class SceneManager
    {
        internal static Scene activeScene = new Scene("");

        /// <summary>Raised after a scene has replaced the previous one; the game builds it here.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;

        internal static void Load(string sceneName)
        {
            Engine.DestroyAll();
            activeScene = new Scene(sceneName);
            sceneLoaded?.Invoke(activeScene, LoadSceneMode.Single);
        }
    }
}
