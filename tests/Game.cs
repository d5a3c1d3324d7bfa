// Boots the plug-in once per test process the way the start does (chainloader, content), then gives each test a fresh run, unpaced.
using System;
using System.IO;
using System.Linq;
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

    // The example's lines, with what the plug-in logged meanwhile.
    public static string Logged(params string[] lines)
    {
        var log = new StringWriter(); TextWriter console = Console.Out;
        Console.SetOut(log);
        try { Run(lines); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    public static RoR2.EntityStateMachine Weapon(RoR2.CharacterBody body = null) => (body ?? Host.Player).GetComponents<RoR2.EntityStateMachine>().First(m => m.customName == "Weapon");

    // The move panel's cooldown cell of a row: the label after the row's name.
    public static string Cooldown(string move) => UnityEngine.FrameRecord.Gui.SkipWhile(l => !l.Contains(move)).Skip(1).First();
}
