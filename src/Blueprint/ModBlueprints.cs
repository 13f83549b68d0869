/*
 * Registers one blueprint provider per injected building prototype with the framework's blueprint
 * channel. On copy, each provider turns that building's per-machine settings into bytes, and on
 * paste it turns them back into settings. A provider's Write and Read must handle the same fields
 * in the same order and widths, because the payload carries no field tags to resync on. Most
 * providers go through BuildingLogic getters and setters, while the blackbox provider also puts
 * its rebuilt settings straight into GameState.Blackboxes. Every provider reports Version 1.
 */
using System.IO;
using DSPEasy.Framework.Blueprint;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using DSPEasyBuildings.Persistence;

namespace DSPEasyBuildings.Blueprint
{
    /// <summary>
    /// 把注入件的每机参数挂到 DSPEasy.Framework 蓝图通道上。
    ///
    /// 通道本体由框架提供（BlueprintChannel / BlueprintCodec / BlueprintStatus）。这里只做一件事：按协议把
    /// GameState 同字典里的值写进包、从包里读出来。
    ///
    /// 黑箱只挂“搬家”部分（BlackboxSettings）——这是固定约束，
    /// 改蓝图字节布局时别碰。
    /// </summary>
    internal static class ModBlueprints
    {
        /// <summary>
        /// Adds the five providers, each keyed by the prototype id it reports through ProtoId.
        /// </summary>
        public static void Register()
        {
            BlueprintChannel.Register(new MinerProvider());
            BlueprintChannel.Register(new TurretProvider());
            BlueprintChannel.Register(new DefenseProvider());
            BlueprintChannel.Register(new BlackboxProvider());
            BlueprintChannel.Register(new EjectorProvider());
        }

        private sealed class MinerProvider : IBlueprintProvider
        {
            public int ProtoId => ProtoInjector.SuperMiner;
            public int Version => 1;

            /// <summary>
            /// The miner payload is a single value that Read takes back with ReadInt32, so the
            /// write must stay four bytes wide.
            /// </summary>
            public void Write(PlanetFactory factory, int entityId, BinaryWriter writer)
                => writer.Write(BuildingLogic.GetMinerRate(factory, entityId));

            public void Read(PlanetFactory factory, int entityId, BinaryReader reader, int version)
                => BuildingLogic.SetMinerRate(factory, entityId, reader.ReadInt32());
        }

        private sealed class TurretProvider : IBlueprintProvider
        {
            public int ProtoId => ProtoInjector.SuperTurret;
            public int Version => 1;

            public void Write(PlanetFactory factory, int entityId, BinaryWriter writer)
            {
                BuildingLogic.TurretConfig c = BuildingLogic.GetTurretConfig(factory, entityId);
                // Range is stored as a rounded count of tenths of an AU, so any precision beyond
                // 0.1 is lost: 2.34 AU becomes Round(23.4) = 23 and pastes back as 2.3 AU.
                writer.Write((int)System.Math.Round(c.RangeAU * 10f)); // 0.1 AU 定点
                // Bit 0 carries AttackRelay and bit 1 carries AttackSpace, so both on is stored as
                // 3, and Read tests the same two masks.
                writer.Write((byte)((c.AttackRelay ? 1 : 0) | (c.AttackSpace ? 2 : 0)));
            }

            public void Read(PlanetFactory factory, int entityId, BinaryReader reader, int version)
            {
                // Fields are read in the order Write emits them: the Int32 tenths first, then the
                // flag byte.
                int tenths = reader.ReadInt32();
                byte flags = reader.ReadByte();
                BuildingLogic.SetTurretConfig(factory, entityId, new BuildingLogic.TurretConfig
                {
                    RangeAU = tenths / 10f,
                    AttackRelay = (flags & 1) != 0,
                    AttackSpace = (flags & 2) != 0,
                });
            }
        }

        private sealed class DefenseProvider : IBlueprintProvider
        {
            public int ProtoId => ProtoInjector.SuperDefenseStation;
            public int Version => 1;

            public void Write(PlanetFactory factory, int entityId, BinaryWriter writer)
            {
                BuildingLogic.DefenseConfig c = BuildingLogic.GetDefenseConfig(factory, entityId);
                // Uses the same one-byte flag layout as the turret, without a range field.
                writer.Write((byte)((c.AttackRelay ? 1 : 0) | (c.AttackSpace ? 2 : 0)));
            }

            public void Read(PlanetFactory factory, int entityId, BinaryReader reader, int version)
            {
                byte flags = reader.ReadByte();
                BuildingLogic.SetDefenseConfig(factory, entityId, new BuildingLogic.DefenseConfig
                {
                    AttackRelay = (flags & 1) != 0,
                    AttackSpace = (flags & 2) != 0,
                });
            }
        }

