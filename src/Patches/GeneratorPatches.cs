/*
 * Two Harmony patches raise generators whose energy per tick is at least 1,000,000. A postfix on
 * generator creation sets geothermal strength and warmup to full. A prefix on the wind capacity
 * calculation replaces the game's result.
 */
using System;
using HarmonyLib;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Patches;

// 地热：高功率地热发电机新建时强度与预热直接拉满。
[HarmonyPatch(typeof(PowerSystem), "NewGeneratorComponent")]
static class Patch_NewGenerator
{
    static void Postfix(PowerSystem __instance, int entityId, PrefabDesc desc, int __result)
    {
        try
        {
            // __result is the new generator's index in genPool. Nothing is touched until
            // ProtoInjector reports injection done.
            if (!ProtoInjector.Injected || desc == null) return;
            // 只处理地热且每 tick 发电不低于 100 万的原型。
            if (!desc.geothermal || desc.genEnergyPerTick < 1000000L) return;
            // ref writes into the pool slot itself, because the component is a struct and a copy
            // would drop the changes.
            ref var gen = ref __instance.genPool[__result];
            gen.gthStrength = 1f;
            gen.gthAffectStrength = 1f;
            gen.warmup = 1f;
            gen.warmupSpeed = 0f;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[EasyBuildings] NewGenerator postfix: {e.Message}"); }
    }
}

// 风力：高功率风机按满强度出力，boost 时 ×100。
[HarmonyPatch(typeof(PowerGeneratorComponent), nameof(PowerGeneratorComponent.EnergyCap_Wind))]
static class Patch_WindCap
{
    /// <summary>
    /// Returning false skips the game's method, so capacityCurrentTick and __result come only from
    /// here; weaker generators return true and keep the original. Example: 2,000,000 per tick with
    /// boost gives a cap of 200,000,000.
    /// </summary>
    static bool Prefix(ref PowerGeneratorComponent __instance, ref long __result)
    {
        if (__instance.genEnergyPerTick < 1000000L) return true;
        __instance.currentStrength = 1f;
        long cap = __instance.genEnergyPerTick;
        if (__instance.boost) cap *= 100L;
        __instance.capacityCurrentTick = cap;
        __result = cap;
        return false;
    }
}
