using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: `dotnet run --project Game -- sondurak|particles [--development]` registers that program's scene
/// with the stand-in's SceneManager, loads it and runs the player's commands from standard input.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string name = args.FirstOrDefault(a => !a.StartsWith("--"));
        if (name == "sondurak") SceneManager.Register("SonDurak", SonDurakScene.Build);
        else if (name == "particles") SceneManager.Register("AmbientParticlesDemo", ParticlesScene.Build);
        else
        {
            Console.WriteLine("usage: dotnet run --project Game -- sondurak|particles [--development]");
            return 2;
        }
        PlayerCommands.Start(typeof(Program).Assembly, args.Contains("--development"));
        PlayerCommands.Run(Console.In);
        return 0;
    }
}
