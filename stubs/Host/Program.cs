// Host example: dotnet run --project stubs/Host -- --root DIR [--frames N] [--citizens N]
// [--rooms N] [--city NAME] [--seed S] [--press FRAME:KEY]...
using System.Reflection;
using StandInHost;
using UnityEngine;

string root = null, city = "Stand-in City", seed = "1";
int frames = 3000, citizens = 300, rooms = 120;
var presses = new Dictionary<int, List<KeyCode>>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string v = args[i + 1];
    switch (args[i])
    {
        case "--root": root = v; break;
        case "--frames": frames = int.Parse(v); break;
        case "--citizens": citizens = int.Parse(v); break;
        case "--rooms": rooms = int.Parse(v); break;
        case "--city": city = v; break;
        case "--seed": seed = v; break;
        case "--press":
            var parts = v.Split(':');
            int at = int.Parse(parts[0]);
            if (!presses.ContainsKey(at)) presses[at] = new List<KeyCode>();
            presses[at].Add(Enum.Parse<KeyCode>(parts[1], true));
            break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
if (root == null)
{
    Console.Error.WriteLine("usage: Host --root DIR [--frames N] [--citizens N] [--rooms N] [--city NAME] [--seed S] [--press FRAME:KEY]...");
    return 2;
}

root = Path.GetFullPath(root);
var started = DateTime.Now.AddSeconds(-1);
// The plug-in is loaded from the single SODPerformance.dll beside this host. BepInEx instead loads
// the plugin assemblies it finds under BepInEx/plugins.
var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SODPerformance.dll"));
Host.Boot(root, plugin);
CityConstructor.NewGame(city, seed, citizens, rooms);
Host.Run(frames, presses);

Console.WriteLine();
Console.WriteLine("==== Overlay (last drawn) ====");
Console.WriteLine(Host.OverlayText());
var reports = Path.Combine(root, "BepInEx", "SODPerformance");
if (Directory.Exists(reports))
    foreach (var f in Directory.GetFiles(reports, "report-*.txt").Where(f => File.GetLastWriteTime(f) >= started).OrderBy(f => f))
    {
        Console.WriteLine();
        Console.WriteLine("==== " + f + " ====");
        Console.WriteLine(File.ReadAllText(f));
    }
return 0;
