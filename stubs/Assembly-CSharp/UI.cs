// Stand-in for the game's UI windows (Assembly-CSharp) that the plug-in patches: the assembler
// window's recipe button, the recipe picker, the entity brief info and a save list entry.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class UIRecipePicker
{
    public static bool isOpened { get; private set; }
    public static ERecipeType filter;
    private static Action<RecipeProto> onReturn;

    public static void Popup(Vector2 pos, Action<RecipeProto> _onReturn, ERecipeType filter)
    {
        onReturn = _onReturn;
        UIRecipePicker.filter = filter;
        isOpened = true;
    }

    public static void Close() { isOpened = false; onReturn = null; }

    /// <summary>The player clicks a recipe in the open picker; one outside the filter is not listed.</summary>
    public static void Pick(RecipeProto recipe)
    {
        if (!isOpened || (filter != ERecipeType.None && recipe.Type != filter)) return;
        var back = onReturn;
        Close();
        back(recipe);
    }
}

public class UIAssemblerWindow : MonoBehaviour
{
    public PlanetFactory factory;
    public FactorySystem factorySystem;
    public RectTransform windowTrans = new RectTransform();
    public int assemblerId { get; set; }

    /// <summary>The recipe button: toggles the picker for the assembler's own recipe type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectRecipeClick()
    {
        if (UIRecipePicker.isOpened) { UIRecipePicker.Close(); return; }
        UIRecipePicker.Popup(windowTrans.anchoredPosition + new Vector2(-300f, -135f), OnRecipePickerReturn, factorySystem.assemblerPool[assemblerId].recipeType);
    }

    private void OnRecipePickerReturn(RecipeProto recipe)
    {
        ref var a = ref factorySystem.assemblerPool[assemblerId];
        a.recipeId = recipe.ID;
        a.recipeExecuteData = new RecipeExecuteData { products = recipe.Results };
        a.produced = new int[recipe.Results.Length];
    }
}

public class UIEntityBriefInfo : MonoBehaviour
{
    private int[] icons = new int[8];
    public int[] itemIds = new int[0];

    /// <summary>Puts each item's icon in its slot; more items than slots overruns icons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _OnUpdate()
    {
        for (int i = 0; i < itemIds.Length; i++) icons[i] = itemIds[i];
    }
}

public class UIGameSaveEntry : MonoBehaviour
{
    private FileInfo fileInfo = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeleteSaveFile()
    {
        if (fileInfo != null && fileInfo.Exists) fileInfo.Delete();
    }
}
