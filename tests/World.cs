// Test helper: loads the plug-in once per test process through the host example, as BepInEx
// does, with a settings file written before the load, then starts a small city and plays it.
using System.Text.RegularExpressions;
using SODPerformance;
using StandInHost;
using UnityEngine;
using Xunit;

// One worker thread runs every test, so the thread that loaded the plug-in stays the game's main thread.
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace SODPerformance.Tests;

internal static class World
{
    internal const string City = "Test City", Seed = "7";
    internal static string Root;
    internal static BepInEx.Unity.IL2CPP.BasePlugin Plugin;
    private static bool started;

    /// <summary>Settings that only take effect at load, written into the .cfg beforehand.</summary>
    private const string Settings = "[General]\nConfigVersion = 9\n\n[Profiler]\nEnabled = true\nCatchAiSpikes = true\nCatchMovementSpikes = true\nAiSpikeMs = 1\nSamplingProfiler = true\n";

    internal static void Start()
    {
        if (started)
        {
            Assert.Equal(LoadProfiler.MainThreadId, Environment.CurrentManagedThreadId);
            return;
        }
        started = true;
        Root = Path.Combine(Path.GetTempPath(), "sodperf-tests-" + Environment.ProcessId);
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(ConfigPath, Settings);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        Host.Echo = false;
        Plugin = Host.Boot(Root, typeof(SODPerformance.Plugin).Assembly).Single();
        NewGame();
    }

    internal static string ConfigPath => Path.Combine(Root, "BepInEx", "config", SODPerformance.Plugin.Guid + ".cfg");

    internal static void NewGame()
    {
        CityConstructor.NewGame(City, Seed, 120, 40);
        Assert.True(Host.RunUntilPlaying(200), "the city did not load");
        // The plug-in sees play begin, and closes the load, on the next frame.
        Assert.True(Until(() => !LoadProfiler.Loading, 10));
    }

    internal static void Frames(int n) => Host.Run(n);

    internal static void Press(KeyCode key)
    {
        Engine.Press(key);
        Engine.Frame();
    }

    /// <summary>Runs frames until the condition holds, at most the given number.</summary>
    internal static bool Until(Func<bool> condition, int maxFrames)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            Engine.Frame();
        }
        return condition();
    }

    internal static int LogCount(string pattern)
    {
        lock (Host.Log) return Host.Log.Count(l => Regex.IsMatch(l, pattern));
    }

    internal static string Report()
    {
        Press(PerfConfig.ReportKey.Value);
        string path = Path.Combine(Root, "BepInEx", "SODPerformance");
        return File.ReadAllText(Directory.GetFiles(path, "report-2*.txt").OrderBy(File.GetLastWriteTimeUtc).Last());
    }
}
