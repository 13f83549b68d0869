/*
 * Checks that blueprint copy and paste carries each super building's settings from one building to
 * another. Each case builds a source, configures it through BuildingLogic, and copies its bytes
 * with BlueprintChannel.CopyBuilding. It then pastes those bytes onto a second building of the
 * same prototype placed 20 units away and reads the settings back from the pasted building. The
 * second case damages the copied bytes and checks that the paste is refused and logged, and that
 * the target keeps its own settings object and machines.
 */
using System;
using DSPEasy.Framework.Blueprint;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class BlueprintTests
{
    /// <summary>
    /// Returns the pasted building's id, not the source's, so every assertion reads values that
    /// arrived through the byte round trip. The paste itself must report success.
    /// </summary>
    static int Pasted(PlanetFactory f, int protoId, Action<int> set)
    {
        int copied = World.Build(f, protoId);
        set(copied);
        int pasted = World.Build(f, protoId, 20f);
        Assert.True(BlueprintChannel.PasteBuilding(f, pasted, BlueprintChannel.CopyBuilding(f, copied)));
        return pasted;
    }

    /// <summary>
    /// Writes every blackbox setting kind at once so the paste and rejection cases can compare all
    /// fields: target, work switch, logistics on, recipe choice 1 for 1109, one raw toggle for
    /// 1104, and the given count of machine 2305.
    /// </summary>
    static void SetBlackbox(PlanetFactory f, int box, int target, bool work, int machines)
    {
        BuildingLogic.SetBlackboxTarget(f, box, target);
        BuildingLogic.SetWorkOn(f, box, work);
        BuildingLogic.SetLogisticsOn(f, box, true);
        BuildingLogic.SetRecipeChoice(f, box, 1109, 1);
        // This is a toggle, not a set: one call on a fresh box leaves 1104 as the only raw entry,
        // which the pasted settings are expected to hold.
        BuildingLogic.ToggleRaw(f, box, 1104);
        BuildingLogic.SetMachine(f, box, 2305, machines);
    }

    [Fact]
    public void PastedBuildingsTakeTheCopiedSettings()
    {
        var f = World.NewGame();
        int miner = Pasted(f, ProtoInjector.SuperMiner, e => BuildingLogic.SetMinerRate(f, e, 250));
        Assert.Equal(250, BuildingLogic.GetMinerRate(f, miner));

        var turretCfg = new BuildingLogic.TurretConfig { RangeAU = 7.5f, AttackRelay = true, AttackSpace = true };
        int turret = Pasted(f, ProtoInjector.SuperTurret, e => BuildingLogic.SetTurretConfig(f, e, turretCfg));
        Assert.Equal(turretCfg, BuildingLogic.GetTurretConfig(f, turret));

        var defenseCfg = new BuildingLogic.DefenseConfig { AttackRelay = true, AttackSpace = false };
        int defense = Pasted(f, ProtoInjector.SuperDefenseStation, e => BuildingLogic.SetDefenseConfig(f, e, defenseCfg));
        Assert.Equal(defenseCfg, BuildingLogic.GetDefenseConfig(f, defense));

        int ejector = Pasted(f, ProtoInjector.SuperEjector, e => BuildingLogic.SetEjectorSwitches(f, e, BuildingLogic.EjectRocket));
        Assert.Equal(BuildingLogic.EjectRocket, BuildingLogic.GetEjectorSwitches(f, ejector));

        int box = Pasted(f, ProtoInjector.SuperBlackbox, e => SetBlackbox(f, e, 1101, false, 7));
        Assert.Equal(1101, BuildingLogic.GetBlackboxTarget(f, box));
        var s = BuildingLogic.GetSettings(f, box);
        Assert.Equal((false, true, 1), (s.WorkOn, s.LogisticsOn, s.RecipeChoice[1109]));
        Assert.Equal(new[] { 1104 }, s.Raw);
        Assert.Equal((2305, 7), (BuildingLogic.GetMachineItem(f, box), BuildingLogic.GetMachineCount(f, box)));
    }

    [Fact]
    public void CorruptBlackboxCountFailsThePasteBeforeTheSettingsAreReplaced()
    {
        var f = World.NewGame();
        int source = World.Build(f, ProtoInjector.SuperBlackbox), box = World.Build(f, ProtoInjector.SuperBlackbox, 20f);
        SetBlackbox(f, source, 1201, true, 9);
        SetBlackbox(f, box, 1101, false, 7);
        var bytes = BlueprintChannel.CopyBuilding(f, source);
        // Overwrites the four bytes at offset 13 with the int 5000. The paste must treat this as
        // an invalid blackbox recipe entry count, which is the message checked below.
        BitConverter.GetBytes(5000).CopyTo(bytes, 13);
        var before = BuildingLogic.GetSettings(f, box);
        // The log is shared across the run, so only entries written after this point are searched
        // for the error.
        int logged = World.Log.Length;

        Assert.False(BlueprintChannel.PasteBuilding(f, box, bytes));
        Assert.Contains("蓝图黑箱配方条目数非法", World.Log[logged..]);
        // Assert.Same checks reference identity: a refused paste must leave the box holding the
        // very same settings object, not a partly filled replacement.
        Assert.Same(before, BuildingLogic.GetSettings(f, box));
        Assert.Equal((2305, 7), (BuildingLogic.GetMachineItem(f, box), BuildingLogic.GetMachineCount(f, box)));
    }
}
