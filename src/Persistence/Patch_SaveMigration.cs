/*
 * After the game imports its history data, any mod recipe still locked is unlocked if the mod's
 * tech is already unlocked, and the number added is logged. Nothing happens before injection, when
 * the tech has no state entry, or while it is locked. Errors are logged as warnings and loading
 * continues.
 */
using System;
using HarmonyLib;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Persistence;

// 老存档补解锁：本模组科技已解锁时，补上尚未解锁的本模组配方。
[HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.Import))]
static class Patch_SaveMigration
{
    static void Postfix(GameHistoryData __instance)
    {
        try
        {
            if (!ProtoInjector.Injected || ProtoInjector.tech == null || __instance == null) return;
            var states = __instance.techStates;
            if (states == null) return;
            if (!states.TryGetValue(ProtoInjector.tech.ID, out var ts) || !ts.unlocked) return;

            int n = 0;
            foreach (var r in ProtoInjector.recipes)
            {
                if (r == null) continue;
                // Recipes already unlocked are skipped, so running on every load never unlocks one
                // twice.
                if (!__instance.RecipeUnlocked(r.ID))
                {
                    __instance.UnlockRecipe(r.ID);
                    n++;
                }
            }
            if (n > 0) Plugin.Log.LogInfo($"[EasyBuildings] 老存档补解锁配方 {n} 条");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[EasyBuildings] 存档配方迁移失败：{e.Message}");
        }
    }
}
