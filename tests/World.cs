using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using DSPEasyBuildings;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSPEasyBuildings.Tests;

/// <summary>The loader's and the game's part, done once for the run: Awake, then the prototypes.
/// Each test starts a new game and builds through the game stand-in's own calls.</summary>
public static class World
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "dspeasy-tests-" + Environment.ProcessId);
    private static readonly StringBuilder Captured = new();
    private static readonly object Gate = new();

    static World()
    {
        Paths.ConfigPath = Path.Combine(Dir, "BepInEx", "config");
        GameConfig.gameSaveFolder = Path.Combine(Dir, "Save") + Path.DirectorySeparatorChar;
        Console.SetOut(new Tee(Console.Out));
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);
        ItemProto.InitConstructableItems();
    }

    /// <summary>Everything logged since the run started.</summary>
    public static string Log { get { lock (Gate) return Captured.ToString(); } }

    /// <summary>A new game; returns the factory of its rocky planet (or of the gas giant).</summary>
    public static PlanetFactory NewGame(int planetIndex = 1)
    {
        GameMain.Start();
        var f = GameMain.data.GetOrCreateFactory(GameMain.data.galaxy.stars[0].planets[planetIndex]);
        return f;
    }

    public static int Build(PlanetFactory f, int protoId, float x = 0f, float z = 0f)
        => f.AddEntityDataWithComponents(new EntityData { protoId = protoId, pos = new Vector3(x, 0f, z), rot = Quaternion.identity }, 0);

    public static void Serve(PlanetFactory f, float share) => f.powerSystem.networkServes[1] = share;

    /// <summary>Runs the game's ticks from the current tick on.</summary>
    public static void Tick(PlanetFactory f, int ticks)
    {
        for (var i = 0; i < ticks; i++)
        {
            GameMain.gameTick++;
            f.BeforeGameTick(GameMain.gameTick);
        }
    }

    /// <summary>Runs until (gameTick + entityId) % period == 0 has been ticked once more.</summary>
    public static void TickUntil(PlanetFactory f, int entityId, int period)
    {
        do Tick(f, 1); while ((GameMain.gameTick + entityId) % period != 0);
    }

    public static StationComponent Station(PlanetFactory f, int entityId) => f.transport.stationPool[f.entityPool[entityId].stationId];

    public static void Invoke(object target, string method, params object[] args)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

    /// <summary>Runs the start (the example) on a folder and returns its exit code and output.</summary>
    public static (int Code, string Output) RunExample(string dir)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{exe}\" \"{dir}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    private sealed class Tee(TextWriter inner) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value) { lock (Gate) Captured.Append(value); }
        public override void Write(string value) { lock (Gate) Captured.Append(value); }
        public override void WriteLine(string value) { lock (Gate) Captured.Append(value).Append('\n'); }
    }
}
