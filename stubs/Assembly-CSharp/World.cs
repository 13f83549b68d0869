// Stand-in for the game's world, player, history, statistics and save files (Assembly-CSharp).
// GameMain.Start makes a new game of one star with a gas giant and a rocky planet orbiting it; the
// save writes the world as JSON into <gameSaveFolder><name>.dsp and reads it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;

public struct AstroData
{
    public VectorLF3 uPos;
    public Quaternion uRot;
}

public class StarData
{
    public int index, astroId, planetCount;
    public VectorLF3 uPosition;
    public PlanetData[] planets;
}

public class PlanetData
{
    public int id, astroId, waterItemId;
    public string name;
    public StarData star;
    public PlanetData orbitAroundPlanet;
    public PlanetFactory factory;
    public VectorLF3 uPosition;
    public int[] gasItems;
}

public class GalaxyData
{
    public StarData[] stars;
    public AstroData[] astrosData = new AstroData[1000];
    public PlanetFactory[] astrosFactory = new PlanetFactory[1000];
}

public class Mecha
{
    public double coreEnergy, coreEnergyCap = 1.2e9;
}

public class Player
{
    /// <summary>The planet the player stands on; 0 in space. <see cref="position"/> is local to it.</summary>
    public int planetId;
    public Vector3 position;
    public Mecha mecha = new Mecha();
    public StorageComponent package = new StorageComponent();

    /// <summary>Shows the "+N item" popup; there is no UI here.</summary>
    public void NotifyPackageAddItem(int itemId, int count, int inc) { }
}

public struct TechState
{
    public bool unlocked;
    public long hashUploaded;
}

public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public float blastDamageScale = 1f, energyDamageScale = 1f, combatShipDamageRatio = 1f;

    public bool RecipeUnlocked(int recipeId) => recipeUnlocked.Contains(recipeId);

    public void UnlockRecipe(int recipeId) => recipeUnlocked.Add(recipeId);

    public void Export(BinaryWriter w) => w.Write(JsonSerializer.Serialize(this, GameData.Json));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        var saved = JsonSerializer.Deserialize<GameHistoryData>(r.ReadString(), GameData.Json);
        techStates = saved.techStates;
        recipeUnlocked = saved.recipeUnlocked;
        blastDamageScale = saved.blastDamageScale;
        energyDamageScale = saved.energyDamageScale;
        combatShipDamageRatio = saved.combatShipDamageRatio;
    }
}

public class FactoryProductionStat
{
    public int[] productRegister = new int[12000], consumeRegister = new int[12000];
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0];
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
}

public class GameData
{
    /// <summary>Save format: public fields only, shared objects kept as references.</summary>
    internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        IncludeFields = true,
        ReferenceHandler = ReferenceHandler.Preserve,
        MaxDepth = 256,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Kind != JsonTypeInfoKind.Object) return;
                    for (int i = info.Properties.Count - 1; i >= 0; i--)
                        if (info.Properties[i].AttributeProvider is PropertyInfo) info.Properties.RemoveAt(i);
                }
            }
        }
    };

    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public GalaxyData galaxy;
    public SpaceSector spaceSector = new SpaceSector();
    public Player mainPlayer = new Player();
    [JsonIgnore] public GameHistoryData history = new GameHistoryData();
    public GameStatData statistics = new GameStatData();
    public DysonSphere[] dysonSpheres = new DysonSphere[0];

    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory != null) return planet.factory;
        var f = new PlanetFactory { index = factoryCount, planetId = planet.id, planet = planet, skillSystem = spaceSector.skillSystem };
        f.transport = new PlanetTransport { factory = f, planet = planet };
        f.powerSystem = new PowerSystem { factory = f };
        f.factorySystem = new FactorySystem { factory = f };
        f.factoryStorage = new FactoryStorage();
        Pools.Fit(ref factories, factoryCount);
        factories[factoryCount++] = f;
        var stats = statistics.production;
        Pools.Fit(ref stats.factoryStatPool, f.index);
        stats.factoryStatPool[f.index] = new FactoryProductionStat();
        galaxy.astrosFactory[planet.astroId] = f;
        planet.factory = f;
        return f;
    }

    public void Export(BinaryWriter w)
    {
        // The tick is written first, then the world as a JSON string, then the history and each
        // factory's stations as JSON strings of their own. Import reads them back in that same
        // order. The game's save files use the game's own binary layout, so neither one can read
        // the other's saves.
        w.Write(GameMain.gameTick);
        w.Write(JsonSerializer.Serialize(this, Json));
        history.Export(w);
        for (int i = 0; i < factoryCount; i++) factories[i].transport.Export(w);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        GameMain.gameTick = r.ReadInt64();
        var saved = JsonSerializer.Deserialize<GameData>(r.ReadString(), Json);
        factories = saved.factories;
        factoryCount = saved.factoryCount;
        galaxy = saved.galaxy;
        spaceSector = saved.spaceSector;
        mainPlayer = saved.mainPlayer;
        statistics = saved.statistics;
        dysonSpheres = saved.dysonSpheres;
        history.Import(r);
        for (int i = 0; i < factoryCount; i++)
        {
            var f = factories[i];
            f.transport = new PlanetTransport { factory = f, planet = f.planet };
            f.transport.Import(r);
        }
    }
}

