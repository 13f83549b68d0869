// Stand-in for the game's logistics stations (Assembly-CSharp): the station component with its
// storage entries and drones, and the planet's station pool. Plain, for the plug-in to run.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

public enum ELogisticStorage { None = 0, Supply = 1, Demand = 2 }

public struct StationStore
{
    public int itemId, count, inc, max, localOrder, remoteOrder, keepMode;
    public ELogisticStorage localLogic, remoteLogic;
}

public struct StationPriorityLock { }

public struct DroneData { }

public struct LocalLogisticOrder { }

public class StationComponent
{
    public int id, entityId;
    public bool isStellar;
    public StationStore[] storage;
    public int[] needs;
    public StationPriorityLock[] priorityLocks;
    public DroneData[] workDroneDatas;
    public LocalLogisticOrder[] workDroneOrders;
    public int idleDroneCount, workDroneCount, localPairCount, warperMaxCount, deliveryShips;
    public double tripRangeDrones, tripRangeShips, warpEnableDist;
    public float droneDock;
    public long energy, energyMax, energyPerTick;

    /// <summary>Adds to the first of entries 0-5 that holds the item; returns the count taken in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItem(int itemId, int count, int inc)
    {
        for (int i = 0; i < storage.Length && i < 6; i++)
        {
            if (storage[i].itemId != itemId) continue;
            storage[i].count += count;
            storage[i].inc += inc;
            return count;
        }
        return 0;
    }

    /// <summary>Needs of the first 6 entries: the item wherever count is below max.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeeds()
    {
        if (needs == null || needs.Length != 6) needs = new int[6];
        for (int i = 0; i < 6; i++)
            needs[i] = i < storage.Length && storage[i].count < storage[i].max ? storage[i].itemId : 0;
    }

    /// <summary>Takes from entries 0-5 an item that _needs lists, with its share of points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeItem(ref int _itemId, ref int _count, int[] _needs, out int _inc)
    {
        _inc = 0;
        for (int i = 0; i < storage.Length && i < 6; i++)
        {
            int item = storage[i].itemId;
            if (item <= 0 || storage[i].count <= 0 || Array.IndexOf(_needs, item) < 0) continue;
            if (_itemId > 0 && _itemId != item) continue;
            int n = Math.Min(_count, storage[i].count);
            _inc = (int)((long)storage[i].inc * n / storage[i].count);
            storage[i].count -= n;
            storage[i].inc -= _inc;
            _itemId = item;
            _count = n;
            return;
        }
        _itemId = 0;
        _count = 0;
    }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public PlanetData planet;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;

    /// <summary>Storage and drone arrays sized from the prefab; no idle drones yet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StationComponent NewStationComponent(int _entityId, int _pcId, PrefabDesc _desc)
    {
        int id = stationCursor++;
        Pools.Fit(ref stationPool, id);
        var st = new StationComponent
        {
            id = id, entityId = _entityId,
            storage = new StationStore[_desc.stationMaxItemKinds], needs = new int[6],
            priorityLocks = new StationPriorityLock[_desc.stationMaxItemKinds],
            workDroneDatas = new DroneData[_desc.stationMaxDroneCount],
            workDroneOrders = new LocalLogisticOrder[_desc.stationMaxDroneCount],
            energyMax = _desc.stationMaxEnergyAcc, deliveryShips = 100, tripRangeDrones = 0.5,
            tripRangeShips = 2.4e10, warpEnableDist = 480000d
        };
        stationPool[id] = st;
        return st;
    }

    /// <summary>What the station window sets on one storage entry.</summary>
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax, ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        ref var store = ref stationPool[stationId].storage[storageIdx];
        store.itemId = itemId;
        store.max = itemCountMax;
        store.localLogic = localLogic;
        store.remoteLogic = remoteLogic;
    }

    /// <summary>Pairs each supplied entry with the same item demanded by another station.</summary>
    public void RefreshStationTraffic(int keyStationGId)
    {
        for (int a = 1; a < stationCursor; a++)
        {
            var s = stationPool[a];
            if (s == null) continue;
            s.localPairCount = 0;
            foreach (var supply in s.storage)
            {
                if (supply.itemId <= 0 || supply.localLogic != ELogisticStorage.Supply) continue;
                for (int b = 1; b < stationCursor; b++)
                {
                    var o = stationPool[b];
                    if (o == null || o == s) continue;
                    foreach (var demand in o.storage)
                        if (demand.itemId == supply.itemId && demand.localLogic == ELogisticStorage.Demand) s.localPairCount++;
                }
            }
        }
    }

    public void Export(BinaryWriter w)
    {
        w.Write(JsonSerializer.Serialize(stationPool, GameData.Json));
        // The pool and the cursor are written here as one JSON string and an int. The game writes
        // each station's fields in its own binary layout, so only Import below can read what this
        // writes, and it must read in the same order.
        w.Write(stationCursor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        stationPool = JsonSerializer.Deserialize<StationComponent[]>(r.ReadString(), GameData.Json);
        stationCursor = r.ReadInt32();
    }
}
