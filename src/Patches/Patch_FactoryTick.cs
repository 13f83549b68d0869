/*
 * Runs the mod's building logic after each factory's BeforeGameTick and stops its exceptions
 * there. ErrorLogged is shared with other patches, so five errors in total are logged.
 */
using HarmonyLib;
using DSPEasyBuildings.Buildings;

namespace DSPEasyBuildings.Patches;

// 每个工厂 tick 前驱动建筑逻辑；异常只记录前几次。
[HarmonyPatch(typeof(PlanetFactory), "BeforeGameTick")]
static class Patch_FactoryTick
{
    static void Postfix(PlanetFactory __instance)
    {
        try { BuildingLogic.Tick(__instance); }
        catch (System.Exception e)
        {
            if (BuildingLogic.ErrorLogged++ < 5) Plugin.Log.LogError($"[EasyBuildings] Tick 异常：{e}");
        }
    }
}
