using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads a program's scene fresh in the stand-in player and drives it with the player's commands.</summary>
static class Stage
{
    static Stage()
    {
        // Each process gets its own data folder, so saved prefs never mix between runs.
        var dir = Path.Combine(Path.GetTempPath(), "sondurak-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        // The static constructor runs before any Stage member is used, so the path is set before
        // any scene reads it.
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
        SceneManager.Register("SonDurak", SonDurakScene.Build);
        SceneManager.Register("AmbientParticlesDemo", ParticlesScene.Build);
    }

    /// <summary>Loads a program's scene as the start does and runs its first frames.</summary>
    public static void Load(string scene)
    {
        SceneManager.LoadScene(scene);
        // The load takes effect at the end of the frame, and two more frames then let the new
        // objects start.
        SceneManager.EndFrame();
        PlayerCommands.Frames(2);
    }

    /// <summary>
    /// The message names the failing command and its argument.
    /// </summary>
    public static void Run(string command, string arg = "") => Assert.True(PlayerCommands.Execute(command, arg), command + " " + arg);

    public static string Screen => string.Join("\n", GUI.Items.Select(i => i.kind + " " + i.text + (i.state == null ? "" : " " + i.state)));

    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

    /// <summary>Runs the game (holding the key, when one is given) a quarter second at a time until done, at most
    /// max seconds.</summary>
    public static void Until(Func<bool> done, float max, string key = null)
    {
        // Done is checked before each quarter-second step, and the final assert fails if max runs
        // out.
        for (float t = 0f; t < max && !done(); t += 0.25f)
            Run(key == null ? "wait" : "key", key == null ? "0.25" : key + " 0.25");
        Assert.True(done());
    }
}

/// <summary>Son Durak's scene, as `dotnet run --project Game -- sondurak` starts it.</summary>
static class SonDurakStage
{
    /// <summary>A fresh start: the network shut down, every object of an earlier test gone, the scene built
    /// and woken; without the splash, the menus come up on the title page as after a return to the main menu.</summary>
    public static void Start(bool splash = false)
    {
        // The field is set by name, so renaming it breaks this line; true means the splash counts
        // as already shown.
        typeof(SonDurak.MenuUI).GetField("splashShown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, !splash);
        Unity.Netcode.NetworkManager.Singleton?.Shutdown();
        // A copy is taken because destroying objects changes the live list.
        foreach (var go in GameObject.live.ToArray()) UnityEngine.Object.DestroyImmediate(go);
        Stage.Load("SonDurak");
    }

    /// <summary>Turns the local player's view onto a point with the mouse, as a player turns.</summary>
    public static void LookAt(Vector3 point)
    {
        var me = SonDurak.PlayerController.Local;
        var to = point - me.Head.position;
        float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        // Pitch is negated because a positive pitch in Unity looks down.
        float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
        float s = SonDurak.GameUI.MouseSensitivity, invert = SonDurak.GameSettings.InvertY ? -1f : 1f;
        // DeltaAngle takes the shorter turn, so 350 to 10 gives 20, not -340; dividing by the
        // sensitivity turns degrees into mouse units, and invert undoes InvertY.
        Stage.Run("mouse", FormattableString.Invariant($"{Mathf.DeltaAngle(me.transform.eulerAngles.y, yaw) / s} {(me.HeadPitch.Value - pitch) / s * invert}"));
        Stage.Run("frames", "1");
    }

    /// <summary>Stands the local player at 'at' (null: where it stands) and turns the view onto 'target' with the mouse.</summary>
    public static SonDurak.PlayerController Face(Vector3? at, Vector3 target)
    {
        var me = SonDurak.PlayerController.Local;
        Stage.Run("frames", "1");   // a seat or the wheel just left puts the player down first
        if (at != null)
        {
            var cc = me.GetComponent<CharacterController>();
            // An enabled CharacterController would override a position set directly, so it is
            // switched off for the move.
            cc.enabled = false;
            me.transform.position = at.Value;
            cc.enabled = true;
        }
        Stage.Run("frames", "2");
        LookAt(target);
        return me;
    }

    /// <summary>From the start: host a local room through the play page and start the round with Enter.</summary>
    public static SonDurak.BusState HostRound()
    {
        Start();
        SonDurak.GameBootstrap.Instance.HostLocal();
        // A few frames let the host come up before Enter is pressed.
        PlayerCommands.Frames(5);
        Stage.Run("press", "Enter");
        Stage.Run("wait", "1");
        return SonDurak.BusState.Instance;
    }
}
