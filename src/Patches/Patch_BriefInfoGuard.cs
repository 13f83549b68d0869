/*
 * A Harmony finalizer on the brief-info panel's update swallows IndexOutOfRangeException and
 * passes every other exception on unchanged. On the first swallowed one it logs the length of the
 * panel's icons array.
 */
using HarmonyLib;

namespace DSPEasyBuildings.Patches;

// _OnUpdate 图标数组越界时吞掉异常，只记一次日志。用 Finalizer 不动游戏代码。
[HarmonyPatch(typeof(UIEntityBriefInfo), "_OnUpdate")]
static class Patch_BriefInfoGuard
{
    /// <summary>
    /// Never reset in this class, so only the first swallowed exception is logged.
    /// </summary>
    static bool _logged;
    static System.Exception Finalizer(System.Exception __exception)
    {
        if (!(__exception is System.IndexOutOfRangeException)) return __exception;
        if (!_logged)
        {
            _logged = true;
            try
            {
                // Reads icons from whichever panel FindObjectOfType returns; -1 is logged for a
                // null array, and the empty catch keeps the logging itself from throwing.
                var icons = HarmonyLib.Traverse.Create(UnityEngine.Object.FindObjectOfType<UIEntityBriefInfo>()).Field("icons").GetValue<System.Array>();
                Plugin.Log.LogWarning($"[EasyBuildings] UIEntityBriefInfo 图标越界已拦截；icons.Length={icons?.Length ?? -1}");
            }
            catch { }
        }
        // Returning null tells Harmony the exception is handled.
        return null;
    }
}
