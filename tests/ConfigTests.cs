/*
 * Checks how BuildingsConfig reads the file holding the tech id and the eleven item ids. It covers
 * the defaults written on first run, an edited file used by a separate example process, and each
 * kind of rejected value. Every case writes its file into its own folder under World.Dir and then
 * compares the file on disk with what was written, so loading must never rewrite a user's file.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using DSPEasyBuildings.Config;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class ConfigTests
{
    /// <summary>
    /// A valid file that moves the tech to 1500 and the items to 9500 through 9510. The other cases
    /// swap one line of it to make it invalid.
    /// </summary>
    private const string Valid = "[科技]\nID = 1500\n[物品]\n超级采矿机 = 9500\n超级制造机 = 9501\n远程充电桩 = 9502\n超级发电机 = 9503\n"
        + "超级炮台 = 9504\n超级传送带 = 9505\n超级分拣器 = 9506\n超级研究站 = 9507\n超级黑箱超市 = 9508\n超级电磁-火箭发射器 = 9509\n太空超级防卫站 = 9510\n";

    private static string WriteConfig(string name, string text)
    {
        var dir = Path.Combine(World.Dir, name);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", BuildingsConfig.FileName), text);
        return dir;
    }

    [Fact]
    public void FirstRunWritesDefaultsAndLaterRunsKeepTheUsersFile()
    {
        // The default file produced by the host's own startup uses tech 1999 and items 11500 to
        // 11510.
        var written = File.ReadAllText(Path.Combine(Paths.ConfigPath, BuildingsConfig.FileName));
        Assert.Contains("ID = 1999", written);
        Assert.Contains("超级采矿机 = 11500", written);
        Assert.Contains("太空超级防卫站 = 11510", written);

        var edited = WriteConfig("edited", Valid);
        var run = World.RunExample(edited);
        Assert.Equal(0, run.Code);
        Assert.Contains("Injected item 9500: 超级采矿机", run.Output);
        Assert.Contains("科技=1500", run.Output);
        Assert.Equal(Valid, File.ReadAllText(Path.Combine(edited, "BepInEx", "config", BuildingsConfig.FileName)));

        // Tech 2500 lies outside the accepted tech range, so the run exits with code 1 and nothing
        // is injected.
        var invalid = WriteConfig("invalid", Valid.Replace("ID = 1500", "ID = 2500"));
        run = World.RunExample(invalid);
        Assert.Equal(1, run.Code);
        Assert.Contains("已放弃原型注入", run.Output);
        Assert.Contains("Nothing injected", run.Output);
        Assert.Equal(Valid.Replace("ID = 1500", "ID = 2500"), File.ReadAllText(Path.Combine(invalid, "BepInEx", "config", BuildingsConfig.FileName)));
    }

    /// <summary>
    /// Each row breaks one rule: a tech id below 1000, an item id that repeats 9500, an item id
    /// above 11999, and a value that does not parse. The last argument is a fragment expected in
    /// the error text.
    /// </summary>
    [Theory]
    [InlineData("ID = 1500", "ID = 999", "1000-1999")]
    [InlineData("超级研究站 = 9507", "超级研究站 = 9500", "重复")]
    [InlineData("超级研究站 = 9507", "超级研究站 = 12000", "1-11999")]
    [InlineData("超级研究站 = 9507", "超级研究站 = lots", "失败")]
    public void InvalidValuesSetTheErrorAndKeepTheConfiguredIds(string from, string to, string reason)
    {
        var dir = WriteConfig("bad", Valid.Replace(from, to));
        var before = ProtoInjector.SuperLab;
        // Paths.ConfigPath is process-wide, so it is put back in finally, even if Load throws,
        // before other tests read it.
        var saved = Paths.ConfigPath;
        Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
        try { BuildingsConfig.Load(new ManualLogSource("test")); }
        finally { Paths.ConfigPath = saved; }
        Assert.Contains(reason, BuildingsConfig.Error);
        // A rejected file must leave the ids configured earlier in place; SuperLab stands in for
        // all of them.
        Assert.Equal(before, ProtoInjector.SuperLab);
        Assert.Equal(Valid.Replace(from, to), File.ReadAllText(Path.Combine(dir, "BepInEx", "config", BuildingsConfig.FileName)));
    }
}
