/*
 * Holds the mod's per-building runtime state in static dictionaries keyed by planet and entity id.
 * When the class is first used, it registers one save chunk per dictionary with ModSave. Each
 * chunk is constructed over the same dictionary the rest of the mod reads and writes, and supplies
 * only an Id, a Version and how one value is written and read. ResetAll empties every map and the
 * logic caches together. BlackboxRunState is the record kept per running blackbox batch.
 */
using System;
using System.Collections.Generic;
using DSPEasyBuildings.Buildings;
using DSPEasy.Framework.Save;

namespace DSPEasyBuildings.Persistence;

// 运行时状态的唯一数据源。ModSave 只收到写穿式副本，不再全量当存储。
// 存档不再写入 EntityData/Animation/station 载体。
public static class GameState
{
    public const string SaveNamespace = "DSPEasyBuildings";

    /// <summary>
    /// All maps use the Key format below, so one entity can have entries in several maps; legacy
    /// import fills MinerRates with values clamped to 50–300.
    /// </summary>
    public static readonly Dictionary<long, int> MinerRates = new();
    public static readonly Dictionary<long, BuildingLogic.TurretConfig> Turrets = new();
    public static readonly Dictionary<long, BuildingLogic.DefenseConfig> Defenses = new();
    public static readonly Dictionary<long, int> BlackboxTargets = new();
    public static readonly Dictionary<long, BuildingLogic.BlackboxSettings> Blackboxes = new();
    /// <summary>
    /// Legacy import adds Machines entries only for super blackboxes.
    /// </summary>
    public static readonly Dictionary<long, MachineSlot> Machines = new();
    public static readonly Dictionary<long, int> Ejectors = new();
    public static readonly Dictionary<long, BlackboxRunState> BlackboxRuns = new();

    /// <summary>
    /// Puts planetId in the high 32 bits and the entity id in the low 32; the uint cast keeps a
    /// negative id from sign-extending over the planet bits. Example: planet 103, entity 5 gives
    /// 0x0000006700000005.
    /// </summary>
    public static long Key(PlanetFactory f, int entityId) => ((long)f.planetId << 32) | (uint)entityId;

    /// <summary>
    /// Empty body: calling it only forces the static constructor to run, which registers the
    /// chunks.
    /// </summary>
    public static void Initialize() { }

    /// <summary>
    /// Clears all eight maps in place and then the logic caches; the fields are readonly, so the
    /// dictionaries the chunks were built over stay the ones in use.
    /// </summary>
    public static void ResetAll()
    {
        MinerRates.Clear();
        Turrets.Clear();
        Defenses.Clear();
        BlackboxTargets.Clear();
        Blackboxes.Clear();
        Machines.Clear();
        Ejectors.Clear();
        BlackboxRuns.Clear();
        BuildingLogic.ResetRuntimeCaches();
    }

    /// <summary>
    /// Runs once, on first access to any GameState member, so registration happens exactly once per
    /// process.
    /// </summary>
    static GameState()
    {
        ModSave.Register(SaveNamespace, new MinerRateChunk(MinerRates));
        ModSave.Register(SaveNamespace, new TurretChunk(Turrets));
        ModSave.Register(SaveNamespace, new DefenseChunk(Defenses));
        ModSave.Register(SaveNamespace, new BlackboxTargetChunk(BlackboxTargets));
        ModSave.Register(SaveNamespace, new BlackboxConfigChunk(Blackboxes));
        ModSave.Register(SaveNamespace, new MachineChunk(Machines));
        ModSave.Register(SaveNamespace, new EjectorChunk(Ejectors));
        ModSave.Register(SaveNamespace, new BlackboxRunChunk(BlackboxRuns));
    }

    /// <summary>
    /// Version is handed back to ReadValue so older layouts can still be decoded, as
    /// BlackboxRunChunk does.
    /// </summary>
    private sealed class MinerRateChunk : EntityStateChunk<int>
    {
        public MinerRateChunk(Dictionary<long, int> map) : base(map) { }
        public override string Id => "MINE";
        public override int Version => 1;
        protected override void WriteValue(System.IO.BinaryWriter w, int value) => w.Write(value);
        protected override int ReadValue(System.IO.BinaryReader r, int version) => r.ReadInt32();
    }

