// Boots the plug-in once per test process the way the start does (chainloader, content), then gives each test a fresh run, unpaced.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    static bool loaded;
    public static string Root;

    public static void Begin(int skin = 0)
    {
        if (!loaded)
        {
            Root = Path.Combine(Path.GetTempPath(), "dio-tests-" + Environment.ProcessId);
            string plugins = Path.Combine(Root, "BepInEx", "plugins", "EyesOfHeavenDio");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "EyesOfHeavenDio.dll"), Path.Combine(plugins, "EyesOfHeavenDio.dll"), true);
            Host.Load(Root, plugins);
            loaded = true;
        }
        Host.EndRun();
        Host.StartRun(skin);
    }

    public static void Run(params string[] lines) { foreach (string line in lines) Host.Do(line, false); }
}
