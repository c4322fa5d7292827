// The start: does the loader's and the game's part for the mod, on a script file (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Runs one script file through a ScriptHost, each line in file order, then prints the enemy
/// report.
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns 2 when there is not exactly one argument, 1 when a script line is malformed or the
    /// file can't be read, and 0 after the report; any other exception is not caught here.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: BlackFlashExample SCRIPT");
            return 2;
        }
        try
        {
            var host = new ScriptHost();
            // A bad line stops the script at that line, so Report runs only when every line was
            // accepted.
            foreach (string line in File.ReadAllLines(args[0])) host.Run(line);
            host.Report();
            return 0;
        }
        catch (Exception e) when (e is FormatException || e is IOException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

/// <summary>
/// Keeps the scene state from one script line to the next: the rig's two hands and its inputs,
/// which each scene line sets, and the enemies placed since then. Commands that use a hand need a
/// scene line first.
/// </summary>
public class ScriptHost
{
    /// <summary>
    /// One frame at 60 frames a second; Wait turns seconds into a count of these.
    /// </summary>
    private const float FrameTime = 1f / 60f;
    public readonly MelonMod Mod;
    /// <summary>
    /// Enemies in the order they were placed, which is the order Report numbers them from 1; each
    /// scene line empties it.
    /// </summary>
    public readonly List<StickHealth> Enemies = new List<StickHealth>();
    private HVRHexaBodyInputs inputs;
    private readonly Dictionary<string, Transform> hands = new Dictionary<string, Transform>();
    /// <summary>
    /// The build index passed to the mod's scene hook: 0 for the first scene, then one more for
    /// each scene after it.
    /// </summary>
    private int buildIndex;

    // The loader's part: the mod is the type that its assembly's MelonInfo attribute names.
    public ScriptHost()
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BlackFlashMod.dll"));
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new FormatException("BlackFlashMod.dll has no MelonInfo");
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
    }

    public void Run(string line)
    {
        // Drops everything from the first # on, then splits on any whitespace and drops empty
        // words; e.g. 'hand R 0 1.6 1.45  # near' gives five words. A blank line or a comment-only
        // line does nothing.
        string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        // Each case checks its word count in its when clause, so a known command with the wrong
        // count falls to the default and throws.
        switch (w[0])
        {
            // Without a rig name, the rig is named 'Hexa4Rig26.10.23'.
            case "scene" when w.Length is 2 or 3: LoadScene(w[1], w.Length == 3 ? w[2] : "Hexa4Rig26.10.23"); break;
            case "enemy" when w.Length == 4: PlaceEnemy(Vector(w, 1)); break;
            case "hand" when w.Length == 5: Hand(w[1]).position = Vector(w, 2); break;
            // 'press R' alone holds all three buttons; 'press R trigger grip' holds just those two
            // and lets go of the third.
            case "press" when w.Length >= 2: Hold(w[1], w.Length == 2 ? Buttons : w.Skip(2).ToArray()); break;
            case "release" when w.Length == 2: Hold(w[1], Array.Empty<string>()); break;
            case "wait" when w.Length == 2: Wait(Number(w[1])); break;
            case "show" when w.Length == 1: Show(); break;
            default: throw new FormatException("not a script line: " + line);
        }
    }

    /// <summary>
    /// Replaces the whole scene: it destroys every live object and empties the enemy list, then
    /// builds a new rig with the left hand at (-0.3, 1.2, 0.3), the right at (0.3, 1.2, 0.3) and a
    /// grabbable head at (0, 1.7, 0). Only after that is the mod told of the scene, so the rig is
    /// already in place when its hook runs.
    /// </summary>
    private void LoadScene(string sceneName, string rigName)
    {
        foreach (var go in Object.FindObjectsOfType<GameObject>()) Object.Destroy(go);
        Enemies.Clear();
        var rig = new GameObject(rigName);
        inputs = rig.AddComponent<HVRHexaBodyInputs>();
        hands["L"] = Part(rig, "Physics LeftHand", new Vector3(-0.3f, 1.2f, 0.3f)).transform;
        hands["R"] = Part(rig, "Physics RightHand", new Vector3(0.3f, 1.2f, 0.3f)).transform;
        hands["L"].gameObject.AddComponent<HVRHandGrabber>();
        hands["R"].gameObject.AddComponent<HVRHandGrabber>();
        var head = Part(rig, "Head", new Vector3(0f, 1.7f, 0f));
        head.AddComponent<HVRGrabbable>();
        head.AddComponent<Collider>();
        Mod.OnSceneWasLoaded(buildIndex++, sceneName);
    }

    /// <summary>
    /// Builds an enemy whose root stands at the given point, with 100 health and Pelvis, UpperChest
    /// and Head parts 0.9, 1.3 and 1.6 above it; each part is grabbable and has a collider and a
    /// body. E.g. 'enemy 0 0 1.5' puts the head at (0, 1.6, 1.5).
    /// </summary>
    private void PlaceEnemy(Vector3 at)
    {
        var root = new GameObject("Enemy");
        root.transform.position = at;
        var health = root.AddComponent<StickHealth>();
        health.health = 100f;
        foreach (var (name, height) in new[] { ("Pelvis", 0.9f), ("UpperChest", 1.3f), ("Head", 1.6f) })
        {
            var part = Part(root, name, new Vector3(0f, height, 0f));
            part.AddComponent<HVRGrabbable>();
            part.AddComponent<Collider>();
            part.AddComponent<Rigidbody>();
        }
        Enemies.Add(health);
    }

    /// <summary>
    /// Sets the parent before the local position, so the offset is measured from the parent; e.g. a
    /// parent at (0, 0, 1.5) and an offset of (0, 1.6, 0) give a world position of (0, 1.6, 1.5).
    /// </summary>
    private static GameObject Part(GameObject parent, string name, Vector3 offset)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = offset;
        return go;
    }

    /// <summary>
    /// Only L and R are keys, and only after a scene line; any other side, or any hand before the
    /// first scene, gives a FormatException.
    /// </summary>
    private Transform Hand(string side) =>
        hands.TryGetValue(side, out var hand) ? hand : throw new FormatException("no hand " + side + " (L or R, after a scene)");

    private static readonly string[] Buttons = { "trigger", "grip", "secondary" };

    // Holds the named buttons of that hand's controller and lets go of the others.
    private void Hold(string side, string[] buttons)
    {
        // Hand throws for a side that is neither L nor R, so any hand that is not the left one is
        // the right one.
        HVRController c = Hand(side) == hands["L"] ? inputs.LeftController : inputs.RightController;
        // Every name is checked before any state changes, so a line with a bad button leaves all
        // buttons as they were.
        foreach (string b in buttons.Except(Buttons)) throw new FormatException("not a button: " + b);
        c.TriggerButtonState.Active = buttons.Contains("trigger");
        c.GripButtonState.Active = buttons.Contains("grip");
        c.SecondaryButtonState.Active = buttons.Contains("secondary");
    }

    // The game's frames: time moves on, then the mod's OnUpdate, then the coroutines.
    public void Wait(float seconds)
    {
        // E.g. 0.5 s gives 30 frames and 0.1 s gives 6; a wait under half a frame, or a negative
        // one, runs no frame.
        int frames = (int)Math.Round(seconds / FrameTime);
        for (int frame = 0; frame < frames; frame++)
        {
            // deltaTime is set before the mod's update, so the update and the coroutine step both
            // see one frame of time.
            Time.deltaTime = FrameTime;
            Mod.OnUpdate();
            MelonCoroutines.Step();
        }
    }

    /// <summary>
    /// Prints one line that lists the live objects by name with their counts, in the order each
    /// name first appears, then one line for each light with its world position.
    /// </summary>
    private static void Show()
    {
        var objects = Object.FindObjectsOfType<GameObject>();
        Console.WriteLine("show: " + string.Join(", ", objects.GroupBy(go => go.name).Select(g => g.Key + " x" + g.Count())));
        foreach (var light in Object.FindObjectsOfType<Light>())
            Console.WriteLine($"show: light {light.name} intensity={light.intensity:F2} range={light.range:F2} at {light.transform.position}");
    }

    /// <summary>
    /// Prints one line per enemy, numbered from 1, with its root position, its health and the speed
    /// of its Head part's body; every enemy needs that part.
    /// </summary>
    public void Report()
    {
        for (int i = 0; i < Enemies.Count; i++)
        {
            var head = Enemies[i].transform.Find("Head").GetComponent<Rigidbody>();
            Console.WriteLine($"Enemy {i + 1} at {Enemies[i].transform.position}: health={Enemies[i].health:F1} head speed={Vector3.Distance(head.velocity, Vector3.zero):F1}");
        }
    }

    /// <summary>
    /// Reads three numbers starting at word index from; e.g. from = 2 in 'hand R 0 1.6 1.45' gives
    /// (0, 1.6, 1.45).
    /// </summary>
    private static Vector3 Vector(string[] w, int from) => new Vector3(Number(w[from]), Number(w[from + 1]), Number(w[from + 2]));
    /// <summary>
    /// Uses the invariant culture, so '1.5' parses the same on any machine; text that is not a
    /// number throws a FormatException, which Main reports.
    /// </summary>
    private static float Number(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
}
