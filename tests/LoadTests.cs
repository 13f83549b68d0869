/*
 * After the plugin loads, the log must name the framework assembly and show the loaded message.
 * Eight save chunk kinds must be registered under DSPEasyBuildings, and Harmony must hold exactly
 * 23 patched methods, including the two named here.
 */
using System.IO;
using System.Linq;
using DSPEasy.Framework.Save;
using DSPEasyBuildings.Protos;
using HarmonyLib;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class LoadTests
{
    public LoadTests() => _ = World.Log;

    [Fact]
    public void AwakeLogsRegistersAndPatchesEverything()
    {
        Assert.Contains("框架程序集：" + typeof(ModSave).Assembly.Location, World.Log);
        Assert.Contains("插件已加载", World.Log);
        Assert.Equal(8, ModSave.DescribeCounts("DSPEasyBuildings").Split(',').Length);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("StationComponent.TakeItem", patched);
        Assert.Contains("UIEntityBriefInfo._OnUpdate", patched);
        // This is an exact count, so adding or removing any patch changes this number.
        Assert.Equal(23, patched.Count);
    }
}
