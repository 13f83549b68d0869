/*
 * Black-box tests of the super blackbox building. Each test builds one in a fresh game and sets a
 * target item, then ticks the world and checks the station slots the plan lays out, what a round
 * takes and makes, and the text the building reports. Further tests cover recipe choices, raw
 * items, switching targets and stored assemblers. Counts and tick timings are checked as exact
 * numbers, so a change in recipe data or timing shows up as a failed assert.
 */
using System.Collections.Generic;
using System.Linq;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Persistence;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class BlackboxTests
{
    /// <summary>
    /// Slots are laid out from the target alone: the tests read them right after this returns,
    /// before any input is added.
    /// </summary>
    private static (PlanetFactory F, int Id, StationComponent St) Blackbox(int target)
    {
        var f = World.NewGame();
        var id = World.Build(f, ProtoInjector.SuperBlackbox);
        World.Serve(f, 1f);
        BuildingLogic.SetBlackboxTarget(f, id, target);
        BuildingLogic.SetWorkOn(f, id, true);
        World.TickUntil(f, id, 30);
        return (f, id, World.Station(f, id));
    }

    private static int Count(StationComponent st, int item) => st.storage.Where(s => s.itemId == item).Sum(s => s.count);

    /// <summary>
    /// Item ids in slot order, with empty slots (id 0) left out.
    /// </summary>
    private static int[] Items(StationComponent st) => st.storage.Select(s => s.itemId).Where(i => i > 0).ToArray();

    private static BuildingLogic.BlackboxLine Line(PlanetFactory f, int id, int item) => BuildingLogic.DescribeTree(f, id).Single(l => l.ItemId == item);

    private static int Progress(PlanetFactory f, int id, out int period, out int remain)
        => BuildingLogic.GetBlackboxProgress(f, id, out _, out period, out remain, out _);

    [Fact]
    public void RoundTurnsOreIntoMatrixAndByproducts()
    {
        var (f, id, st) = Blackbox(6001);
        // Target first, then the two items a round yields as extras (one each after a round, see
        // below), then the two ores.
        Assert.Equal(new[] { 6001, 1202, 1301, 1001, 1002 }, Items(st));
        st.AddItem(1001, 8, 0);
        st.AddItem(1002, 4, 0);

        // A round takes 132 ticks, which is 2.2 s at 60 ticks a second; 67 ticks in, 66 remain and
        // no matrix is out yet.
        World.Tick(f, 67);
        Assert.Equal(3, Progress(f, id, out var period, out var remain));
        Assert.Equal((132, 66), (period, remain));
        Assert.Equal(0, Count(st, 6001));

        World.Tick(f, 66);
        // At tick 133 the round ends: 8 − 4 iron and 4 − 2 copper stay, and one matrix plus one of
        // each extra come out.
        Assert.Equal(new[] { 1, 1, 1, 4, 2 }, new[] { 6001, 1202, 1301, 1001, 1002 }.Select(i => Count(st, i)));
        Assert.Equal(2, Progress(f, id, out _, out _));

        var text = BuildingLogic.DescribeBlackbox(f, id);
        Assert.Contains("Iron ore ×4、Copper ore ×2", text);
        Assert.Contains("一批产出 1 个，耗时 2.2 秒", text);
        Assert.Contains("1 并发，5x 倍速，单批 2.2 秒", BuildingLogic.DescribeBoost(f, id));
        var tree = BuildingLogic.DescribeTree(f, id);
        Assert.Equal(BuildingLogic.RoleTarget, tree[0].Role);
        Assert.Equal((BuildingLogic.RoleRaw, 4, 4), (Line(f, id, 1001).Role, Line(f, id, 1001).Consume, Line(f, id, 1001).Count));
        Assert.Equal((BuildingLogic.RoleCrafted, 4), (Line(f, id, 1101).Role, Line(f, id, 1101).Consume));
    }

    [Fact]
    public void PlanFollowsRecipeChoiceRawItemsAndByproducts()
    {
        var (f, id, st) = Blackbox(1109);
        Assert.Equal(new[] { 1109, 1006 }, Items(st));
        Assert.Equal(2, Line(f, id, 1109).Producers.Count);

        // Picking the second producer of 1109 swaps the input slot from 1006 to 1007 and makes a
        // batch yield 2.
        BuildingLogic.SetRecipeChoice(f, id, 1109, 1);
        World.TickUntil(f, id, 30);
        Assert.Equal(new[] { 1109, 1007 }, Items(st));
        Assert.Contains("Crude oil ×3", BuildingLogic.DescribeBlackbox(f, id));
        Assert.Contains("一批产出 2 个", BuildingLogic.DescribeBlackbox(f, id));

        BuildingLogic.SetBlackboxTarget(f, id, 6001);
        BuildingLogic.ToggleRaw(f, id, 1301);
        // Kept raw, 1301 becomes an input and its own ore drops out of the plan, halving iron (4 →
        // 2) and copper (2 → 1).
        Assert.Contains("需要输入（可能是中间产物）：Circuit board ×1、Iron ore ×2、Copper ore ×1", BuildingLogic.DescribeBlackbox(f, id));
        Assert.True(Line(f, id, 1301).IsRaw);
        BuildingLogic.ToggleRaw(f, id, 1301);
        Assert.Contains("：Iron ore ×4、Copper ore ×2", BuildingLogic.DescribeBlackbox(f, id));

        BuildingLogic.SetBlackboxTarget(f, id, 1114);
        Assert.Equal((BuildingLogic.RoleByproduct, 1), (Line(f, id, 1120).Role, Line(f, id, 1120).Produce));
        World.TickUntil(f, id, 30);
        Assert.Equal(new[] { 1114, 1120, 1007 }, Items(st));
    }

    [Fact]
    public void TargetOfMoreThanTwelveKindsHasNoPlan()
    {
        var (items, recipes) = (LDB.items.dataArray, LDB.recipes.dataArray);
        AddToTable();
        try
        {
            // Recipe 9100 needs all twelve parts; twelve inputs plus the target make 13 kinds, one
            // over the limit of 12, so there is no plan and no slot.
            var (f, id, st) = Blackbox(9100);
            Assert.Empty(Items(st));
            Assert.Empty(BuildingLogic.DescribeTree(f, id));
            Assert.StartsWith("该产物无法拆解", BuildingLogic.DescribeBlackbox(f, id));
            Assert.Equal("", BuildingLogic.DescribeBoost(f, id));

            // Making 9020 would bring in 9021 and 9022: 10 parts + 2 + target = 13 kinds. So 9020
            // stays an input, counted as blocked, and the slots are 9101, ten parts and 9020, 12
            // in all.
            BuildingLogic.SetBlackboxTarget(f, id, 9101);
            Assert.Equal(1, Line(f, id, 9020).Blocked);
            Assert.DoesNotContain(BuildingLogic.DescribeTree(f, id), l => l.ItemId == 9021);
            World.TickUntil(f, id, 30);
            Assert.Equal(12, Items(st).Length);
        }
        finally
        {
            (LDB.items.dataArray, LDB.recipes.dataArray) = (items, recipes);
            // The item and recipe tables are shared by every test, so the arrays are put back even
            // after a failed assert, then refreshed as AddToTable does after adding.
            LDB.items.OnAfterDeserialize();
            LDB.recipes.OnAfterDeserialize();
        }
    }

    private static void AddToTable()
    {
        var inputs = Enumerable.Range(9001, 12).ToArray();
        var ids = inputs.Concat(new[] { 9020, 9021, 9022, 9100, 9101 });
        LDB.items.dataArray = LDB.items.dataArray.Concat(ids.Select(i => new ItemProto { ID = i, Name = "Part " + i })).ToArray();
        // Every made-up recipe takes one of each input, makes one result and spends 60 ticks.
        RecipeProto R(int id, int[] ins, int result) => new() { ID = id, Name = "R" + id, Type = ERecipeType.Assemble, TimeSpend = 60, Items = ins, ItemCounts = ins.Select(_ => 1).ToArray(), Results = new[] { result }, ResultCounts = new[] { 1 } };
        LDB.recipes.dataArray = LDB.recipes.dataArray.Concat(new[]
        {
            R(9100, inputs, 9100), R(9101, inputs.Take(10).Append(9020).ToArray(), 9101), R(9102, new[] { 9021, 9022 }, 9020),
        }).ToArray();
        LDB.items.OnAfterDeserialize();
        LDB.recipes.OnAfterDeserialize();
    }

    [Fact]
    public void SwitchingTargetRefundsReservedRound()
    {
        var (f, id, st) = Blackbox(6001);
        var vein = f.AddVeinData(new VeinData { productId = 1002, amount = 100 });
        var key = GameState.Key(f, id);
        // A round already reserved for two batches, each having taken 4 iron and 2 copper.
        GameState.BlackboxRuns[key] = new BlackboxRunState
        {
            Target = 6001, Signature = BuildingLogic.GetSettings(f, id).Signature, Batches = 2, Work = 300f, Total = 660f,
            RawIds = new[] { 1001, 1002 }, RawCounts = new[] { 4, 2 },
        };
        BuildingLogic.SetBlackboxTarget(f, id, 1109);
        World.Tick(f, 1);

        Assert.False(GameState.BlackboxRuns.ContainsKey(key));
        // Two batches give back 8 iron to the station as a supply slot, and 4 copper to the copper
        // vein (100 → 104) rather than the station.
        Assert.Equal(8, Count(st, 1001));
        Assert.Equal(ELogisticStorage.Supply, st.storage.Single(s => s.itemId == 1001).localLogic);
        Assert.Equal(0, Count(st, 1002));
        Assert.Equal(104, f.veinPool[vein].amount);
        Assert.False(BuildingLogic.GetSettings(f, id).WorkOn);
        Assert.Equal(1, Progress(f, id, out _, out _));
    }

    [Fact]
    public void StoredAssemblersAddBatchesAndSpeed()
    {
        var (f, id, st) = Blackbox(6001);
        // Item 2103 is not taken at all; all three of 2305 are.
        Assert.Equal(0, BuildingLogic.AddMachines(f, id, 2103, 3));
        Assert.Equal(3, BuildingLogic.AddMachines(f, id, 2305, 3));
        st.AddItem(1001, 40, 0);
        st.AddItem(1002, 20, 0);

        // Three assemblers give 4 parallel batches at 5.6x. The round's 660 ticks (132 × 5) over
        // 5.6 round up to 118, and output lands one tick later, as 133 = 132 + 1 in the first
        // test.
        World.Tick(f, 118);
        Assert.Equal(0, Count(st, 6001));
        World.Tick(f, 1);
        // Four batches take 16 iron and 8 copper, leaving 24 and 12.
        Assert.Equal(new[] { 4, 4, 4, 24, 12 }, new[] { 6001, 1202, 1301, 1001, 1002 }.Select(i => Count(st, i)));
        Assert.Contains("塞入制造台 3 台：4 并发，5.6x 倍速", BuildingLogic.DescribeBoost(f, id));

        // Only 97 more fit, so storage stops at 100 assemblers.
        Assert.Equal(97, BuildingLogic.AddMachines(f, id, 2305, 200));
        Assert.Contains("100 台：101 并发，25x 倍速", BuildingLogic.DescribeBoost(f, id));
        // 660 / 25 = 26.4 rounds up to 27, plus the extra tick. 101 batches could run, but 24 iron
        // and 12 copper allow only 6, so 4 + 6 = 10 matrices are made and no ore is left.
        World.Tick(f, 1 + 27);
        Assert.Equal(new[] { 10, 0, 0 }, new[] { 6001, 1001, 1002 }.Select(i => Count(st, i)));
    }
}
