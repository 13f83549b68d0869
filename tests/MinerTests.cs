/*
 * Runs the super miner, built as a station, which fills its supply slots from the planet's veins,
 * water and gas. The amounts scale with the configured rate and with power. Rates are clamped,
 * emptied veins are skipped, and nothing is produced once every vein is empty.
 */
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class MinerTests
{
    /// <summary>
    /// One vein of item 1001 is added per amount given. Slot 0 supplies 1001 up to 5000, and power
    /// is at full supply.
    /// </summary>
    private static (PlanetFactory f, int miner, StationComponent st) Miner(params int[] veinAmounts)
    {
        var f = World.NewGame();
        foreach (var amount in veinAmounts) f.AddVeinData(new VeinData { productId = 1001, amount = amount });
        var miner = World.Build(f, ProtoInjector.SuperMiner);
        var st = World.Station(f, miner);
        f.transport.SetStationStorage(st.id, 0, 1001, 5000, ELogisticStorage.Supply, ELogisticStorage.None, GameMain.mainPlayer);
        World.Serve(f, 1f);
        return (f, miner, st);
    }

    [Fact]
    public void MinesVeinsWaterAndTheOrbitedPlanetsGasScaledByRateAndPower()
    {
        var (f, miner, st) = Miner(1000);
        f.transport.SetStationStorage(st.id, 1, 1000, 5000, ELogisticStorage.Supply, ELogisticStorage.None, null);
        f.transport.SetStationStorage(st.id, 2, 1120, 5000, ELogisticStorage.Supply, ELogisticStorage.None, null);
        Assert.Equal(20, st.idleDroneCount);
        World.TickUntil(f, 0, 10);
        // Ten ticks at the default rate give 300 ore, 100 of item 1000 and 100 of item 1120. The
        // vein drops by only 150, from 1000 to 850. The request is 200000.
        Assert.Equal(300, st.storage[0].count);
        Assert.Equal(100, st.storage[1].count);
        Assert.Equal(100, st.storage[2].count);
        Assert.Equal(850, f.veinPool[1].amount);
        Assert.Equal(200000L, f.powerSystem.consumerPool[f.entityPool[miner].powerConId].requiredEnergy);

        BuildingLogic.SetMinerRate(f, miner, 200);
        World.Serve(f, 0.5f);
        World.TickUntil(f, 0, 10);
        // Rate 200 at half power adds another 300 to slot 0, for 600 in total, matching the
        // default rate at full power. The request doubles to 400000.
        Assert.Equal(600, st.storage[0].count);
        Assert.Equal(400000L, f.powerSystem.consumerPool[f.entityPool[miner].powerConId].requiredEnergy);
    }

    [Fact]
    public void RateIsClampedAndEmptyVeinsAreSkippedUntilNoneIsLeft()
    {
        var (f, miner, st) = Miner(10, 1000);
        BuildingLogic.SetMinerRate(f, miner, 20);
        // Rates are clamped to the range 50 to 300: 20 reads back as 50 and 4000 as 300.
        Assert.Equal(50, BuildingLogic.GetMinerRate(f, miner));
        BuildingLogic.SetMinerRate(f, miner, 4000);
        Assert.Equal(300, BuildingLogic.GetMinerRate(f, miner));
        BuildingLogic.SetMinerRate(f, miner, 100);

        World.TickUntil(f, 0, 10);
        // The 10-unit vein is used up in the first round, and mining then carries on from vein 2
        // up to 600.
        Assert.Equal(0, f.veinPool[1].amount);
        World.TickUntil(f, 0, 10);
        Assert.Equal(600, st.storage[0].count);
        Assert.True(f.veinPool[2].amount < 1000);

        f.veinPool[2].amount = 0;
        World.TickUntil(f, 0, 10);
        // With every vein at zero, slot 0 stays at 600.
        Assert.Equal(600, st.storage[0].count);
    }
}
