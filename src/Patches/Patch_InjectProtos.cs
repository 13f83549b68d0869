/*
 * Injects the mod's prototypes in a prefix to InitConstructableItems, so they exist before that
 * method runs. Failures are reported through LastError and logged here.
 */
using HarmonyLib;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Patches;

// 注入时机：InitConstructableItems 之前，后续补丁看得到条目
[HarmonyPatch(typeof(ItemProto), nameof(ItemProto.InitConstructableItems))]
static class Patch_InjectProtos
{
    static void Prefix()
    {
        ProtoInjector.Inject();
        if (ProtoInjector.LastError != null)
            Plugin.Log.LogError($"[EasyBuildings] 注入异常：{ProtoInjector.LastError}");
    }
}
