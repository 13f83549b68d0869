// Stand-in for the game's planet factory (Assembly-CSharp): entities with their components, veins,
// the factory system's labs, assemblers and sorters, and storages. Plain, for the plug-in to run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using UnityEngine;

public struct EntityData
{
    public int id, protoId;
    public Vector3 pos;
    public Quaternion rot;
    public int stationId, powerConId, powerNodeId, powerGenId, labId, assemblerId, inserterId;
}

public struct AnimData
{
    public float working_length, prepare_length;
}

public struct VeinData
{
    public int id, productId, amount;
    public short groupIndex;
}

internal static class Pools
{
    /// <summary>Grows arr (doubling) so that index fits.</summary>
    public static void Fit<T>(ref T[] arr, int index)
    {
        if (index < arr.Length) return;
        var n = Math.Max(index + 1, arr.Length * 2);
        Array.Resize(ref arr, n);
    }
}

public class PlanetFactory
{
    public int index, planetId;
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[64];
    public AnimData[] entityAnimPool = new AnimData[64];
    public int entityCursor = 1, entityCount;
    public VeinData[] veinPool = new VeinData[16];
    public int veinCursor = 1;
    public EnemyData[] enemyPool = new EnemyData[16];
    public int enemyCursor = 1;
    [JsonIgnore] public PlanetTransport transport;
    public PowerSystem powerSystem;
    public FactorySystem factorySystem;
    public FactoryStorage factoryStorage;
    public SkillSystem skillSystem;
    public DysonSphere dysonSphere;

    public int AddVeinData(VeinData vein)
    {
        int id = veinCursor++;
        Pools.Fit(ref veinPool, id);
        vein.id = id;
        veinPool[id] = vein;
        return id;
    }

    /// <summary>Vein groups only feed the planet's UI totals, which this stand-in has none of.</summary>
    public void RecalculateVeinGroup(int index) { }

    /// <summary>Adds an entity and creates its components from the item's PrefabDesc.</summary>
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        int id = entityCursor++;
        Pools.Fit(ref entityPool, id);
        Pools.Fit(ref entityAnimPool, id);
        entity.id = id;
        entityPool[id] = entity;
        entityCount++;
        var desc = LDB.items.Select(entity.protoId)?.prefabDesc;
        if (desc == null) return id;
        entityAnimPool[id] = new AnimData { working_length = desc.anim_working_length, prepare_length = desc.anim_prepare_length };
        ref var e = ref entityPool[id];
        if (desc.isPowerConsumer) e.powerConId = powerSystem.NewConsumerComponent(id, desc.workEnergyPerTick, desc.idleEnergyPerTick);
        if (desc.isPowerNode)
        {
            e.powerNodeId = powerSystem.NewNodeComponent(id, desc.powerConnectDistance, desc.powerCoverRadius);
            powerSystem.nodePool[e.powerNodeId].isCharger = desc.isPowerCharger;
            powerSystem.nodePool[e.powerNodeId].idleEnergyPerTick = (int)desc.idleEnergyPerTick;
        }
        if (desc.isPowerGen) e.powerGenId = powerSystem.NewGeneratorComponent(id, desc);
        if (desc.isStation) e.stationId = transport.NewStationComponent(id, e.powerConId, desc).id;
        if (desc.isLab) e.labId = factorySystem.NewLabComponent(id, true);
        if (desc.isAssembler) e.assemblerId = factorySystem.NewAssemblerComponent(id, desc.assemblerSpeed, desc.assemblerRecipeType);
        if (desc.isInserter) e.inserterId = factorySystem.NewInserterComponent(id);
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        ref var e = ref entityPool[id];
        if (e.stationId > 0)
        {
            // A demolished station's goods go to the player's package.
            foreach (var store in transport.stationPool[e.stationId].storage)
                if (store.itemId > 0 && store.count > 0) GameMain.mainPlayer?.package.AddItemStacked(store.itemId, store.count, store.inc, out _);
            transport.stationPool[e.stationId] = null;
        }
        if (e.powerConId > 0) powerSystem.consumerPool[e.powerConId] = default;
        if (e.powerNodeId > 0) powerSystem.nodePool[e.powerNodeId] = default;
        if (e.powerGenId > 0) powerSystem.genPool[e.powerGenId] = default;
        if (e.labId > 0) factorySystem.labPool[e.labId] = default;
        if (e.assemblerId > 0) factorySystem.assemblerPool[e.assemblerId] = default;
        if (e.inserterId > 0) factorySystem.inserterPool[e.inserterId] = default;
        entityAnimPool[id] = default;
        e = default;
        entityCount--;
    }

    /// <summary>The game's per-tick work before the factory updates; nothing of it is simulated here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeGameTick(long time) { }

    public DysonSphere CheckOrCreateDysonSphere()
    {
        if (dysonSphere != null) return dysonSphere;
        var spheres = GameMain.data.dysonSpheres;
        int star = planet.star.index;
        return dysonSphere = spheres[star] ??= new DysonSphere { starData = planet.star };
    }
}

