// Stand-in for Unity's SceneManagement and the screen settings.
// Scenes are built in code: the start registers each with SceneManager.Register (build index 0, 1, ...).
// LoadScene asks for a load; the frame loop performs it at the end of the frame (SceneManager.EndFrame):
// every root GameObject is destroyed, then the scene's build action runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        private static int active = -1, pending = -1;

        /// <summary>The stand-in's loading hook, not Unity API: registers the code that builds a scene under the
        /// next build index.</summary>
        public static void Register(string name, Action build) => scenes.Add((name, build));

        public static Scene GetActiveScene() =>
            new Scene { buildIndex = active, name = active >= 0 ? scenes[active].name : "" };

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex >= 0 && sceneBuildIndex < scenes.Count) pending = sceneBuildIndex;
            else Debug.LogError($"Cannot load scene: invalid scene build index {sceneBuildIndex}.");
        }

        public static void LoadScene(string sceneName)
        {
            int i = scenes.FindIndex(s => s.name == sceneName);
            if (i >= 0) pending = i;
            else Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
        }

        /// <summary>End of the frame: performs the load asked for during the frame, if any.</summary>
        internal static void EndFrame()
        {
            if (pending < 0) return;
            int i = pending;
            pending = -1;
            Player.UnloadScene();
            active = i;
            scenes[i].build();
        }
    }
}

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed }
    public enum CursorLockMode { None, Locked }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution[] resolutions => new[] { Res(1280, 720), Res(1600, 900), Res(1920, 1080), Res(2560, 1440) };

        private static Resolution Res(int w, int h) =>
            new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