    private sealed class TurretChunk : EntityStateChunk<BuildingLogic.TurretConfig>
    {
        public TurretChunk(Dictionary<long, BuildingLogic.TurretConfig> map) : base(map) { }
        public override string Id => "TURT";
        public override int Version => 1;
        protected override void WriteValue(System.IO.BinaryWriter w, BuildingLogic.TurretConfig cfg)
        {
            // Range is stored as tenths of an AU in an int: 2.37 becomes 24 and reads back as 2.4,
            // so precision finer than 0.1 is lost.
            int range = (int)Math.Round(cfg.RangeAU * 10f);
            w.Write(range);
            // Flags byte: bit 0 AttackRelay, bit 1 AttackSpace; both set gives 3.
            w.Write((byte)((cfg.AttackRelay ? 1 : 0) | (cfg.AttackSpace ? 2 : 0)));
        }
        protected override BuildingLogic.TurretConfig ReadValue(System.IO.BinaryReader r, int version)
        {
            int range = r.ReadInt32();
            byte flags = r.ReadByte();
            return new BuildingLogic.TurretConfig
            {
                RangeAU = range / 10f,
                AttackRelay = (flags & 1) != 0,
                AttackSpace = (flags & 2) != 0,
            };
        }
    }

    private sealed class DefenseChunk : EntityStateChunk<BuildingLogic.DefenseConfig>
    {
        public DefenseChunk(Dictionary<long, BuildingLogic.DefenseConfig> map) : base(map) { }
        public override string Id => "DEFN";
        public override int Version => 1;
        /// <summary>
        /// Same flag byte as turrets, with no range field.
        /// </summary>
        protected override void WriteValue(System.IO.BinaryWriter w, BuildingLogic.DefenseConfig cfg)
            => w.Write((byte)((cfg.AttackRelay ? 1 : 0) | (cfg.AttackSpace ? 2 : 0)));
        protected override BuildingLogic.DefenseConfig ReadValue(System.IO.BinaryReader r, int version)
        {
            byte flags = r.ReadByte();
            return new BuildingLogic.DefenseConfig { AttackRelay = (flags & 1) != 0, AttackSpace = (flags & 2) != 0 };
        }
    }

    private sealed class BlackboxTargetChunk : EntityStateChunk<int>
    {
        public BlackboxTargetChunk(Dictionary<long, int> map) : base(map) { }
        public override string Id => "BBTG";
        public override int Version => 1;
        protected override void WriteValue(System.IO.BinaryWriter w, int value) => w.Write(value);
        protected override int ReadValue(System.IO.BinaryReader r, int version) => r.ReadInt32();
    }

    private sealed class BlackboxConfigChunk : EntityStateChunk<BuildingLogic.BlackboxSettings>
    {
        public BlackboxConfigChunk(Dictionary<long, BuildingLogic.BlackboxSettings> map) : base(map) { }
        public override string Id => "BBCF";
        public override int Version => 1;
        /// <summary>
        /// Layout: a flags byte (bit 0 WorkOn, bit 1 LogisticsOn), the RecipeChoice count and its
        /// item/choice int pairs, then the Raw count and its item ids.
        /// </summary>
        protected override void WriteValue(System.IO.BinaryWriter w, BuildingLogic.BlackboxSettings s)
        {
            w.Write((byte)((s.WorkOn ? 1 : 0) | (s.LogisticsOn ? 2 : 0)));
            w.Write(s.RecipeChoice.Count);
            foreach (var kv in s.RecipeChoice) { w.Write(kv.Key); w.Write(kv.Value); }
            w.Write(s.Raw.Count);
            foreach (int item in s.Raw) w.Write(item);
        }
        protected override BuildingLogic.BlackboxSettings ReadValue(System.IO.BinaryReader r, int version)
        {
            var s = new BuildingLogic.BlackboxSettings();
            byte flags = r.ReadByte();
            s.WorkOn = (flags & 1) != 0;
            s.LogisticsOn = (flags & 2) != 0;
            int recipes = r.ReadInt32();
            // Counts outside 0–4096 throw, so a misaligned or damaged stream fails here instead of
            // looping over garbage.
            if (recipes < 0 || recipes > 4096) throw new System.IO.InvalidDataException($"黑箱配方条目数非法：{recipes}");
            for (int i = 0; i < recipes; i++)
            {
                int item = r.ReadInt32(); int choice = r.ReadInt32();
                // Pairs with an item id of zero or below are still read, keeping the stream
                // aligned, but are dropped.
                if (item > 0) s.RecipeChoice[item] = choice;
            }
            int raws = r.ReadInt32();
            if (raws < 0 || raws > 4096) throw new System.IO.InvalidDataException($"黑箱原矿条目数非法：{raws}");
            for (int i = 0; i < raws; i++) { int item = r.ReadInt32(); if (item > 0) s.Raw.Add(item); }
            // Rehash is called only after both collections are filled, the same order the legacy
            // station import uses.
            s.Rehash();
            return s;
        }
    }

