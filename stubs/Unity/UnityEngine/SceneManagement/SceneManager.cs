// Stand-in for the Unity engine: scenes registered by name (the build settings) and LoadScene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal static readonly Scene DontDestroy = new Scene("DontDestroyOnLoad", -1);
        private readonly string sceneName;
        private readonly int index;

        internal Scene(string name, int buildIndex) { sceneName = name; index = buildIndex; }

        public string name => sceneName;
        public int buildIndex => index;
        public bool isLoaded => Engine.CurrentScene.Equals(this);
        public bool IsValid() => sceneName != null;
        public GameObject[] GetRootGameObjects() { var self = this; return Engine.Roots().Where(g => g.scene.Equals(self)).ToArray(); }

        public bool Equals(Scene other) => sceneName == other.sceneName && index == other.index;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => (sceneName ?? string.Empty).GetHashCode();
        public static bool operator ==(Scene a, Scene b) => a.Equals(b);
        public static bool operator !=(Scene a, Scene b) => !a.Equals(b);
    }

    public static class SceneManager
    {
        private static readonly List<(string name, Action build)> buildSettings = new List<(string, Action)>();
        private static string pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Die Build-Einstellungen: eine Szene unter ihrem Namen mit dem Code, der ihre Objekte anlegt.</summary>
        public static void Register(string name, Action build)
        {
            buildSettings.RemoveAll(s => s.name == name);
            buildSettings.Add((name, build));
        }

        public static Scene GetActiveScene() => Engine.CurrentScene;

        // Wie in Unity wird die Szene zu Beginn des nächsten Frames geladen.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The mode is ignored, so Additive loads like Single by unloading the active scene, and
        /// sceneLoaded always reports Single.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (buildSettings.All(s => s.name != sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pending = sceneName;
        }
        /// <summary>
        /// An index outside the registered scenes throws from the list here, while Unity logs an
        /// error instead.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => LoadScene(buildSettings[sceneBuildIndex].name);

        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            LoadNow(name);
        }

        /// <summary>Entlädt die aktive Szene (ohne DontDestroyOnLoad-Objekte) und baut die genannte auf.</summary>
        public static void LoadNow(string name)
        {
            int index = buildSettings.FindIndex(s => s.name == name);
            Engine.UnloadScene();
            var scene = new Scene(name, index);
            Engine.CurrentScene = scene;
            Engine.Build(buildSettings[index].build);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}

