/*
 * Runs the super ejector, which is built as a station, in 60-tick steps against the planet's Dyson
 * sphere. It checks what the ejector launches and what is left in its two demand slots. Slot 0
 * holds ten of item 1501, which leave as swarm bullets, and slot 1 holds ten of item 1503, which
 * leave as sphere rockets. The switches and the power level decide which of the two may launch.
 */
using System.Linq;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using UnityEngine;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class EjectorTests
{
    private static (PlanetFactory, int, StationComponent, DysonSphere) Ejector()
    {
        var f = World.NewGame();
        int id = World.Build(f, ProtoInjector.SuperEjector);
        World.Serve(f, 1f);
        var st = World.Station(f, id);
        f.transport.SetStationStorage(st.id, 0, 1501, 1000, ELogisticStorage.Demand, ELogisticStorage.None, null);
        f.transport.SetStationStorage(st.id, 1, 1503, 1000, ELogisticStorage.Demand, ELogisticStorage.None, null);
        st.AddItem(1501, 10, 0);
        st.AddItem(1503, 10, 0);
        return (f, id, st, f.CheckOrCreateDysonSphere());
    }

    /// <summary>
    /// Returns the remaining counts as [slot 0, slot 1].
    /// </summary>
    private static int[] Left(StationComponent st) => new[] { st.storage[0].count, st.storage[1].count };

    [Fact]
    public void SuperEjectorLaunchesSailsToFirstEnabledOrbitAndRocketsToAnAcceptingNode()
    {
        var (f, _, st, sphere) = Ejector();
        // The 8000 orbit is disabled, so both launches go to the 9000 orbit, the first enabled
        // one, and never to 10000.
        sphere.swarm.orbits[sphere.swarm.NewOrbit(8000f, Vector3.up)].enabled = false;
        int orbit = sphere.swarm.NewOrbit(9000f, Vector3.up);
        sphere.swarm.NewOrbit(10000f, Vector3.up);
        // Node 1 already has spOrdered equal to spMax, so the single rocket goes to node 2.
        sphere.nodes.Add(new DysonNode { id = 1, spMax = 1, spOrdered = 1 });
        sphere.nodes.Add(new DysonNode { id = 2, spMax = 5 });
        World.Tick(f, 60);
        Assert.Equal(new[] { orbit, orbit }, sphere.swarm.bullets.Select(b => b.orbitId));
        Assert.Equal(new[] { 2 }, sphere.rockets.Select(r => r.nodeId));
        Assert.Equal(new[] { 8, 9 }, Left(st));
    }

    [Fact]
    public void SuperEjectorLaunchesOnlyWhatIsSwitchedOnAcceptedAndPowered()
    {
        var (f, id, st, sphere) = Ejector();
        sphere.swarm.NewOrbit(9000f, Vector3.up);
        sphere.nodes.Add(new DysonNode { id = 1, spMax = 1 });
        BuildingLogic.SetEjectorSwitches(f, id, BuildingLogic.EjectSail);
        World.Tick(f, 60);
        // With only the sail switch on, two of item 1501 leave and slot 1 stays at 10.
        Assert.Equal(new[] { 8, 10 }, Left(st));
        BuildingLogic.SetEjectorSwitches(f, id, BuildingLogic.EjectRocket);
        World.Tick(f, 60);
        Assert.Equal(new[] { 8, 9 }, Left(st));
        BuildingLogic.SetEjectorSwitches(f, id, BuildingLogic.EjectSail | BuildingLogic.EjectRocket);
        World.Tick(f, 60);
        // With both switches on, two more sails leave but no rocket, because node 1 with spMax 1
        // has already taken one.
        Assert.Equal(new[] { 6, 9 }, Left(st));
        // At 10% supply nothing launches. The totals of 4 bullets and 1 rocket confirm this.
        World.Serve(f, 0.1f);
        World.Tick(f, 60);
        Assert.Equal(new[] { 6, 9 }, Left(st));
        Assert.Equal((4, 1), (sphere.swarm.bullets.Count, sphere.rockets.Count));
    }
}
