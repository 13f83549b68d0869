// Stand-in for the game's prototype tables (Assembly-CSharp): LDB with a small vanilla table of
// items, recipes and techs, and the prototype types the plug-in reads. Plain, not the game's data.
using System;
using System.Collections.Generic;

public enum ERecipeType { None = 0, Smelt = 1, Refine = 3, Assemble = 4, Research = 15 }

public class Proto
{
    public int ID;
    public string Name;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private Dictionary<int, T> index = new Dictionary<int, T>();

    public T Select(int id) => index.TryGetValue(id, out var p) ? p : null;

    public bool Exist(int id) => index.ContainsKey(id);

    /// <summary>Rebuilds the id index after dataArray was replaced or grown.</summary>
    public void OnAfterDeserialize()
    {
        index = new Dictionary<int, T>();
        foreach (var p in dataArray) index[p.ID] = p;
    }
}

public class PrefabDesc
{
    public bool isStation;
    public int stationMaxItemKinds, stationMaxDroneCount;
    public long stationMaxEnergyAcc;
    public bool isPowerNode, isPowerCharger;
    public float powerConnectDistance, powerCoverRadius;
    public bool isPowerConsumer;
    public long workEnergyPerTick, idleEnergyPerTick;
    public bool isPowerGen, geothermal, windForcedPower;
    public long genEnergyPerTick;
    public bool isAssembler;
    public int assemblerSpeed;
    public ERecipeType assemblerRecipeType;
    public bool isLab, isInserter, isBelt;
    public int beltSpeed;
    public float anim_working_length = 1f, anim_prepare_length;
}

public class ItemProto : Proto
{
    public PrefabDesc prefabDesc;
    public bool CanBuild;

    /// <summary>The buildable item ids, listed by InitConstructableItems.</summary>
    public static int[] constructableIds = new int[0];

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void InitConstructableItems()
    {
        var ids = new List<int>();
        foreach (var item in LDB.items.dataArray)
            if (item.CanBuild && item.prefabDesc != null) ids.Add(item.ID);
        constructableIds = ids.ToArray();
    }
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items, ItemCounts, Results, ResultCounts;
}

public class TechProto : Proto
{
    public int[] UnlockRecipes = new int[0];
}

public static class LDB
{
    public static readonly ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static readonly ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static readonly ProtoSet<TechProto> techs = new ProtoSet<TechProto>();

