/*
 * After a planet's transport data is imported, stations owned by super miners and super blackboxes
 * are grown to the item slot and drone counts their current prefab declares. ResizeStorage and
 * ResizeDrones only enlarge arrays, copying existing entries to the front. Each returns how many
 * arrays it replaced, and the postfix sums these into one log line. Stations already at or above
 * the prefab sizes are left untouched.
 */
using System;
using HarmonyLib;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Persistence;

// 老存档迁移：物品类别槽数与无人机数随超采矿机/超级黑箱原型永久变大。读档时按实体 protoId 补齐
// 已存在的 StationComponent；容器会增长，不截断仍有物品或正在执行任务的无人机。
[HarmonyPatch(typeof(PlanetTransport), "Import")]
static class Patch_StationCapacityMigration
{
    static void Postfix(PlanetTransport __instance)
    {
        try
        {
            var factory = __instance.factory;
            if (factory == null || factory.entityPool == null || __instance.stationPool == null) return;
            int changed = 0;
            for (int stationId = 1; stationId < __instance.stationPool.Length; stationId++)
            {
                var st = __instance.stationPool[stationId];
                // Slot 0 is skipped, as are slots with a mismatched id or an entity outside the
                // pool.
                if (st == null || st.id != stationId || st.entityId <= 0 || st.entityId >= factory.entityPool.Length) continue;
                int protoId = factory.entityPool[st.entityId].protoId;
                // 只认两栋超级建筑
                if (protoId != ProtoInjector.SuperMiner && protoId != ProtoInjector.SuperBlackbox) continue;
                var item = LDB.items.Select(protoId);
                var prefab = item != null ? item.prefabDesc : null;
                if (prefab == null) continue;
                changed += ResizeStorage(st, prefab.stationMaxItemKinds);
                changed += ResizeDrones(st, prefab.stationMaxDroneCount);
            }
            if (changed > 0) Plugin.Log.LogInfo($"[EasyBuildings] 老存档建筑容量已补齐（{changed} 处）");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[EasyBuildings] 存档容量迁移失败：{e.Message}");
        }
    }

    static int ResizeStorage(StationComponent st, int want)
    {
        int changed = 0;
        // A null storage array is not created here.
        if (st.storage != null && want > st.storage.Length)
        {
            var grown = new StationStore[want];
            Array.Copy(st.storage, grown, st.storage.Length);
            st.storage = grown;
            changed++;
        }
        // priorityLocks is sized to the larger of want and the storage length, so storage 12 with
        // want 10 still needs 12 locks.
        int storeCount = st.storage != null ? Math.Max(want, st.storage.Length) : want;
        if (st.priorityLocks != null && storeCount > st.priorityLocks.Length)
        {
            var grown = new StationPriorityLock[storeCount];
            Array.Copy(st.priorityLocks, grown, st.priorityLocks.Length);
            st.priorityLocks = grown;
            changed++;
        }
        return changed;
    }

    static int ResizeDrones(StationComponent st, int want)
    {
        // Null arrays or arrays already large enough return 0; added slots hold default DroneData.
        if (st.workDroneDatas == null || want <= st.workDroneDatas.Length) return 0;
        int old = st.workDroneDatas.Length;
        var datas = new DroneData[want];
        Array.Copy(st.workDroneDatas, datas, old);
        st.workDroneDatas = datas;

        var orders = new LocalLogisticOrder[want];
        // At most the old drone count of orders is copied; a missing order array is replaced by a
        // new one of the new size.
        if (st.workDroneOrders != null) Array.Copy(st.workDroneOrders, orders, Math.Min(st.workDroneOrders.Length, old));
        st.workDroneOrders = orders;
        // After growth want exceeds the old array length, so these clamps only lower counts that
        // were already above it.
        if (st.idleDroneCount > want) st.idleDroneCount = want;
        if (st.workDroneCount > want) st.workDroneCount = want;
        return 1;
    }
}