public static class GameMain
{
    public static GameData data;
    public static long gameTick;
    public static Player mainPlayer => data?.mainPlayer;
    public static GameHistoryData history => data?.history;
    public static GameStatData statistics => data?.statistics;

    /// <summary>Starts a new game: one star, a gas giant and a rocky planet that orbits it, with the player on the rocky planet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Start()
    {
        gameTick = 0;
        // The star and the two planets are always the same fixed pair here. The game instead
        // builds a new game's stars and planets from its seed.
        var star = new StarData { index = 0, astroId = 100, planetCount = 2 };
        var giant = new PlanetData { id = 101, astroId = 101, name = "Gas giant", star = star, gasItems = new[] { 1120, 1121 }, uPosition = new VectorLF3(40000d, 0d, 0d) };
        var rocky = new PlanetData { id = 102, astroId = 102, name = "Rocky planet", star = star, orbitAroundPlanet = giant, waterItemId = 1000, uPosition = new VectorLF3(40000d, 0d, 3000d) };
        star.planets = new[] { giant, rocky };
        var galaxy = new GalaxyData { stars = new[] { star } };
        galaxy.astrosData[100] = new AstroData { uRot = Quaternion.identity };
        galaxy.astrosData[101] = new AstroData { uPos = giant.uPosition, uRot = Quaternion.identity };
        galaxy.astrosData[102] = new AstroData { uPos = rocky.uPosition, uRot = Quaternion.identity };
        data = new GameData { galaxy = galaxy, dysonSpheres = new DysonSphere[1] };
        data.mainPlayer.planetId = rocky.id;
    }
}

public static class GameConfig
{
    /// <summary>The save folder, ending with a separator.</summary>
    public static string gameSaveFolder = "Save" + Path.DirectorySeparatorChar;
}

public static class GameSave
{
    public const string AutoSaveTmp = "_autosave_tmp", AutoSave0 = "_autosave_0", AutoSave1 = "_autosave_1",
        AutoSave2 = "_autosave_2", AutoSave3 = "_autosave_3";

    private static string PathOf(string saveName) => GameConfig.gameSaveFolder + saveName + ".dsp";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        if (GameMain.data == null) return false;
        Directory.CreateDirectory(GameConfig.gameSaveFolder);
        using (var w = new BinaryWriter(File.Create(PathOf(saveName)))) GameMain.data.Export(w);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        if (!File.Exists(PathOf(saveName))) return false;
        var data = new GameData();
        using (var r = new BinaryReader(File.OpenRead(PathOf(saveName)))) data.Import(r);
        GameMain.data = data;
        return true;
    }

    /// <summary>Saves to the tmp slot, then rotates tmp, 0, 1, 2, 3.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AutoSave()
    {
        if (!SaveCurrentGame(AutoSaveTmp)) return;
        if (File.Exists(PathOf(AutoSave3))) File.Delete(PathOf(AutoSave3));
        if (File.Exists(PathOf(AutoSave2))) File.Move(PathOf(AutoSave2), PathOf(AutoSave3));
        if (File.Exists(PathOf(AutoSave1))) File.Move(PathOf(AutoSave1), PathOf(AutoSave2));
        if (File.Exists(PathOf(AutoSave0))) File.Move(PathOf(AutoSave0), PathOf(AutoSave1));
        File.Move(PathOf(AutoSaveTmp), PathOf(AutoSave0));
    }
}
