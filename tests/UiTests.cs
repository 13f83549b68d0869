/*
 * Drives the assembler window and the entity brief info through their private handlers by
 * reflection, checking the recipe picker's static state and the captured log.
 */
using System.Reflection;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class UiTests
{
    [Fact]
    public void SuperAssemblerButtonTogglesAnUnfilteredPicker()
    {
        var f = World.NewGame();
        // Each window is bound to the assembler of a freshly built entity, so its clicks act on
        // that assembler.
        UIAssemblerWindow Window(int protoId) => new()
        {
            factory = f, factorySystem = f.factorySystem, assemblerId = f.entityPool[World.Build(f, protoId)].assemblerId
        };
        var super = Window(ProtoInjector.SuperAssembler);
        World.Invoke(super, "OnSelectRecipeClick");
        Assert.True(UIRecipePicker.isOpened);
        Assert.Equal(ERecipeType.None, UIRecipePicker.filter);
        UIRecipePicker.Pick(LDB.recipes.Select(16));
        Assert.Equal(16, f.factorySystem.assemblerPool[super.assemblerId].recipeId);
        // Two more clicks must end with the picker closed, so the button toggles it.
        World.Invoke(super, "OnSelectRecipeClick");
        World.Invoke(super, "OnSelectRecipeClick");
        Assert.False(UIRecipePicker.isOpened);

        var vanilla = Window(2305);
        World.Invoke(vanilla, "OnSelectRecipeClick");
        Assert.Equal(ERecipeType.Assemble, UIRecipePicker.filter);
        // The picker's state is static, so it is closed here to leave later tests unaffected.
        UIRecipePicker.Close();
    }

    [Fact]
    public void BriefInfoSwallowsAnIconOverrunOnceAndPassesOtherErrors()
    {
        // Reading the log runs World's static setup, so the console tee captures output before any
        // update.
        _ = World.Log;
        var info = new UIEntityBriefInfo { itemIds = new int[12] };
        World.Invoke(info, "_OnUpdate");
        World.Invoke(info, "_OnUpdate");
        // One match after two updates means the message is logged only once.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(World.Log, "图标越界已拦截"));
        info.itemIds = null;
        // Other errors still escape, wrapped by reflection, so the inner exception is checked.
        var e = Assert.Throws<TargetInvocationException>(() => World.Invoke(info, "_OnUpdate"));
        Assert.IsType<System.NullReferenceException>(e.InnerException);
    }
}
