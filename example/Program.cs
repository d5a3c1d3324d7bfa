// The start: does the BepInEx loader's and the game's part for the plug-in, and no more. It loads the plug-in folder through the
// chainloader, runs the game's content loading, starts a run with DIO as the local player, a ground, one enemy 10 m ahead and a
// camera rig, then turns input lines into the player's keys, pad and aim while frames run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Static state shared by every command: Load must run before StartRun, which needs Survivor, and
/// the commands that touch Player need StartRun first.
/// </summary>
public static class Host
{
    /// <summary>
    /// One fixed step of 1/60 s; Steps turns seconds into frames by rounding, so 0.1 s is 6 frames
    /// and 0.5 s is 30.
    /// </summary>
    public const float Frame = 1f / 60f;
    public static SurvivorDef Survivor;
    public static CharacterBody Player;
    public static GameObject Display;
    /// <summary>
    /// Remembered from StartRun so that Select shows the display prefab in the same skin as the
    /// player.
    /// </summary>
    static int skin;
    public static readonly List<CharacterBody> Enemies = new();
    /// <summary>
    /// Every object the run creates, collected by Keep, so that EndRun destroys these and leaves
    /// the loaded content alone.
    /// </summary>
    static readonly List<GameObject> stage = new();
    /// <summary>
    /// Native export of xinput1_4.dll that takes a button mask and the left and right trigger
    /// values; the pad command and EndRun set it.
    /// </summary>
    [DllImport("xinput1_4.dll")] static extern void StandInSetPad(ushort buttons, byte leftTrigger, byte rightTrigger);

    // The loader's part: the plug-in folder through the chainloader; the game's part: content loading.
    public static void Load(string gameRoot, string pluginFolder)
    {
        Paths.GameRootPath = gameRoot;
        Chainloader.LoadPlugins(pluginFolder);
        ContentManager.LoadContent();
        // First throws InvalidOperationException when no survivor has this name; Main prints the
        // message and exits with 1.
        Survivor = ContentManager.survivorDefs.First(s => s.name == "EOHDioSurvivor");
    }

