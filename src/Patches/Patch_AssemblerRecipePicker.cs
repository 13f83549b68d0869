/*
 * Intercepts the assembler window's recipe-button click, but only for the mod's super assembler.
 * For that entity it toggles the game's recipe picker itself, opening it unfiltered beside the
 * window and sending the chosen recipe to the window's own return handler. Private members are
 * reached through Traverse and reflection. Any guard that fails, and any exception, returns true
 * so the game's handler runs instead.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Patches;

// 超级装配机的配方按钮：选择器已打开则关闭，否则弹出选择器，选中结果交回装配机窗。
[HarmonyPatch(typeof(UIAssemblerWindow), "OnSelectRecipeClick")]
static class Patch_AssemblerRecipePicker
{
    /// <summary>
    /// Covers non-public and public, instance and static members so GetMethod can find the window's
    /// non-public return handler.
    /// </summary>
    const BindingFlags All = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    static bool Prefix(UIAssemblerWindow __instance)
    {
        try
        {
            var traverse = HarmonyLib.Traverse.Create(__instance);
            var factory = traverse.Field("factory").GetValue<PlanetFactory>();
            var factorySystem = traverse.Field("factorySystem").GetValue<FactorySystem>();
            int assemblerId = traverse.Property("assemblerId").GetValue<int>();
            // Each early return true lets the original click handler run, so ordinary assemblers
            // keep the game's behaviour.
            if (factory == null || factorySystem == null || assemblerId <= 0) return true;
            ref AssemblerComponent ac = ref factorySystem.assemblerPool[assemblerId];
            // A slot whose id does not match its index is treated like a non-super assembler and
            // left to the game.
            if (ac.id != assemblerId || ac.entityId <= 0) return true;
            if (factory.entityPool[ac.entityId].protoId != ProtoInjector.SuperAssembler) return true;

            if (UIRecipePicker.isOpened)
            {
                UIRecipePicker.Close();
                return false;
            }
            var onReturn = typeof(UIAssemblerWindow).GetMethod("OnRecipePickerReturn", All);
            if (onReturn == null) return true;
            // The delegate is bound to this window instance, so a picked recipe goes to this
            // window's OnRecipePickerReturn.
            var returnAction = (Action<RecipeProto>)Delegate.CreateDelegate(typeof(Action<RecipeProto>), __instance, onReturn);
            var anchor = traverse.Field("windowTrans").GetValue<RectTransform>().anchoredPosition;
            // ERecipeType.None is passed as the filter; the picker is placed 300 left of and 135
            // below the window's anchored position.
            UIRecipePicker.Popup(anchor + new Vector2(-300f, -135f), returnAction, ERecipeType.None);
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[EasyBuildings] 配方选择器 Patch: {e.Message}");
            return true;
        }
    }
}
