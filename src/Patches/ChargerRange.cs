/*
 * Makes the remote charger's power node cover a radius of 15 and hides its coverage circle. A
 * Harmony prefix rewrites the cover argument when a node is created for an entity whose protoId is
 * ProtoInjector.RemoteCharger. Two postfixes on the renderer's refresh methods call
 * ChargerCoverDraw.Apply, which zeroes those nodes' radii in coverArr and uploads the array again.
 * Nothing is changed until ProtoInjector.Injected is true.
 */
using System;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using HarmonyLib;

namespace DSPEasyBuildings.Patches
{
    /// <summary>新建电力节点时，把远程充电桩节点的覆盖半径改成 15。
    /// 不改原型本身，失败回退什么也不干。</summary>
    [HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.NewNodeComponent))]
    internal static class Patch_ChargerNodeRadius
    {
        private static void Prefix(PowerSystem __instance, int entityId, ref float cover)
        {
            try
            {
                if (!ProtoInjector.Injected || __instance == null) return;
                var factory = __instance.factory;
                if (factory?.entityPool == null) return;
                // entityId indexes entityPool directly, so any out-of-range value leaves cover
                // unchanged; id 0 is excluded as well.
                if (entityId <= 0 || entityId >= factory.entityPool.Length) return;
                if (factory.entityPool[entityId].protoId != ProtoInjector.RemoteCharger) return;
                // Only the argument passed into NewNodeComponent changes; the prototype's own
                // value is untouched.
                cover = 15f;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[EasyBuildings] 充电桩节点半径 Patch: {ex.Message}");
            }
        }
    }

    /// <summary>把远程充电桩在覆盖圈渲染数组里的半径清零，不画它的覆盖圈。</summary>
    internal static class ChargerCoverDraw
    {
        public static void Apply(PowerSystemRenderer renderer)
        {
            try
            {
                if (!ProtoInjector.Injected || renderer == null) return;
                var node = renderer.powerSystem;
                if (node?.nodePool == null) return;
                var factory = node.factory;
                if (factory?.entityPool == null) return;
                var arr = renderer.coverArr;
                var pool = node.nodePool;
                var ep = factory.entityPool;
                if (arr == null) return;
                // The loop is bounded by the node cursor and both array lengths. For example,
                // nodeCursor 10, nodePool length 8 and coverArr length 12 give a limit of 8, so
                // indices 1-7 are visited and slot 0 is skipped.
                var limit = Math.Min(node.nodeCursor, Math.Min(pool.Length, arr.Length));
                var dirty = false;
                for (var i = 1; i < limit; i++)
                {
                    // Entries whose id does not match their index are skipped, as are nodes that
                    // are not chargers.
                    if (pool[i].id != i || !pool[i].isCharger) continue;
                    var eid = pool[i].entityId;
                    if (eid <= 0 || eid >= ep.Length) continue;
                    // The entity must also be live (its id matches its index) and must use the
                    // remote charger prototype.
                    if (ep[eid].id != eid || ep[eid].protoId != ProtoInjector.RemoteCharger) continue;
                    arr[i].r = 0f;
                    dirty = true;
                }
                // The GPU buffer is uploaded again only when at least one radius was zeroed.
                if (dirty && renderer.coverBuffer != null)
                    renderer.coverBuffer.SetData(arr);
            }
            catch (Exception ex)
            {
                // ErrorLogged is shared with other patches, so together they log at most five
                // warnings.
                if (BuildingLogic.ErrorLogged++ < 5)
                    Plugin.Log.LogWarning($"[EasyBuildings] 覆盖圈半径 Patch: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(PowerSystemRenderer), nameof(PowerSystemRenderer.RefreshPowerCover))]
    internal static class Patch_ChargerCoverRadius
    {
        /// <summary>
        /// Runs after RefreshPowerCover, so the zeroed radii replace whatever that refresh wrote.
        /// </summary>
        private static void Postfix(PowerSystemRenderer __instance) => ChargerCoverDraw.Apply(__instance);
    }

    /// <summary>消耗端刷新后同样处理。</summary>
    [HarmonyPatch(typeof(PowerSystemRenderer), nameof(PowerSystemRenderer.RefreshPowerConsumers))]
    internal static class Patch_ChargerCoverRadiusOnConsumerRefresh
    {
        /// <summary>
        /// Applies the same zeroing after RefreshPowerConsumers.
        /// </summary>
        private static void Postfix(PowerSystemRenderer __instance) => ChargerCoverDraw.Apply(__instance);
    }
}
