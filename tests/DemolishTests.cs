/*
 * Checks that removing a super miner, turret or blackbox through RemoveEntityWithComponents
 * deletes its GameState entries. For the blackbox, removal also hands back what it holds: stored
 * ore goes back into the vein and machines go to the player.
 */
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Persistence;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class DemolishTests
{
    [Fact]
    public void DemolishingDropsSettingsAndTearsTheBlackboxDown()
    {
        var f = World.NewGame();
        f.AddVeinData(new VeinData { productId = 1001, amount = 100 });
        var miner = World.Build(f, ProtoInjector.SuperMiner);
        var turret = World.Build(f, ProtoInjector.SuperTurret, 10f);
        BuildingLogic.SetMinerRate(f, miner, 200);
        BuildingLogic.SetTurretConfig(f, turret, new BuildingLogic.TurretConfig { RangeAU = 5f, AttackRelay = true });
        f.RemoveEntityWithComponents(miner);
        f.RemoveEntityWithComponents(turret);
        Assert.Empty(GameState.MinerRates);
        Assert.Empty(GameState.Turrets);

        var box = World.Build(f, ProtoInjector.SuperBlackbox, 20f);
        var st = World.Station(f, box);
        BuildingLogic.SetBlackboxTarget(f, box, 6001);
        BuildingLogic.AddMachines(f, box, 2305, 5);
        f.transport.SetStationStorage(st.id, 0, 1001, 1000, ELogisticStorage.Demand, ELogisticStorage.None, null);
        f.transport.SetStationStorage(st.id, 1, 1000, 1000, ELogisticStorage.Demand, ELogisticStorage.None, null);
        st.storage[0].count = 40;
        st.storage[1].count = 30;
        f.RemoveEntityWithComponents(box);
        // Vein 1 started at 100 and gains the 40 of item 1001 in slot 0, giving 140. The 30 of
        // item 1000 in slot 1 does not reach the player's package.
        Assert.Equal(140, f.veinPool[1].amount);
        // The 5 machines added with AddMachines are returned to the package.
        Assert.Equal(5, GameMain.mainPlayer.package.GetItemCount(2305));
        Assert.Equal(0, GameMain.mainPlayer.package.GetItemCount(1000));
        Assert.Empty(GameState.BlackboxTargets);
        Assert.Empty(GameState.Machines);
    }
}
