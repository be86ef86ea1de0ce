/*
 * Checks the plugin's start-up from the outside: the log lines it writes once, a config file with
 * one line per setting, and that a second Plugin loaded in the same process logs that it stays off
 * and does not load again.
 */
using BepInEx.Configuration;
using SODPerformance;
using Xunit;

namespace SODPerformance.Tests;

public class LoadTests
{
    // The load line, the install lines, every setting in the file, and a second copy stays off.
    [Fact]
    public void LoadLogsWritesEverySettingAndASecondCopyStaysOff()
    {
        World.Start();
        Assert.Equal(1, World.LogCount(@"SOD Performance 1\.0\.0 loaded as BepInEx plugin\. Optimizations ON\. Keys: F8=overlay, F7=report, F10=optimizations on/off\."));
        Assert.Equal(1, World.LogCount("Breaker lookup index installed"));
        Assert.Equal(1, World.LogCount(@"Profiler: \d+/\d+ sections hooked"));

        // Every static non-public field of PerfConfig whose type derives from ConfigEntryBase
        // counts as one setting.
        var keys = typeof(PerfConfig).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).Select(f => f.GetValue(null)).ToList();
        var text = File.ReadAllText(World.ConfigPath);
        // Counts lines shaped "Name = value" with a non-space value. Comment and section lines do
        // not start with a word character, so they are not counted.
        Assert.Equal(keys.Count, System.Text.RegularExpressions.Regex.Matches(text, @"(?m)^\w+ = \S").Count);

        // A second Load in the same process must not log a second "loaded" line.
        new Plugin().Load();
        Assert.Equal(1, World.LogCount(@"is already running \(BepInEx plugin: .*\); this copy stays off"));
        Assert.Equal(1, World.LogCount("loaded as BepInEx plugin"));
    }
}
