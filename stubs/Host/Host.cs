// Host example (stand-in for BepInEx's loader and the game's executable): the folders, the log,
// finding the [BepInPlugin] class and calling Load(), then starting a game and running frames.
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace StandInHost;

public static class Host
{
    private static StreamWriter logFile;

    /// <summary>Everything logged since the host started.</summary>
    public static readonly List<string> Log = new List<string>();
    public static bool Echo = true;

    /// <summary>BepInEx's part: DIR/BepInEx with its folders and log, then every plugin class in the assembly loaded.</summary>
    public static List<BasePlugin> Boot(string gameRoot, Assembly plugins)
    {
        Paths.SetGameRoot(gameRoot);
        logFile ??= new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
        ManualLogSource.LineWritten += Write;
        Engine.ErrorLogged += e => Write("[Error  :     Unity] " + e);
        var loaded = new List<BasePlugin>();
        foreach (var t in plugins.GetTypes())
        {
            if (t.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(t) || t.GetCustomAttribute<BepInPlugin>() == null) continue;
            var plugin = (BasePlugin)Activator.CreateInstance(t);
            plugin.Load();
            loaded.Add(plugin);
        }
        return loaded;
    }

    private static void Write(string line)
    {
        lock (Log) Log.Add(line);
        if (Echo) Console.WriteLine(line);
        logFile?.WriteLine(line);
    }

    /// <summary>The engine's part: the frames, with the keys pressed at the frames given.</summary>
    public static void Run(int frames, IReadOnlyDictionary<int, List<KeyCode>> presses = null)
    {
        for (int i = 1; i <= frames; i++)
        {
            if (presses != null && presses.TryGetValue(i, out var keys))
                foreach (var k in keys) Engine.Press(k);
            Engine.Frame();
        }
    }

    /// <summary>Runs frames until the city has loaded and play has begun; false if it did not within the limit.</summary>
    public static bool RunUntilPlaying(int maxFrames)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            Engine.Frame();
            if (CityConstructor.Instance.loadState == CityConstructor.LoadState.done) return true;
        }
        return false;
    }

    /// <summary>The overlay's last drawn text, without its colour tags.</summary>
    public static string OverlayText() =>
        string.Join("\n", GUI.LastDrawn.Select(t => System.Text.RegularExpressions.Regex.Replace(t, "<[^>]+>", "")));
}
