using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads a program's scene fresh in the stand-in player and drives it with the player's commands.</summary>
static class Stage
{
    static Stage()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sondurak-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
    }

    public static void Load(Action build)
    {
        Player.UnloadScene();
        build();
        PlayerCommands.Frames(2);
    }

    public static void Run(string command, string arg = "") => Assert.True(PlayerCommands.Execute(command, arg), command + " " + arg);

    public static string Screen => string.Join("\n", GUI.Items.Select(i => i.kind + " " + i.text + (i.state == null ? "" : " " + i.state)));

    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
}
