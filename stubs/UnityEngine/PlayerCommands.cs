// Stand-in for the Unity player's window and devices: it loads the first scene and reads the player's commands
// from standard input, one a line (wait, frames, screen, click, clickat, type, key, press, mouse, quit).
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerCommands
    {
        /// <summary>Starts the player: the [RuntimeInitializeOnLoadMethod] methods and scene 0 are loaded as Unity does.</summary>
        public static void Start(Assembly game, bool development)
        {
            Debug.isDebugBuild = development;
            Directory.CreateDirectory(Application.persistentDataPath);   // Unity makes it before anything runs
            Player.RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadScene(0);
            SceneManager.EndFrame();
            Player.RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs the commands until input ends, `quit` or Application.Quit.</summary>
        public static void Run(TextReader input)
        {
            string line;
            while (!Player.Quitting && (line = input.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                string arg = parts.Length > 1 ? parts[1] : "";
                if (!Execute(parts[0].ToLowerInvariant(), arg)) Console.WriteLine("? " + line);
            }
            PlayerPrefs.Save();
        }

        /// <summary>One command; false when it is not understood.</summary>
        public static bool Execute(string command, string arg)
        {
            var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "wait": Frames(Mathf.RoundToInt(Number(a, 0) * 60f)); return true;
                case "frames": Frames((int)Number(a, 0)); return true;
                case "screen": Console.WriteLine(GUI.ScreenText()); return true;
                case "click":
                    if (!GUI.ClickText(arg)) Console.WriteLine("click: nothing drawn holds \"" + arg + "\"");
                    Frames(1);
                    return true;
                case "clickat": GUI.Click(Number(a, 0), Number(a, 1)); Frames(1); return true;
                case "type": GUI.Type(arg); Frames(1); return true;
                case "key":   // `key LeftShift+W 2` holds several keys together
                    var held = a.Length > 0 ? a[0].Split('+') : new string[0];
                    if (held.Length == 0 || !Array.TrueForAll(held, k => Input.SetKey(k, true))) return false;
                    Frames(Mathf.Max(1, Mathf.RoundToInt(Number(a, 1) * 60f)));
                    foreach (var k in held) Input.SetKey(k, false);
                    Frames(1);
                    return true;
                case "press":
                    if (!Input.PressKey(arg)) return false;
                    Frames(1);
                    return true;
                case "mouse": Input.MoveMouse(Number(a, 0), Number(a, 1)); Frames(1); return true;
                case "quit": Application.Quit(); return true;
            }
            return false;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !Player.Quitting; i++) Player.Frame();
        }

        private static float Number(string[] a, int i)
            => i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
    }
}
