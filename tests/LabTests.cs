/*
 * Compares research speed and matrix supply between the super lab and the vanilla lab 2901. It
 * also checks that the speed-up is bound to the building and not to an entity id shared across
 * planets.
 */
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class LabTests
{
    /// <summary>
    /// Runs one research update at full speed and rate on the lab behind the entity. It returns the
    /// hash count uploaded into a fresh TechState.
    /// </summary>
    private static long Research(PlanetFactory f, int entityId)
    {
        var ts = new TechState();
        f.factorySystem.labPool[f.entityPool[entityId].labId].InternalUpdateResearch(1f, 1f, ref ts);
        return ts.hashUploaded;
    }

    [Fact]
    public void SuperLabResearchesTenfoldAndPullsMatricesFromThePlanet()
    {
        var f = World.NewGame();
        var super = World.Build(f, ProtoInjector.SuperLab);
        var vanilla = World.Build(f, 2901, 5f);
        // The super lab uploads 600 where the vanilla lab uploads 60, ten times as much.
        Assert.Equal(600L, Research(f, super));
        Assert.Equal(60L, Research(f, vanilla));

        GameMain.mainPlayer.package.AddItemStacked(6001, 50, 0, out _);
        var station = World.Station(f, World.Build(f, 2103, 20f));
        f.transport.SetStationStorage(station.id, 0, 6002, 1000, ELogisticStorage.Supply, ELogisticStorage.None, null);
        station.storage[0].count = 5;
        World.TickUntil(f, 0, 60);
        var served = f.factorySystem.labPool[f.entityPool[super].labId].matrixServed;
        // Served matrices count 3600 per item. 20 of item 6001 are pulled from the player's
        // package (50 drops to 30), and all 5 of item 6002 come from the planet's station. The
        // vanilla lab receives none.
        Assert.Equal(20 * 3600, served[0]);
        Assert.Equal(5 * 3600, served[1]);
        Assert.Equal(30, GameMain.mainPlayer.package.GetItemCount(6001));
        Assert.Equal(0, f.factorySystem.labPool[f.entityPool[vanilla].labId].matrixServed[0]);
    }

    [Fact]
    public void OnlySuperLabsResearchFasterWhenEntityIdsRepeatAcrossPlanets()
    {
        var first = World.NewGame(0);
        var second = GameMain.data.GetOrCreateFactory(GameMain.data.galaxy.stars[0].planets[1]);
        // Building 2003 first shifts the ids on the first planet, so firstSuper and secondVanilla
        // end up with the same entity id.
        World.Build(first, 2003);
        var firstSuper = World.Build(first, ProtoInjector.SuperLab);
        var secondSuper = World.Build(second, ProtoInjector.SuperLab);
        var secondVanilla = World.Build(second, 2901, 5f);
        Assert.Equal(firstSuper, secondVanilla);
        Assert.Equal(600L, Research(first, firstSuper));
        Assert.Equal(600L, Research(second, secondSuper));
        Assert.Equal(60L, Research(second, secondVanilla));
    }
}