    private sealed class MachineChunk : EntityStateChunk<MachineSlot>
    {
        public MachineChunk(Dictionary<long, MachineSlot> map) : base(map) { }
        public override string Id => "MACH";
        public override int Version => 1;
        /// <summary>
        /// Eight bytes per slot: item id, then count.
        /// </summary>
        protected override void WriteValue(System.IO.BinaryWriter w, MachineSlot slot) { w.Write(slot.ItemId); w.Write(slot.Count); }
        protected override MachineSlot ReadValue(System.IO.BinaryReader r, int version) => new() { ItemId = r.ReadInt32(), Count = r.ReadInt32() };
    }

    private sealed class EjectorChunk : EntityStateChunk<int>
    {
        public EjectorChunk(Dictionary<long, int> map) : base(map) { }
        public override string Id => "EJCT";
        public override int Version => 1;
        protected override void WriteValue(System.IO.BinaryWriter w, int value) => w.Write(value);
        protected override int ReadValue(System.IO.BinaryReader r, int version) => r.ReadInt32();
    }

    private sealed class BlackboxRunChunk : EntityStateChunk<BlackboxRunState>
    {
        public BlackboxRunChunk(Dictionary<long, BlackboxRunState> map) : base(map) { }
        public override string Id => "BBRN";
        /// <summary>
        /// Version 3 writes five fields. Versions 1 and 2 also carried Batches and a raw item list,
        /// which ReadValue still consumes.
        /// </summary>
        public override int Version => 3;
        protected override void WriteValue(System.IO.BinaryWriter w, BlackboxRunState run)
        {
            w.Write(run.Target); w.Write(run.Signature);
            w.Write(run.Work); w.Write(run.Total); w.Write(run.Ticks);
        }
        protected override BlackboxRunState ReadValue(System.IO.BinaryReader r, int version)
        {
            var run = new BlackboxRunState();
            // Current layout; Batches, RawIds and RawCounts stay at their defaults for version 3
            // data.
            if (version >= 3) { run.Target = r.ReadInt32(); run.Signature = r.ReadInt32(); run.Work = r.ReadSingle(); run.Total = r.ReadSingle(); run.Ticks = r.ReadInt32(); }
            else
            {
                run.Target = r.ReadInt32(); run.Signature = r.ReadInt32(); run.Batches = r.ReadInt32();
                run.Work = r.ReadSingle(); run.Total = r.ReadSingle();
                if (version >= 2) run.Ticks = r.ReadInt32();
                else run.Ticks = (int)Math.Floor(Math.Max(0f, run.Work) / 5);
                int raws = r.ReadInt32();
                if (raws < 0 || raws > 4096) throw new System.IO.InvalidDataException($"黑箱批次原料条目数非法：{raws}");
                run.RawIds = new int[raws]; run.RawCounts = new int[raws];
                for (int i = 0; i < raws; i++) { run.RawIds[i] = r.ReadInt32(); run.RawCounts[i] = r.ReadInt32(); }
            }
            // These clamps apply to every version: negative Batches and Ticks become 0, and a
            // stored Total of 0 reads back as 1.
            if (run.Batches < 0) run.Batches = 0;
            if (run.Total < 1f) run.Total = 1f;
            if (run.Ticks < 0) run.Ticks = 0;
            return run;
        }
    }
}

// 黑箱批次的运行态，随存档保存。
public sealed class BlackboxRunState
{
    public int Target, Signature;
    // 旧存档曾保存已经混入 Work 的批次数。
    public int Batches;
    /// <summary>
    /// After a load, Total is always at least 1.
    /// </summary>
    public float Work, Total;
    // 当前批次已运行时间（逻辑tick）。
    public int Ticks;
    /// <summary>
    /// Set in this file only when loading version 1 or 2 run data.
    /// </summary>
    public int[] RawIds, RawCounts;
}
