/*
 * After the game creates a station component, super miner and super blackbox entities get their
 * idle drone count raised to LockedDrones. The raised count is capped by the drone array length.
 * Larger counts already present are kept. Failures are logged through the counter shared with the
 * tick patch.
 */
using System;
using HarmonyLib;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Patches;

// 新建超采矿机、超级黑箱时，把待命无人机数补到 20（不超过无人机容量）。
[HarmonyPatch(typeof(PlanetTransport), "NewStationComponent")]
static class Patch_NewStationDrones
{
    static void Postfix(PlanetTransport __instance, int _entityId, PrefabDesc _desc, StationComponent __result)
    {
        try
        {
            if (!ProtoInjector.Injected || __result == null || _desc == null) return;
            if (_desc.stationMaxDroneCount <= 0) return;
            var factory = __instance.planet?.factory;
            if (factory == null || factory.entityPool == null || _entityId <= 0 || _entityId >= factory.entityPool.Length) return;
            int protoId = factory.entityPool[_entityId].protoId;
            // 只认超采矿机与超级黑箱
            if (protoId != ProtoInjector.SuperMiner && protoId != ProtoInjector.SuperBlackbox) return;

            // Falls back to the prefab's drone maximum when the array is not allocated. Example:
            // LockedDrones 20 with capacity 50 gives 20; capacity 10 gives 10.
            int poolCap = __result.workDroneDatas != null ? __result.workDroneDatas.Length : _desc.stationMaxDroneCount;
            int init = System.Math.Min(BuildingLogic.LockedDrones, poolCap);
            // The count is never lowered: with 30 idle drones and init 20 nothing changes.
            if (init < __result.idleDroneCount) return;
            __result.idleDroneCount = init;
        }
        catch (Exception e)
        {
            if (BuildingLogic.ErrorLogged++ < 5) Plugin.Log.LogWarning($"[EasyBuildings] 初始化内置运输机失败：{e.Message}");
        }
    }
}
