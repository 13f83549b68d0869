/*
 * Runs as a Harmony prefix before a planet factory removes an entity. It acts only when the
 * prototypes have been injected and the id names a live entity of one of the mod's building types;
 * then BuildingLogic drops its per-entity data, with the black box going through its own demolish
 * hook. Running first means the entity record still holds its protoId. Any exception is logged as
 * a warning, and the removal itself still goes ahead.
 */
using System;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.RemoveEntityWithComponents))]
    internal static class Patch_DemolishModBuildings
    {
        private static void Prefix(PlanetFactory __instance, int id)
        {
            try
            {
                if (!ProtoInjector.Injected) return;
                if (__instance == null || __instance.entityPool == null) return;
                if (id <= 0 || id >= __instance.entityCursor) return;
                // An empty slot holds id 0, so this skips ids whose entity is already gone.
                if (__instance.entityPool[id].id != id) return;
                var proto = __instance.entityPool[id].protoId;
                if (proto == ProtoInjector.SuperBlackbox)
                    BuildingLogic.BeforeBlackboxDemolish(__instance, id);
                else if (proto == ProtoInjector.SuperMiner || proto == ProtoInjector.SuperTurret
                    || proto == ProtoInjector.SuperDefenseStation
                    || proto == ProtoInjector.SuperEjector || proto == ProtoInjector.RemoteCharger
                    || proto == ProtoInjector.SuperGenerator || proto == ProtoInjector.SuperSorter
                    || proto == ProtoInjector.SuperLab)
                    BuildingLogic.ForgetEntity(__instance, id);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[EasyBuildings] 拆除清场失败：{ex.Message}");
            }
        }
    }
}
