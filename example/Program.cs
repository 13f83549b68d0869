// The start: does the loader's part (creates the plug-in and calls its Awake) and the game's part
// (prototypes, a new game, buildings, 600 ticks, save and load) against the stand-ins in stubs/.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using DSPEasyBuildings;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using UnityEngine;

var dir = Path.GetFullPath(args.Length > 0 ? args[0] : "run");
Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
GameConfig.gameSaveFolder = Path.Combine(dir, "Save") + Path.DirectorySeparatorChar;

// 1. The loader creates the plug-in and calls its Awake.
var plugin = new Plugin();
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

// 2. The game lists its buildable items; the prototypes are injected before that.
ItemProto.InitConstructableItems();
if (!ProtoInjector.Injected)
{
    Console.WriteLine($"Nothing injected: {ProtoInjector.LastError}");
    return 1;
}
int[] ids =
{
    ProtoInjector.SuperMiner, ProtoInjector.SuperAssembler, ProtoInjector.RemoteCharger, ProtoInjector.SuperGenerator,
    ProtoInjector.SuperTurret, ProtoInjector.SuperBelt, ProtoInjector.SuperSorter, ProtoInjector.SuperLab,
    ProtoInjector.SuperBlackbox, ProtoInjector.SuperEjector, ProtoInjector.SuperDefenseStation,
};
foreach (var id in ids) Console.WriteLine($"Injected item {id}: {LDB.items.Select(id).Name}, buildable: {Array.IndexOf(ItemProto.constructableIds, id) >= 0}");

// 3. A new game on the rocky planet: veins, water, the player nearby.
GameMain.Start();
var planet = GameMain.data.galaxy.stars[0].planets[1];
var factory = GameMain.data.GetOrCreateFactory(planet);
factory.AddVeinData(new VeinData { productId = 1001, amount = 100000 });
factory.AddVeinData(new VeinData { productId = 1002, amount = 100000 });
GameMain.mainPlayer.position = new Vector3(20f, 0f, 5f);
Console.WriteLine($"New game on {planet.name}: {factory.veinCursor - 1} veins, water {planet.waterItemId}");

// 4. One of each injected building; the super miner's station mines iron ore.
var entities = new int[ids.Length];
for (var i = 0; i < ids.Length; i++)
    entities[i] = factory.AddEntityDataWithComponents(new EntityData { protoId = ids[i], pos = new Vector3(10f * i, 0f, 0f), rot = Quaternion.identity }, 0);
factory.powerSystem.networkServes[1] = 1f;
var miner = factory.transport.stationPool[factory.entityPool[entities[0]].stationId];
factory.transport.SetStationStorage(miner.id, 0, 1001, 5000, ELogisticStorage.Supply, ELogisticStorage.None, GameMain.mainPlayer);
Console.WriteLine($"Built {ids.Length} buildings; the power network is served in full");

// 5. 600 game ticks.
for (long t = 1; t <= 600; t++)
{
    GameMain.gameTick = t;
    factory.BeforeGameTick(t);
}
Console.WriteLine($"After 600 ticks the super miner holds {miner.storage[0].count} iron ore (idle drones {miner.idleDroneCount}); vein left {factory.veinPool[1].amount}");

// 6. Save and load again.
BuildingLogic.SetMinerRate(factory, entities[0], 200);
GameSave.SaveCurrentGame("example");
var sidecar = GameConfig.gameSaveFolder + "example.mod.dat";
Console.WriteLine($"Saved; sidecar written: {File.Exists(sidecar)} ({sidecar})");
GameSave.LoadCurrentGame("example");
Console.WriteLine($"Loaded; miner rate read back from the sidecar: {BuildingLogic.GetMinerRate(GameMain.data.factories[0], entities[0])}");
return 0;
