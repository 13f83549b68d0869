/*
 * Extends stations whose storage has more than six slots and speeds up the mod's research lab.
 * AddItem is replaced so items stack onto any slot holding the same item. UpdateNeeds is extended
 * so every unfilled slot becomes a need, and the four-parameter TakeItem is replaced so takers can
 * pull from any slot listed in the needs table. Station storage is locked while slots change. The
 * lab patch multiplies research_speed by ten for labs whose entity uses ProtoInjector.SuperLab.
 */
using System;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using HarmonyLib;

namespace DSPEasyBuildings.Patches
{
    /// <summary>多格站（storage 超过 6 格）收货：已有同种物品的格子就地堆叠；
    /// 没有同种物品的格子时不收货。</summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.AddItem))]
    internal static class Patch_StationAddItemAnySlot
    {
        private static bool Prefix(StationComponent __instance, int itemId, int count, int inc, ref int __result)
        {
            var store = __instance.storage;
            // Non-positive item ids and stations with six or fewer slots go to the original
            // AddItem.
            if (itemId <= 0 || store == null || store.Length <= 6) return true;

            // 就地堆叠：找到同种物品的格子，数量和增产点数直接加进去。
            var stored = 0;
            var hit = false;
            try
            {
                // Only the first slot holding itemId receives the items.
                lock (store)
                {
                    for (var i = 0; i < store.Length; i++)
                    {
                        if (store[i].itemId != itemId) continue;
                        store[i].count += count;
                        store[i].inc += inc;
                        stored = count;
                        hit = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (BuildingLogic.ErrorLogged++ < 5)
                    Plugin.Log.LogWarning($"[EasyBuildings] 多格站收货 Patch: {ex.Message}");
                // If the loop throws, returning true lets the original AddItem handle the call.
                return true;
            }
            if (hit)
            {
                __result = stored;
                return false;
            }
            // With no matching slot the original is still skipped and 0 is reported, so the items
            // are not accepted.
            __result = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(LabComponent), nameof(LabComponent.InternalUpdateResearch))]
    internal static class Patch_LabResearchSpeed
    {
        /// <summary>
        /// Changes the speed argument before the original research update uses it.
        /// </summary>
        private static void Prefix(LabComponent __instance, ref float research_speed)
        {
            try
            {
                if (research_speed <= 0) return; // 原版已经停了就别改它的「停摆」决定
                if (!IsOurs(__instance)) return;
                // For example, a passed speed of 1.5 becomes 15.
                research_speed *= 10f;
            }
            catch (Exception ex)
            {
                if (BuildingLogic.ErrorLogged++ < 5)
                    Plugin.Log.LogWarning($"[EasyBuildings] 研究站提速 Patch: {ex.Message}");
            }
        }

        /// <summary>
        /// Decides whether a lab uses the SuperLab prototype by finding the factory it belongs to
        /// and reading its entity.
        /// </summary>
        private static bool IsOurs(LabComponent lab)
        {
            // Only labs whose speed and speedOverride are both zero are considered.
            if (lab.speed != 0 || lab.speedOverride != 0) return false;
            if (lab.entityId <= 0) return false;
            var gd = GameMain.data;
            if (gd?.factories == null) return false;
            // Entity IDs are only unique within one factory, so the factory that decides is the one
            // whose lab pool entry is this lab (the same matrix array).
            for (var i = 0; i < gd.factoryCount; i++)
            {
                var f = gd.factories[i];
                var labs = f?.factorySystem?.labPool;
                // A factory is skipped unless its labPool slot at lab.id holds the same
                // matrixServed array reference as this lab.
                if (labs == null || lab.id <= 0 || lab.id >= labs.Length || labs[lab.id].matrixServed != lab.matrixServed) continue;
                if (f.entityPool == null || lab.entityId >= f.entityPool.Length) continue;
                ref var e = ref f.entityPool[lab.entityId];
                if (e.id != lab.entityId) continue;
                // The first factory that passes the checks decides the result; later factories are
                // not examined.
                return e.protoId == ProtoInjector.SuperLab;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateNeeds))]
    internal static class Patch_StationNeedsAllSlots
    {
        private static void Postfix(StationComponent __instance)
        {
            var store = __instance.storage;
            var needs = __instance.needs;
            if (store == null || needs == null) return;
            // Interstellar stations keep the needs table produced by the original method.
            if (__instance.isStellar) return;
            // Once needs is as long as storage, this returns early.
            if (store.Length <= needs.Length) return;
            // 需求表必须跟着 storage 涨：每个没满的格子都算需求。
            var rebuilt = new int[store.Length];
            for (var i = 0; i < rebuilt.Length; i++)
                rebuilt[i] = store[i].count < store[i].max ? store[i].itemId : 0;
            __instance.needs = rebuilt;
        }
    }

    /// <summary>机械臂用的是另一个重载：`TakeItem(ref itemId, ref count, int[] needs, out int inc)`。
    /// needs 表超过 6 格时，这里用「needs 里有的物品 + 存货 >0」从所有格子里取货，
    /// 并返回命中格子带来的 inc，避免取走的物品丢了增产等级；取不到时返回空。</summary>
    [HarmonyPatch]
    internal static class Patch_StationTakeItemNeeds
    {
        /// <summary>
        /// Selects the public instance TakeItem overload that has four parameters, or returns null
        /// if none is found.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            var methods = typeof(StationComponent).GetMethods(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            for (var i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != nameof(StationComponent.TakeItem)) continue;
                if (methods[i].GetParameters().Length != 4) continue;
                return methods[i];
            }
            return null;
        }

        private static bool Prefix(StationComponent __instance, ref int _itemId, ref int _count,
            int[] _needs, out int _inc)
        {
            _inc = 0;
            // Short needs tables fall through to the original TakeItem, with _inc preset to 0.
            if (_needs == null || _needs.Length <= 6) return true;
            // An item id of zero takes any item that the needs table lists.
            if (_itemId >= 0 && _count > 0)
            {
                // Item id 0 counts as wanted without a needs entry; a positive id must appear in
                // _needs.
                var wanted = _itemId == 0;
                for (var i = 0; i < _needs.Length; i++)
                    if (_needs[i] == _itemId) { wanted = true; break; }
                var store = __instance.storage;
                if (wanted && store != null)
                {
                    lock (store)
                    {
                        for (var i = 0; i < store.Length; i++)
                        {
                            if (store[i].itemId <= 0 || store[i].count <= 0) continue;
                            // For a positive id the slot must hold that id; for id 0 any stored
                            // item listed in _needs qualifies, and the first such slot wins.
                            if (_itemId > 0 ? store[i].itemId != _itemId : Array.IndexOf(_needs, store[i].itemId) < 0) continue;
                            // For example, asking for 5 when 3 are stored takes 3 and reports that
                            // slot's itemId.
                            _count = _count < store[i].count ? _count : store[i].count;
                            _itemId = store[i].itemId;
                            // The slot's count and inc are passed by reference to SplitInc along
                            // with the amount taken, and its return becomes the inc handed back.
                            _inc = DSPEasy.Framework.Items.ItemStack.SplitInc(ref store[i].count, ref store[i].inc, _count);
                            return false;
                        }
                    }
                }
            }
            // Negative ids, non-positive counts, unwanted ids and the absence of a matching slot
            // all end here: nothing is taken and the original is skipped.
            _itemId = 0;
            _count = 0;
            _inc = 0;
            return false;
        }
    }
}
