// Stand-in for the game's power system (Assembly-CSharp): nodes, consumers and generators of one
// planet, all joined in network 1; networkServes is the share of demand that the network serves.
using System.Runtime.CompilerServices;
using UnityEngine;

public struct PowerNodeComponent
{
    public int id, entityId, networkId, idleEnergyPerTick, requiredEnergy;
    public bool isCharger;
    public float connectDistance, coverRadius;
    public Vector3 powerPoint;
}

public struct PowerConsumerComponent
{
    public int id, entityId, networkId;
    public long requiredEnergy, workEnergyPerTick, idleEnergyPerTick;
}

public struct PowerGeneratorComponent
{
    public int id, entityId, networkId;
    public bool geothermal, wind, boost;
    public long genEnergyPerTick, capacityCurrentTick;
    public float currentStrength, gthStrength, gthAffectStrength, warmup, warmupSpeed;

    /// <summary>A wind turbine's output this tick: genEnergyPerTick x wind strength.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Wind(float windStrength)
    {
        currentStrength = windStrength;
        capacityCurrentTick = (long)(genEnergyPerTick * windStrength);
        return capacityCurrentTick;
    }
}

public class PowerNetwork
{
    public int id;
    public long energyCapacity, energyServed;
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[8];
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8];
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public PowerNetwork[] netPool = new PowerNetwork[2];
    public float[] networkServes = new float[2];
    public int nodeCursor = 1, consumerCursor = 1, genCursor = 1, netCursor = 1;

    private int Network()
    {
        if (netCursor < 2) { netPool[1] = new PowerNetwork { id = 1 }; netCursor = 2; }
        return 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewNodeComponent(int entityId, float conn, float cover)
    {
        int id = nodeCursor++;
        Pools.Fit(ref nodePool, id);
        nodePool[id] = new PowerNodeComponent
        {
            id = id, entityId = entityId, networkId = Network(), connectDistance = conn, coverRadius = cover,
            powerPoint = factory.entityPool[entityId].pos
        };
        return id;
    }

    public int NewConsumerComponent(int entityId, long work, long idle)
    {
        int id = consumerCursor++;
        Pools.Fit(ref consumerPool, id);
        consumerPool[id] = new PowerConsumerComponent
        {
            id = id, entityId = entityId, networkId = Network(), workEnergyPerTick = work, idleEnergyPerTick = idle, requiredEnergy = idle
        };
        return id;
    }

    /// <summary>A new generator starts below full strength and warmup.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewGeneratorComponent(int entityId, PrefabDesc desc)
    {
        int id = genCursor++;
        Pools.Fit(ref genPool, id);
        genPool[id] = new PowerGeneratorComponent
        {
            id = id, entityId = entityId, networkId = Network(), geothermal = desc.geothermal, wind = desc.windForcedPower,
            genEnergyPerTick = desc.genEnergyPerTick, gthStrength = 0.6f, gthAffectStrength = 0.6f, warmup = 0f, warmupSpeed = 0.001f
        };
        return id;
    }
}

public struct PowerCoverData
{
    public Vector3 pos;
    public float r;
}

/// <summary>Draws the cover circles of the power nodes; here it only fills coverArr and the buffer.</summary>
public class PowerSystemRenderer
{
    public PowerSystem powerSystem;
    public PowerCoverData[] coverArr = new PowerCoverData[0];
    public ComputeBuffer coverBuffer = new ComputeBuffer();

    private void Fill()
    {
        if (coverArr.Length < powerSystem.nodeCursor) coverArr = new PowerCoverData[powerSystem.nodeCursor];
        for (int i = 1; i < powerSystem.nodeCursor; i++)
            coverArr[i] = new PowerCoverData { pos = powerSystem.nodePool[i].powerPoint, r = powerSystem.nodePool[i].coverRadius };
        coverBuffer.SetData(coverArr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPowerCover() => Fill();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPowerConsumers() => Fill();
}