    // The game's part of a stage: ground, run, the local player's DIO with the chosen skin, camera rig and one enemy 10 m ahead.
    public static void StartRun(int skin)
    {
        Host.skin = skin;
        var ground = Keep(new GameObject("Ground") { layer = LayerIndex.world.intVal });
        // A 400 by 1 by 400 box centred half a metre down, so its top face lies at y = 0 and
        // bodies spawned at y = 1 start above it.
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        Keep(new GameObject("Run")).AddComponent<Run>();
        var master = Keep(new GameObject("PlayerMaster")).AddComponent<CharacterMaster>();
        master.bodyPrefab = Survivor.bodyPrefab; master.teamIndex = TeamIndex.Player;
        master.gameObject.AddComponent<PlayerCharacterMasterController>();
        LocalUser user = LocalUserManager.AddUser(master);
        Player = master.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
        Keep(Player.gameObject);
        Player.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skin);
        Player.inputBank.aimDirection = Vector3.forward;
        var rig = Keep(new GameObject("CameraRig")).AddComponent<CameraRigController>();
        rig.targetBody = Player; rig.localUserViewer = user;
        // The enemy stands at (0, 1, 10), and LookRotation(-forward) turns it to face back toward
        // the player at the origin.
        Spawn(0f, 10f);
        // Six unpaced frames (0.1 s) let the new objects run their first updates before any input
        // line is read.
        Steps(0.1f, false);
    }

    public static CharacterBody Spawn(float x, float z)
    {
        var master = Keep(new GameObject("EnemyMaster")).AddComponent<CharacterMaster>();
        // .Result waits for the asynchronous load to finish before the prefab is used.
        master.bodyPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/LemurianBody.prefab").Result;
        master.teamIndex = TeamIndex.Monster;
        master.gameObject.AddComponent<BaseAI>();
        var body = master.SpawnBody(new Vector3(x, 1f, z), Quaternion.LookRotation(-Vector3.forward));
        body.baseMaxHealth = 2000f;
        Keep(body.gameObject); Enemies.Add(body);
        return body;
    }

    static GameObject Keep(GameObject o) { stage.Add(o); return o; }

    // Leaving the stage: everything the run made goes, the loaded content stays.
    public static void EndRun()
    {
        // The if (o) test skips objects that are already destroyed, which Unity's overloaded bool
        // reports as false.
        foreach (GameObject o in stage) if (o) UnityEngine.Object.Destroy(o);
        stage.Clear(); Enemies.Clear(); LocalUserManager.ClearUsers(); StandInSetPad(0, 0, 0);
        // Releases every key that is still held, so the next run does not begin with keys down
        // from this one.
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) if (Input.GetKey(key)) Input.SetKey(key, false);
        // Unity destroys objects at the end of the frame, so one step makes the removals take
        // effect.
        Steps(Frame, false);
    }

    /// <summary>
    /// Advances round(seconds / Frame) frames, so anything under half a frame steps nothing. When
    /// paced, it sleeps until the wall clock since the call reaches frame × Frame, which holds 60
    /// frames per second without drift; unpaced, frames run as fast as they can.
    /// </summary>
    public static void Steps(float seconds, bool paced)
    {
        var clock = Stopwatch.StartNew();
        for (int frame = 1; frame <= Mathf.RoundToInt(seconds / Frame); frame++)
        {
            EngineHost.Step(Frame);
            if (paced) while (clock.Elapsed.TotalSeconds < frame * Frame) Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Case-insensitive, so "space" and "Space" both work; an unknown name throws
    /// ArgumentException.
    /// </summary>
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // One input line; false on quit.
    public static bool Do(string line, bool paced)
    {
        // Splits on runs of spaces; a blank line does nothing and keeps the loop going.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        switch (words[0])
        {
            // One frame follows each key change so the game reads it; press holds the key for
            // exactly one frame and releases it in a second frame.
            case "down": Input.SetKey(Key(words[1]), true); Steps(Frame, paced); break;
            case "up": Input.SetKey(Key(words[1]), false); Steps(Frame, paced); break;
            case "press": Input.SetKey(Key(words[1]), true); Steps(Frame, paced); Input.SetKey(Key(words[1]), false); Steps(Frame, paced); break;
            // Bits 1024 and 2048 of the mask stand for the left and right triggers: they are taken
            // out of the buttons and become 255 or 0. For example, "pad 3072" gives buttons 0 with
            // both triggers full, and "pad 4096" gives buttons 4096 with no triggers.
            case "pad": int mask = int.Parse(words[1]); StandInSetPad((ushort)(mask & ~(1024 | 2048)), (byte)((mask & 1024) != 0 ? 255 : 0), (byte)((mask & 2048) != 0 ? 255 : 0)); Steps(Frame, paced); break;
            case "aim": Player.inputBank.aimDirection = new Vector3(Number(words[1]), Number(words[2]), Number(words[3])); Steps(Frame, paced); break;
            case "wait": Steps(Number(words[1]), paced); break;
            case "status": Console.WriteLine(Status()); break;
            case "gui": Console.WriteLine(string.Join("\n", FrameRecord.Gui.Concat(FrameRecord.Camera).Select(l => "gui: " + l))); break;
            // hurt, status and gui advance no frame.
            case "hurt": Hurt(Number(words[1])); break;
            case "spawn": Spawn(Number(words[1]), Number(words[2])); Steps(Frame, paced); break;
            case "level": Player.level = Number(words[1]); Steps(Frame, paced); break;
            case "select": Select(); Steps(Frame, paced); break;
            case "quit": return false;
            default: Console.WriteLine("unknown input: " + line); break;
        }
        return true;
    }

    public static void Hurt(float damage)
    {
        // Finds the nearest living enemy to the player. If there is none, the damage has no
        // attacker and lands at the player's own core.
        var enemy = Enemies.Where(e => e && e.healthComponent.alive).OrderBy(e => Vector3.Distance(e.corePosition, Player.corePosition)).FirstOrDefault();
        float before = Player.healthComponent.health;
        Player.healthComponent.TakeDamage(new DamageInfo { attacker = enemy ? enemy.gameObject : null, damage = damage, position = enemy ? enemy.corePosition : Player.corePosition });
        Console.WriteLine($"hurt: DIO health {before:0.#} -> {Player.healthComponent.health:0.#}");
    }

    // The character-select screen's part: the survivor's display prefab, in the chosen skin, on a stage of its own.
    public static void Select()
    {
        // Made once at z = -100, away from the run, and put on the stage list. After EndRun
        // destroys it, !Display is true again, so the next select makes a new one.
        if (!Display) (Display = Keep(UnityEngine.Object.Instantiate(Survivor.displayPrefab, new Vector3(0f, 0f, -100f), Quaternion.identity))).GetComponent<ModelSkinController>().ApplySkin(skin);
        // The true argument includes inactive children; a line is printed for each direct child
        // and for any transform named TheWorldVisual or DioVisual.
        foreach (Transform t in Display.GetComponentsInChildren<Transform>(true))
            if (t.parent == Display.transform || t.name == "TheWorldVisual" || t.name == "DioVisual")
                Console.WriteLine($"select: {PathOf(t)} active={t.gameObject.activeInHierarchy} local={t.localPosition}");
    }

    static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

    public static string Status()
    {
        // The player comes first, then enemies in spawn order, and destroyed bodies are skipped.
        // Each line ends with every state machine's name and its state type, or none.
        var lines = new[] { Player }.Concat(Enemies).Where(b => b).Select(b =>
            $"status: {b.name} team={b.teamComponent.teamIndex} position={b.transform.position} health={b.healthComponent.health:0.#}/{b.healthComponent.fullHealth:0.#} " +
            string.Join(" ", b.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + (m.state?.GetType().Name ?? "none"))));
        return string.Join("\n", lines);
    }

    public static int Main(string[] args)
    {
        // Only "--skin N" as the first two arguments picks a skin; anything else uses 0.
        int skin = args.Length > 1 && args[0] == "--skin" ? int.Parse(args[1]) : 0;
        string root = Directory.GetCurrentDirectory();
        try { Load(root, Path.Combine(root, "BepInEx", "plugins", "EyesOfHeavenDio")); }
        catch (Exception e) { Console.WriteLine("Content loading failed: " + (e is System.Reflection.TargetInvocationException ? e.InnerException : e).Message); return 1; }
        StartRun(skin);
        var lines = new BlockingCollection<string>();
        // A background thread blocks on Console.ReadLine so frames keep running between lines; end
        // of input completes the queue.
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (true)
        {
            // Waits at most one frame (16 ms) for a line; without one, the game advances one paced
            // frame. IsCompleted turns true only once input has ended and every line has been
            // taken, so queued lines still run.
            if (lines.TryTake(out string line, (int)(Frame * 1000f))) { if (!Do(line, true)) break; }
            else if (lines.IsCompleted) break;
            else Steps(Frame, true);
        }
        return 0;
    }
}
