/*
 * Checks station storage in a fresh game per test: each test builds a station entity, sets one
 * slot with SetStationStorage, then adds items, rebuilds needs and takes items back through the
 * station's own calls.
 */
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class StationTests
{
    [Fact]
    public void StationsOfMoreThanSixEntriesUseEveryEntry()
    {
        var f = World.NewGame();
        var st = World.Station(f, World.Build(f, ProtoInjector.SuperMiner));
        // Slot 8 lies beyond the six entries the small station's needs cover.
        f.transport.SetStationStorage(st.id, 8, 1101, 100, ELogisticStorage.Supply, ELogisticStorage.None, null);
        Assert.Equal(10, st.AddItem(1101, 10, 20));
        Assert.Equal((10, 20), (st.storage[8].count, st.storage[8].inc));
        // No slot holds item 1104, so none of it is accepted.
        Assert.Equal(0, st.AddItem(1104, 5, 0));

        st.UpdateNeeds();
        Assert.Equal(12, st.needs.Length);
        Assert.Equal(1101, st.needs[8]);

        int item = 1101, count = 4;
        // Taking 4 of 10 carries a proportional share of the increment: 20 * 4 / 10 = 8, leaving 6
        // items with 12.
        st.TakeItem(ref item, ref count, st.needs, out var inc);
        Assert.Equal((1101, 4, 8), (item, count, inc));
        Assert.Equal((6, 12), (st.storage[8].count, st.storage[8].inc));
        item = 1104;
        st.TakeItem(ref item, ref count, st.needs, out inc);
        Assert.Equal((0, 0), (item, count));
        // An item of 0 takes whatever the needs offer, here 1101, again proportionally: 12 * 2 / 6
        // = 4.
        item = 0; count = 2;
        st.TakeItem(ref item, ref count, st.needs, out inc);
        Assert.Equal((1101, 2, 4), (item, count, inc));
    }

    [Fact]
    public void SmallStationsKeepTheGamesRules()
    {
        var f = World.NewGame();
        var st = World.Station(f, World.Build(f, 2103));
        f.transport.SetStationStorage(st.id, 1, 1101, 100, ELogisticStorage.Supply, ELogisticStorage.None, null);
        Assert.Equal(7, st.AddItem(1101, 7, 0));
        st.UpdateNeeds();
        Assert.Equal(6, st.needs.Length);
        int item = 0, count = 3;
        // Item 0 picks 1101 because these needs list it at slot 1.
        st.TakeItem(ref item, ref count, new[] { 0, 1101, 0, 0, 0, 0 }, out _);
        Assert.Equal((1101, 3), (item, count));
        Assert.Equal(4, st.storage[1].count);
    }
}
