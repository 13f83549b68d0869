/*
 * Covers persistence of mod state through a sidecar file, named after the save plus ".mod.dat",
 * that holds GameState in versioned chunks. The sidecar must follow save, load, autosave rotation
 * and delete. When it is missing, settings are imported from values packed into entity animation
 * floats and station fields, and those fields are then reset to defaults. Other cases cover recipe
 * unlock from the tech, the growth of station arrays on load, run state read at each chunk
 * version, and a corrupt chunk count that clears all state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Persistence;
using DSPEasyBuildings.Protos;
using HarmonyLib;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class SaveTests
{
    static string Sidecar(string save) => GameConfig.gameSaveFolder + save + ".mod.dat";

    /// <summary>
    /// Loads the save and returns factory 0, which is the only factory these tests build on.
    /// </summary>
    static PlanetFactory Load(string save)
    {
        Assert.True(GameSave.LoadCurrentGame(save));
        return GameMain.data.factories[0];
    }

    /// <summary>
    /// Deleting the sidecar forces the load to use the legacy import instead of the chunks.
    /// </summary>
    static PlanetFactory SaveWithoutSidecar(PlanetFactory f, string save)
    {
        GameSave.SaveCurrentGame(save);
        File.Delete(Sidecar(save));
        return Load(save);
    }

    /// <summary>
    /// Reinterprets the int's bits as a float, so a packed value can be stored bit for bit in a
    /// float field.
    /// </summary>
    static float Bits(int bits) => BitConverter.Int32BitsToSingle(bits);

    /// <summary>
    /// Packs slot i into an 18-bit field at bit 18 * i of a 128-bit value. Bits 0 to 31 go to
    /// deliveryShips, bits 32 to 95 go to tripRangeShips, and bits 96 and up go to warpEnableDist
    /// as raw double bits. warperMaxCount holds 19266 in its top 16 bits, the slot count from bit
    /// 11, the states from bit 8 and a 1 in bit 0.
    /// </summary>
    static void Carry(StationComponent st, int states, params int[] slots)
    {
        UInt128 all = 0;
        // Casting through uint keeps each slot's bits from being sign-extended into the slots
        // above it.
        for (int i = 0; i < slots.Length; i++) all |= (UInt128)(uint)slots[i] << (i * 18);
        st.warperMaxCount = (19266 << 16) | (slots.Length << 11) | (states << 8) | 1;
        st.deliveryShips = (int)(uint)all;
        st.tripRangeShips = BitConverter.Int64BitsToDouble((long)(ulong)(all >> 32));
        st.warpEnableDist = BitConverter.Int64BitsToDouble((long)(ulong)(all >> 96));
    }

    static byte[] Payload(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) write(w);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a sidecar by hand: the "MSID" bytes, format 1, the namespace string and the chunk
    /// count, then for each chunk its id, version, payload length and payload.
    /// </summary>
    static void WriteSidecar(string save, params (string Id, int Version, byte[] Payload)[] chunks)
    {
        using var w = new BinaryWriter(File.Create(Sidecar(save)));
        w.Write("MSID"u8.ToArray());
        w.Write(1);
        w.Write(GameState.SaveNamespace);
        w.Write(chunks.Length);
        foreach (var c in chunks) { w.Write(c.Id); w.Write(c.Version); w.Write(c.Payload.Length); w.Write(c.Payload); }
    }

    [Fact]
    public void SidecarTravelsWithSaveLoadAutosaveAndDelete()
    {
        var f = World.NewGame();
        // Clears earlier autosaves so the rotation checked below starts empty.
        foreach (var old in Directory.GetFiles(Directory.CreateDirectory(GameConfig.gameSaveFolder).FullName, "_autosave*")) File.Delete(old);
        int miner = World.Build(f, ProtoInjector.SuperMiner);
        BuildingLogic.SetMinerRate(f, miner, 200);
        GameSave.SaveCurrentGame("sidecar");
        Assert.True(File.Exists(Sidecar("sidecar")));
        BuildingLogic.SetMinerRate(f, miner, 80);
        // The rate of 80 set after saving is discarded by the load, which brings back 200.
        Assert.Equal(200, BuildingLogic.GetMinerRate(Load("sidecar"), miner));

        GameSave.AutoSave();
        BuildingLogic.SetMinerRate(GameMain.data.factories[0], miner, 250);
        GameSave.AutoSave();
        // The temporary autosave leaves no sidecar behind. After rotation, slot 0 holds the newer
        // 250 and slot 1 the older 200.
        Assert.False(File.Exists(Sidecar(GameSave.AutoSaveTmp)));
        Assert.Equal(250, BuildingLogic.GetMinerRate(Load(GameSave.AutoSave0), miner));
        Assert.Equal(200, BuildingLogic.GetMinerRate(Load(GameSave.AutoSave1), miner));

        var entry = new UIGameSaveEntry();
        Traverse.Create(entry).Field("fileInfo").SetValue(new FileInfo(GameConfig.gameSaveFolder + "sidecar.dsp"));
        // Deleting a save from the save list also deletes its sidecar.
        Traverse.Create(entry).Method("DeleteSaveFile").GetValue();
        Assert.False(File.Exists(Sidecar("sidecar")));

        World.NewGame();
        // A new game clears the state left by the loaded save.
        Assert.Empty(GameState.MinerRates);
    }

    [Fact]
    public void LegacyCarriersAreImportedAndPutBackToDefaults()
    {
        var f = World.NewGame();
        int miner = World.Build(f, ProtoInjector.SuperMiner);
        int box = World.Build(f, ProtoInjector.SuperBlackbox);
        // Each float carries a value in its low bits under fixed upper bits. For example,
        // 0x4B5B0000 | 200 carries miner rate 200, and for the box prepare_length holds a machine
        // count of 7 at bit 16 and item 2305 in the low bits.
        f.entityAnimPool[miner].working_length = Bits(0x4B5B0000 | 200);
        f.entityAnimPool[box].working_length = Bits(0x4C5C0000 | 1101);
        f.entityAnimPool[box].prepare_length = Bits(0x40000000 | (7 << 16) | 2305);
        // After import, slot 1201 with 1 at bit 14 becomes recipe choice 1 for 1201, and slot 1001
        // with bit 17 set becomes a raw entry. States 2 come back as work off and logistics on.
        Carry(World.Station(f, box), 2, 1201 | (1 << 14), 1001 | (1 << 17));
        // This machine lives only in GameState. Once the sidecar is deleted it is gone, and the
        // miner has no packed value to import, so its machine item reads 0.
        BuildingLogic.SetMachine(f, miner, 2305, 3);

        f = SaveWithoutSidecar(f, "legacy");
        Assert.Equal(200, BuildingLogic.GetMinerRate(f, miner));
        Assert.Equal(0, BuildingLogic.GetMachineItem(f, miner));
        Assert.Equal(1101, BuildingLogic.GetBlackboxTarget(f, box));
        Assert.Equal((2305, 7), (BuildingLogic.GetMachineItem(f, box), BuildingLogic.GetMachineCount(f, box)));
        var s = BuildingLogic.GetSettings(f, box);
        Assert.Equal((false, true), (s.WorkOn, s.LogisticsOn));
        Assert.Equal(1, s.RecipeChoice[1201]);
        Assert.Equal(new[] { 1001 }, s.Raw);
        // After import the carrier floats are reset to 1 and 0, and the station fields to 0, 100,
        // 2.4e10 and 480000.
        Assert.Equal((1f, 0f), (f.entityAnimPool[miner].working_length, f.entityAnimPool[miner].prepare_length));
        Assert.Equal((1f, 0f), (f.entityAnimPool[box].working_length, f.entityAnimPool[box].prepare_length));
        var st = World.Station(f, box);
        Assert.Equal((0, 100, 2.4e10, 480000d), (st.warperMaxCount, st.deliveryShips, st.tripRangeShips, st.warpEnableDist));
    }

    [Fact]
    public void LegacyImportClampsRatesAndReadsSlotBits()
    {
        var f = World.NewGame();
        int low = World.Build(f, ProtoInjector.SuperMiner), high = World.Build(f, ProtoInjector.SuperMiner);
        int box = World.Build(f, ProtoInjector.SuperBlackbox), empty = World.Build(f, ProtoInjector.SuperBlackbox);
        int plain = World.Build(f, 2305);
        f.entityAnimPool[plain].prepare_length = 2.1f;
        // Rate 20 is clamped up to 50, and 0xFFF (4095) down to 300.
        f.entityAnimPool[low].working_length = Bits(0x4B5B0000 | 20);
        f.entityAnimPool[high].working_length = Bits(0x4B5B0FFF);
        f.entityAnimPool[box].prepare_length = Bits(0x40000000 | (37 << 16) | 2305);
        // A machine count of 5 with item 0 yields no machine entry, yet prepare_length is still
        // reset to 0.
        f.entityAnimPool[empty].prepare_length = Bits(0x40000000 | (5 << 16));
        // Empty slots are skipped: only 1104 with 5 at bit 14 becomes a recipe choice, and only
        // 1002 with bit 17 becomes raw.
        Carry(World.Station(f, box), 1, 0, 1104 | (5 << 14), 0, 0, 0, 1002 | (1 << 17));

        f = SaveWithoutSidecar(f, "legacy-rules");
        Assert.Equal((50, 300), (BuildingLogic.GetMinerRate(f, low), BuildingLogic.GetMinerRate(f, high)));
        // The packed count of 37 comes back as 5.
        Assert.Equal((2305, 5), (BuildingLogic.GetMachineItem(f, box), BuildingLogic.GetMachineCount(f, box)));
        Assert.False(GameState.Machines.ContainsKey(GameState.Key(f, empty)));
        Assert.Equal(0f, f.entityAnimPool[empty].prepare_length);
        // The vanilla building 2305 keeps its float out of GameState even though a value is set.
        Assert.False(GameState.Machines.ContainsKey(GameState.Key(f, plain)));
        var s = BuildingLogic.GetSettings(f, box);
        Assert.Equal(KeyValuePair.Create(1104, 5), Assert.Single(s.RecipeChoice));
        Assert.Equal(new[] { 1002 }, s.Raw);
    }

    [Fact]
    public void UnlockedTechUnlocksTheModRecipesOnLoad()
    {
        World.NewGame();
        GameMain.history.techStates[ProtoInjector.tech.ID] = new TechState { unlocked = true };
        GameSave.SaveCurrentGame("tech");
        Load("tech");
        // With the tech unlocked in the saved history, every mod recipe is unlocked after load.
        // Without it, none are.
        Assert.All(ProtoInjector.recipes, r => Assert.True(GameMain.history.RecipeUnlocked(r.ID)));

        World.NewGame();
        GameSave.SaveCurrentGame("no-tech");
        Load("no-tech");
        Assert.Empty(GameMain.history.recipeUnlocked);
    }

    [Fact]
    public void LoadedSuperStationsGrowToThePrototypeButNeverShrink()
    {
        var f = World.NewGame();
        int miner = World.Build(f, ProtoInjector.SuperMiner), box = World.Build(f, ProtoInjector.SuperBlackbox), plain = World.Build(f, 2103);
        var st = World.Station(f, miner);
        // The miner's station is shrunk to 4 slots and 20 drones. After load it grows to 12 and 50
        // and keeps slot 0's contents. The box's larger 16 and 60 stay as they are, and the plain
        // station 2103 keeps its 2 slots.
        st.storage = [new StationStore { itemId = 1001, count = 30 }, default, default, default];
        st.priorityLocks = new StationPriorityLock[4];
        st.workDroneDatas = new DroneData[20];
        st.workDroneOrders = new LocalLogisticOrder[20];
        World.Station(f, plain).storage = new StationStore[2];
        var big = World.Station(f, box);
        big.storage = new StationStore[16];
        big.workDroneDatas = new DroneData[60];
        big.workDroneOrders = new LocalLogisticOrder[60];

        GameSave.SaveCurrentGame("capacity");
        f = Load("capacity");
        st = World.Station(f, miner);
        Assert.Equal((12, 12, 50, 50), (st.storage.Length, st.priorityLocks.Length, st.workDroneDatas.Length, st.workDroneOrders.Length));
        Assert.Equal((1001, 30), (st.storage[0].itemId, st.storage[0].count));
        big = World.Station(f, box);
        Assert.Equal((16, 16, 60, 60), (big.storage.Length, big.priorityLocks.Length, big.workDroneDatas.Length, big.workDroneOrders.Length));
        Assert.Equal(2, World.Station(f, plain).storage.Length);
    }

    [Fact]
    public void RunStateIsReadAtEachSavedVersion()
    {
        var f = World.NewGame();
        GameSave.SaveCurrentGame("runs");
        long key = GameState.Key(f, 5);
        // Replaces the sidecar with one BBRN chunk of the given version holding a single entry for
        // key, then loads and returns that entry.
        BlackboxRunState Read(int version, Action<BinaryWriter> value)
        {
            WriteSidecar("runs", ("BBRN", version, Payload(w => { w.Write(1); w.Write(key); value(w); })));
            Load("runs");
            return GameState.BlackboxRuns[key];
        }

        // In version 1, Total 0.5 comes back as 1 and Ticks as 2, and one raw pair (1001, 4) is
        // read.
        var v1 = Read(1, w => { w.Write(1101); w.Write(7); w.Write(3); w.Write(12f); w.Write(0.5f); w.Write(1); w.Write(1001); w.Write(4); });
        Assert.Equal((1101, 7, 3, 12f, 1f, 2), (v1.Target, v1.Signature, v1.Batches, v1.Work, v1.Total, v1.Ticks));
        Assert.Equal((1001, 4), (Assert.Single(v1.RawIds), Assert.Single(v1.RawCounts)));
        // In version 2, batches of -2 come back as 0, while total 40 and ticks 9 are kept.
        var v2 = Read(2, w => { w.Write(1101); w.Write(7); w.Write(-2); w.Write(12f); w.Write(40f); w.Write(9); w.Write(0); });
        Assert.Equal((0, 40f, 9), (v2.Batches, v2.Total, v2.Ticks));
        // Version 3 has no batch field, and ticks of -4 come back as 0.
        var v3 = Read(3, w => { w.Write(1201); w.Write(8); w.Write(6f); w.Write(30f); w.Write(-4); });
        Assert.Equal((1201, 8, 6f, 30f, 0), (v3.Target, v3.Signature, v3.Work, v3.Total, v3.Ticks));
    }

    [Fact]
    public void CorruptChunkCountResetsTheStateOnLoad()
    {
        var f = World.NewGame();
        GameSave.SaveCurrentGame("corrupt");
        long key = GameState.Key(f, 5);
        // The valid MINE chunk comes first; the BBCF chunk then claims 5000 entries. The load must
        // drop all state, including the miner rate, and log the failure.
        WriteSidecar("corrupt",
            ("MINE", 1, Payload(w => { w.Write(1); w.Write(key); w.Write(200); })),
            ("BBCF", 1, Payload(w => { w.Write(1); w.Write(key); w.Write((byte)1); w.Write(5000); w.Write(0); })));
        int logged = World.Log.Length;
        Load("corrupt");
        Assert.Empty(GameState.MinerRates);
        Assert.Empty(GameState.Blackboxes);
        Assert.Contains("读模组存档旁车失败", World.Log[logged..]);
    }
}