        private sealed class EjectorProvider : IBlueprintProvider
        {
            public int ProtoId => ProtoInjector.SuperEjector;
            public int Version => 1;

            /// <summary>
            /// Read takes this value back with ReadInt32, so the two sides must agree on four
            /// bytes.
            /// </summary>
            public void Write(PlanetFactory factory, int entityId, BinaryWriter writer)
                => writer.Write(BuildingLogic.GetEjectorSwitches(factory, entityId));

            public void Read(PlanetFactory factory, int entityId, BinaryReader reader, int version)
                => BuildingLogic.SetEjectorSwitches(factory, entityId, reader.ReadInt32());
        }

        private sealed class BlackboxProvider : IBlueprintProvider
        {
            /// <summary>
            /// Upper bound on the recipe and raw entry counts that Read accepts. A negative or
            /// larger count is treated as corrupt data and aborts the paste with
            /// InvalidDataException instead of looping over garbage.
            /// </summary>
            private const int MaxEntries = 4096;

            public int ProtoId => ProtoInjector.SuperBlackbox;
            public int Version => 1;

            public void Write(PlanetFactory factory, int entityId, BinaryWriter writer)
            {
                // Layout: target Int32, switch byte, recipe count and key/value pairs, raw count
                // and ids, then machine item and machine count. Read consumes exactly this
                // sequence.
                writer.Write(BuildingLogic.GetBlackboxTarget(factory, entityId));
                BuildingLogic.BlackboxSettings s = BuildingLogic.GetSettings(factory, entityId);
                writer.Write((byte)((s.WorkOn ? 1 : 0) | (s.LogisticsOn ? 2 : 0)));
                // Each collection is prefixed with its count so Read knows how many entries
                // follow, and a count above MaxEntries would make Read reject the whole payload.
                writer.Write(s.RecipeChoice.Count);
                foreach (System.Collections.Generic.KeyValuePair<int, int> kv in s.RecipeChoice)
                {
                    writer.Write(kv.Key);
                    writer.Write(kv.Value);
                }
                writer.Write(s.Raw.Count);
                foreach (int id in s.Raw) writer.Write(id);
                // 机器物品（槽位硬件）与工况随蓝图搬家，其余每机状态一概不带。
                writer.Write(BuildingLogic.GetMachineItem(factory, entityId));
                writer.Write(BuildingLogic.GetMachineCount(factory, entityId));
            }

            public void Read(PlanetFactory factory, int entityId, BinaryReader reader, int version)
            {
                int target = reader.ReadInt32();
                // A non-positive target is still consumed from the stream but not applied, which
                // leaves the pasted building's target as it is.
                if (target > 0) BuildingLogic.SetBlackboxTarget(factory, entityId, target);
                // Settings are rebuilt from scratch, so recipe and raw entries the building
                // already had are replaced rather than merged.
                BuildingLogic.BlackboxSettings s = new BuildingLogic.BlackboxSettings();
                byte switches = reader.ReadByte();
                s.WorkOn = (switches & 1) != 0;
                s.LogisticsOn = (switches & 2) != 0;
                int n = reader.ReadInt32();
                if (n < 0 || n > MaxEntries)
                    throw new InvalidDataException("蓝图黑箱配方条目数非法：" + n);
                for (int i = 0; i < n; i++)
                {
                    int itemId = reader.ReadInt32();
                    int recipeId = reader.ReadInt32();
                    // Non-positive item ids are still read so the stream stays aligned, but they
                    // are dropped; when an item id repeats, the last recipe read wins.
                    if (itemId > 0) s.RecipeChoice[itemId] = recipeId;
                }
                int r = reader.ReadInt32();
                if (r < 0 || r > MaxEntries)
                    throw new InvalidDataException("蓝图黑箱原矿条目数非法：" + r);
                for (int i = 0; i < r; i++)
                {
                    int itemId = reader.ReadInt32();
                    if (itemId > 0) s.Raw.Add(itemId);
                }
                // Called once, after both collections are filled and before the settings are
                // stored.
                s.Rehash();

                // Stored straight into GameState under the factory and entity key, replacing any
                // entry already there.
                GameState.Blackboxes[GameState.Key(factory, entityId)] = s;

                int machineItem = reader.ReadInt32();
                int machineCount = reader.ReadInt32();
                // Machine item and count come last in the payload and are handed to SetMachine
                // together.
                BuildingLogic.SetMachine(factory, entityId, machineItem, machineCount);
            }
        }
    }
}
