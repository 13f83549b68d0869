/*
 * Checks the power buildings and the super sorter. The remote charger covers 15 but draws no cover
 * circle and charges the player only when close. The super geothermal generator is pinned at full
 * strength and warmup. Wind generators return their full capacity when given a large rating. The
 * super sorter stacks four on both sides.
 */
using DSPEasyBuildings.Protos;
using UnityEngine;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class PowerTests
{
    [Fact]
    public void RemoteChargerCoversFifteenDrawsNoCircleAndChargesTheNearbyPlayer()
    {
        var f = World.NewGame();
        var remote = f.entityPool[World.Build(f, ProtoInjector.RemoteCharger)].powerNodeId;
        var tower = f.entityPool[World.Build(f, 2202, 30f)].powerNodeId;
        Assert.Equal(15f, f.powerSystem.nodePool[remote].coverRadius);
        // Tower 2202 covers 5.5, against 15 for the remote charger.
        Assert.Equal(5.5f, f.powerSystem.nodePool[tower].coverRadius);

        var renderer = new PowerSystemRenderer { powerSystem = f.powerSystem };
        renderer.RefreshPowerCover();
        Assert.Equal(0f, renderer.coverArr[remote].r);
        Assert.Equal(5.5f, renderer.coverArr[tower].r);
        // The remote charger's radius is 0 in both the cover array and the GPU buffer, so its
        // wider coverage is not drawn.
        Assert.Equal(0f, ((PowerCoverData[])renderer.coverBuffer.data)[remote].r);

        // Net 1 is given capacity 5000000 with 1000000 served, and the mecha is empty with a cap
        // of 1000000, so the charge it is owed can be traced.
        f.powerSystem.netPool[1].energyCapacity = 5000000;
        f.powerSystem.netPool[1].energyServed = 1000000;
        GameMain.mainPlayer.mecha.coreEnergy = 0;
        GameMain.mainPlayer.mecha.coreEnergyCap = 1000000;
        GameMain.mainPlayer.position = new Vector3(200f, 0f, 0f);
        World.Tick(f, 1);
        // At x = 200 the player is out of reach and the charger requests nothing. At x = 100 it
        // requests 100 plus the mecha's missing 1000000.
        Assert.Equal(0, f.powerSystem.nodePool[remote].requiredEnergy);
        GameMain.mainPlayer.position = new Vector3(100f, 0f, 0f);
        World.Tick(f, 1);
        Assert.Equal(100 + 1000000, f.powerSystem.nodePool[remote].requiredEnergy);
    }

    [Fact]
    public void BigGeothermalAndWindGeneratorsRunAtFullStrength()
    {
        var f = World.NewGame();
        var super = f.entityPool[World.Build(f, ProtoInjector.SuperGenerator)].powerGenId;
        var vanilla = f.entityPool[World.Build(f, 2213, 20f)].powerGenId;
        ref var g = ref f.powerSystem.genPool[super];
        Assert.Equal((1f, 1f, 1f), (g.gthStrength, g.warmup, g.gthAffectStrength));
        // The vanilla generator 2213 starts cold with warmup 0. The super generator's lowered
        // values are back to 1 after a single tick.
        Assert.Equal(0f, f.powerSystem.genPool[vanilla].warmup);
        g.gthStrength = 0.3f;
        g.warmup = 0.2f;
        World.Tick(f, 1);
        Assert.Equal((1f, 1f), (g.gthStrength, g.warmup));

        ref var wind = ref f.powerSystem.genPool[f.entityPool[World.Build(f, 2203, 40f)].powerGenId];
        // Wind generator 2203 gives 2500 at wind 0.5. With its rating raised to 1000000 it gives
        // the whole 1000000 at the same wind, and boost multiplies that by 100 into
        // capacityCurrentTick as well.
        Assert.Equal(2500L, wind.EnergyCap_Wind(0.5f));
        wind.genEnergyPerTick = 1000000L;
        Assert.Equal(1000000L, wind.EnergyCap_Wind(0.5f));
        wind.boost = true;
        Assert.Equal(100000000L, wind.EnergyCap_Wind(0.5f));
        Assert.Equal(100000000L, wind.capacityCurrentTick);
    }

    [Fact]
    public void SuperSorterStacksFourInAndOut()
    {
        var f = World.NewGame();
        var super = f.entityPool[World.Build(f, ProtoInjector.SuperSorter)].inserterId;
        var vanilla = f.entityPool[World.Build(f, 2013, 5f)].inserterId;
        World.Tick(f, 1);
        var s = f.factorySystem.inserterPool[super];
        Assert.Equal((true, 4, 4), (s.canStack, s.stackInput, s.stackOutput));
        // The vanilla sorter 2013 still stacks only 1.
        Assert.Equal(1, f.factorySystem.inserterPool[vanilla].stackInput);
    }
}