public class RecipeExecuteData
{
    public int[] products;
}

public struct LabComponent
{
    public int id, entityId, nextLabId, recipeId;
    public bool researchMode;
    public int speed, speedOverride;
    public RecipeExecuteData recipeExecuteData;
    public int[] produced, matrixServed;

    /// <summary>Advances the research of ts by power x research_speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdateResearch(float power, float research_speed, ref TechState ts)
    {
        ts.hashUploaded += (long)(power * research_speed * 60f);
    }
}

public struct AssemblerComponent
{
    public int id, entityId, speed, recipeId;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public int[] produced;
}

public struct InserterComponent
{
    public int id, entityId, stackInput, stackOutput, delay;
    public bool canStack;
}

public class FactorySystem
{
    public PlanetFactory factory;
    public LabComponent[] labPool = new LabComponent[8];
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public InserterComponent[] inserterPool = new InserterComponent[8];
    public int labCursor = 1, assemblerCursor = 1, inserterCursor = 1;

    public int NewLabComponent(int entityId, bool researchMode)
    {
        int id = labCursor++;
        Pools.Fit(ref labPool, id);
        labPool[id] = new LabComponent { id = id, entityId = entityId, researchMode = researchMode, matrixServed = new int[6] };
        return id;
    }

    public int NewAssemblerComponent(int entityId, int speed, ERecipeType recipeType)
    {
        int id = assemblerCursor++;
        Pools.Fit(ref assemblerPool, id);
        assemblerPool[id] = new AssemblerComponent { id = id, entityId = entityId, speed = speed, recipeType = recipeType };
        return id;
    }

    public int NewInserterComponent(int entityId)
    {
        int id = inserterCursor++;
        Pools.Fit(ref inserterPool, id);
        inserterPool[id] = new InserterComponent { id = id, entityId = entityId, stackInput = 1, stackOutput = 1, delay = 0 };
        return id;
    }
}

/// <summary>An item container (a storage box or the player's package); counts per item.</summary>
public class StorageComponent
{
    public int id;
    public Dictionary<int, int> items = new Dictionary<int, int>();

    public int GetItemCount(int itemId) => items.TryGetValue(itemId, out var n) ? n : 0;

    public int TakeItem(int itemId, int count, out int inc)
    {
        // In this stub inc is always 0, unlike the game, whose storage also returns the
        // proliferator points of the items it takes.
        inc = 0;
        int take = Math.Min(count, GetItemCount(itemId));
        if (take > 0) items[itemId] -= take;
        return take;
    }

    /// <summary>Adds count items and returns how many were added.</summary>
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        remainInc = 0;
        // In this stub every item is added with no capacity limit and remainInc is always 0,
        // unlike the game's storage, which adds fewer when full.
        items[itemId] = GetItemCount(itemId) + count;
        return count;
    }
}

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[1];
}
