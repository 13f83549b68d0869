/*
 * Verifies that the eleven buildings 11500 to 11510 are injected with the expected station,
 * assembler, power, belt, sorter and lab traits. Each must be constructable, have a recipe of the
 * same id, and be unlocked by tech 1999. A second call to Inject must add nothing. A separate
 * example run whose config reuses an id already present must fail with code 1 and report nothing
 * injected.
 */
using System;
using System.IO;
using DSPEasyBuildings.Config;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class InjectionTests
{
    public InjectionTests() => _ = World.Log;

    private static PrefabDesc Desc(int id) => LDB.items.Select(id).prefabDesc;

    [Fact]
    public void InjectsTheElevenBuildingsTheirRecipesAndTheTechOnce()
    {
        Assert.True(ProtoInjector.Injected);
        Assert.Equal("超级采矿机", LDB.items.Select(11500).Name);
        foreach (var id in new[] { ProtoInjector.SuperMiner, ProtoInjector.SuperBlackbox })
        {
            Assert.True(Desc(id).isStation);
            // Super miner and blackbox stations hold 12 item kinds, against 4 for the station 2103
            // checked below.
            Assert.Equal(12, Desc(id).stationMaxItemKinds);
            Assert.True(Desc(id).stationMaxDroneCount > 20);
        }
        Assert.True(Desc(ProtoInjector.SuperEjector).isStation);
        Assert.True(Desc(ProtoInjector.SuperAssembler).isAssembler);
        Assert.True(Desc(ProtoInjector.RemoteCharger).isPowerNode && Desc(ProtoInjector.RemoteCharger).isPowerCharger);
        Assert.True(Desc(ProtoInjector.SuperGenerator).geothermal && Desc(ProtoInjector.SuperGenerator).genEnergyPerTick >= 1000000L);
        Assert.True(Desc(ProtoInjector.SuperTurret).isPowerConsumer && Desc(ProtoInjector.SuperDefenseStation).isPowerConsumer);
        Assert.True(Desc(ProtoInjector.SuperBelt).beltSpeed > Desc(2003).beltSpeed);
        Assert.True(Desc(ProtoInjector.SuperSorter).isInserter);
        Assert.True(Desc(ProtoInjector.SuperLab).isLab);
        Assert.Equal(4, Desc(2103).stationMaxItemKinds);
        for (var id = 11500; id <= 11510; id++)
        {
            Assert.Contains(id, ItemProto.constructableIds);
            Assert.Contains(id, LDB.techs.Select(1999).UnlockRecipes);
            Assert.Equal(id, LDB.recipes.Select(id).Results[0]);
        }
        var items = LDB.items.dataArray.Length;
        // A repeat call must not add items or set LastError.
        ProtoInjector.Inject();
        Assert.Equal(items, LDB.items.dataArray.Length);
        Assert.Null(ProtoInjector.LastError);
    }

    [Fact]
    public void AnIdThatIsTakenInjectsNothing()
    {
        var dir = Path.Combine(World.Dir, "collision");
        var cfg = Path.Combine(dir, "BepInEx", "config", BuildingsConfig.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        // Maps the super belt to 1001, an id already present in the item table, so injection must
        // stop before any item is added.
        File.WriteAllText(cfg, "[物品]\n超级传送带 = 1001\n");
        var run = World.RunExample(dir);
        Assert.Equal(1, run.Code);
        Assert.Contains("注入异常：ID 1001 已被占用", run.Output);
        Assert.DoesNotContain("已注入", run.Output);
    }
}