    /// <summary>
    /// These tables are built once, from the fixed lists below, when LDB is first touched. The game
    /// loads its prototype sets from its own resource data instead, so an id that is not listed
    /// here is unknown to this stub.
    /// </summary>
    static LDB()
    {
        var it = new List<ItemProto>();
        void Item(int id, string name) => it.Add(new ItemProto { ID = id, Name = name });
        void Building(int id, string name, PrefabDesc desc) => it.Add(new ItemProto { ID = id, Name = name, prefabDesc = desc, CanBuild = true });
        Item(1000, "Water"); Item(1001, "Iron ore"); Item(1002, "Copper ore"); Item(1006, "Coal");
        Item(1007, "Crude oil"); Item(1101, "Iron ingot"); Item(1104, "Copper ingot"); Item(1109, "Graphite");
        Item(1114, "Refined oil"); Item(1120, "Hydrogen"); Item(1121, "Deuterium"); Item(1201, "Gear");
        Item(1202, "Magnetic coil"); Item(1301, "Circuit board"); Item(1501, "Solar sail");
        Item(1503, "Small carrier rocket");
        Item(6001, "Electromagnetic matrix"); Item(6002, "Energy matrix"); Item(6003, "Structure matrix");
        Item(6004, "Information matrix"); Item(6005, "Gravity matrix"); Item(6006, "Universe matrix");
        Building(2003, "Conveyor belt MK.III", new PrefabDesc { isBelt = true, beltSpeed = 5 });
        Building(2013, "Sorter MK.III", new PrefabDesc { isInserter = true, isPowerConsumer = true, workEnergyPerTick = 1000, idleEnergyPerTick = 100 });
        Building(2103, "Planetary Logistics Station", new PrefabDesc
        {
            isStation = true, stationMaxItemKinds = 4, stationMaxDroneCount = 50, stationMaxEnergyAcc = 60000000,
            isPowerConsumer = true, workEnergyPerTick = 100000, idleEnergyPerTick = 1000
        });
        Building(2202, "Wireless power tower", new PrefabDesc
        {
            isPowerNode = true, isPowerCharger = true, powerConnectDistance = 15f, powerCoverRadius = 5.5f,
            isPowerConsumer = true, workEnergyPerTick = 5000, idleEnergyPerTick = 100
        });
        Building(2203, "Wind turbine", new PrefabDesc { isPowerGen = true, windForcedPower = true, genEnergyPerTick = 5000 });
        Building(2213, "Geothermal power station", new PrefabDesc { isPowerGen = true, geothermal = true, genEnergyPerTick = 80000 });
        Building(2305, "Assembling machine Mk.III", new PrefabDesc
        {
            isAssembler = true, assemblerSpeed = 20000, assemblerRecipeType = ERecipeType.Assemble,
            isPowerConsumer = true, workEnergyPerTick = 18000, idleEnergyPerTick = 300
        });
        Building(2901, "Matrix lab", new PrefabDesc { isLab = true, isPowerConsumer = true, workEnergyPerTick = 8000, idleEnergyPerTick = 200 });
        Building(3002, "Laser turret", new PrefabDesc { isPowerConsumer = true, workEnergyPerTick = 50000, idleEnergyPerTick = 1000 });
        Building(3004, "Plasma turret", new PrefabDesc { isPowerConsumer = true, workEnergyPerTick = 100000, idleEnergyPerTick = 2000 });
        items.dataArray = it.ToArray();
        items.OnAfterDeserialize();

        var rs = new List<RecipeProto>();
        void Recipe(int id, string name, ERecipeType type, int time, int[] inputs, int[] inCounts, int[] outputs, int[] outCounts)
            => rs.Add(new RecipeProto { ID = id, Name = name, Type = type, TimeSpend = time, Items = inputs, ItemCounts = inCounts, Results = outputs, ResultCounts = outCounts });
        Recipe(1, "Iron ingot", ERecipeType.Smelt, 60, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 });
        Recipe(2, "Copper ingot", ERecipeType.Smelt, 60, new[] { 1002 }, new[] { 1 }, new[] { 1104 }, new[] { 1 });
        Recipe(5, "Gear", ERecipeType.Assemble, 60, new[] { 1101 }, new[] { 1 }, new[] { 1201 }, new[] { 1 });
        Recipe(6, "Magnetic coil", ERecipeType.Assemble, 60, new[] { 1101, 1104 }, new[] { 2, 1 }, new[] { 1202 }, new[] { 2 });
        Recipe(50, "Circuit board", ERecipeType.Assemble, 60, new[] { 1101, 1104 }, new[] { 2, 1 }, new[] { 1301 }, new[] { 2 });
        Recipe(9, "Electromagnetic matrix", ERecipeType.Research, 180, new[] { 1202, 1301 }, new[] { 1, 1 }, new[] { 6001 }, new[] { 1 });
        Recipe(16, "Plasma refining", ERecipeType.Refine, 240, new[] { 1007 }, new[] { 2 }, new[] { 1114, 1120 }, new[] { 2, 1 });
        Recipe(17, "Graphite", ERecipeType.Smelt, 120, new[] { 1006 }, new[] { 2 }, new[] { 1109 }, new[] { 1 });
        Recipe(59, "Graphite from crude", ERecipeType.Refine, 120, new[] { 1007 }, new[] { 3 }, new[] { 1109 }, new[] { 2 });
        recipes.dataArray = rs.ToArray();
        recipes.OnAfterDeserialize();

        techs.dataArray = new[] { new TechProto { ID = 1001, Name = "Electromagnetism", UnlockRecipes = new[] { 1, 2 } } };
        techs.OnAfterDeserialize();
    }
}
